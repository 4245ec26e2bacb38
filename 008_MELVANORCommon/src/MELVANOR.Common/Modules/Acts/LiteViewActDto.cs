namespace MELVANOR.Common.Modules.Acts
{
    /// <summary>
    /// Act DTO fixed to the LiteRepresentation view type; all content comes from BaseActDto.
    /// </summary>
    public class LiteViewActDto : BaseActDto
    {
        #region Constructors

        /// <summary>
        /// Объект представления для Параметра представления "Поясняющий текст"
        /// </summary>
        /// <param name="item"></param>
        /// <param name="userProfile"></param>
        public LiteViewActDto(MELVANOR.Common.Acts.XPActInfo item, XL.Base.Users.Dto.UserProfileDto userProfile)
            : base(item, XL.Base.Modules.DtoFactory.Classes.DtoObjectViewType.LiteRepresentation, userProfile)
        {
        }

        #endregion
    }
}
