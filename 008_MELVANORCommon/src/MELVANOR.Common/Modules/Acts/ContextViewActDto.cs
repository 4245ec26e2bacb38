namespace MELVANOR.Common.Modules.Acts
{
    /// <summary>
    /// Act view object whose view type is always ContextView. Only the act and the profile are
    /// supplied.
    /// </summary>
    public class ContextViewActDto : BaseActDto
    {
        #region Constructors

        /// <summary>
        /// Объект представления для прав доступа "Контекст представления"
        /// </summary>
        /// <param name="item"></param>
        /// <param name="userProfile"></param>
        public ContextViewActDto(MELVANOR.Common.Acts.XPActInfo item, XL.Base.Users.Dto.UserProfileDto userProfile)
            : base(item, XL.Base.Modules.DtoFactory.Classes.DtoObjectViewType.ContextView, userProfile)
        {
        }

        #endregion
    }
}
