/*
 * Wraps an XPActInfo in the framework's view object and keeps a typed reference to it, which every
 * act view subclass inherits.
 */
namespace MELVANOR.Common.Modules.Acts
{
    public class BaseActDto : XL.Base.Modules.DtoFactory.Classes.BaseObjectViewDto
    {
        public MELVANOR.Common.Acts.XPActInfo Act { get; set; }

        public BaseActDto(MELVANOR.Common.Acts.XPActInfo item, XL.Base.Modules.DtoFactory.Classes.DtoObjectViewType viewType, XL.Base.Users.Dto.UserProfileDto userProfile) :
            base(item, viewType, userProfile)
        {
            Act = item;
        }
    }
}
