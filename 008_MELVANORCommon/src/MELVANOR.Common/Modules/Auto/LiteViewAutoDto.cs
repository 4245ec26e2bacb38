/*
 * Derives an auto DTO from BaseAutoDto, passing the default view type and the given user profile.
 */
using XL.Base.Modules.DtoFactory.Classes;
using XL.Base.Users.Dto;
using MELVANOR.Common.Auto;

namespace MELVANOR.Common.Modules.Auto
{
    public class LiteViewAutoDto : BaseAutoDto
    {
        public LiteViewAutoDto(XPAuto item, UserProfileDto userProfile)
            : base(item, default(DtoObjectViewType), userProfile)
        { }

    }
}
