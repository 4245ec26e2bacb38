namespace MELVANOR.Common.Modules.Auto
{
    /// <summary>
    /// Vehicle view object whose view type is always ContextView. Only the vehicle and the profile
    /// are supplied.
    /// </summary>
    public class ContextViewAutoDto : BaseAutoDto
    {
        #region Constructors

        /// <summary>
        /// Объект представления для прав доступа "Контекст представления"
        /// </summary>
        /// <param name="item"></param>
        /// <param name="userProfile"></param>
        public ContextViewAutoDto(MELVANOR.Common.Auto.XPAuto item, XL.Base.Users.Dto.UserProfileDto userProfile)
            : base(item, XL.Base.Modules.DtoFactory.Classes.DtoObjectViewType.ContextView, userProfile)
        {
            
        }

        #endregion
    }
}
