/*
 * Wraps an XPAuto in the framework's view object, passing the view type and user profile to the
 * base, and keeps a typed reference in Auto.
 */
namespace MELVANOR.Common.Modules.Auto
{
    public class BaseAutoDto : XL.Base.Modules.DtoFactory.Classes.BaseObjectViewDto
    {
        public MELVANOR.Common.Auto.XPAuto Auto { get; set; }

        #region Constructor definition

        public BaseAutoDto(MELVANOR.Common.Auto.XPAuto item, XL.Base.Modules.DtoFactory.Classes.DtoObjectViewType viewType, XL.Base.Users.Dto.UserProfileDto userProfile) :
            base(item, viewType, userProfile)
        {
            this.Auto = item;
        }

        #endregion

    }
}
