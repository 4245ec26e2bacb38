namespace MELVANOR.Common.Modules.Acts
{
    /// <summary>
    /// Act DTO fixed to the PrimaryRepresentation view type; all content comes from BaseActDto.
    /// </summary>
    public class PrimaryActDto : BaseActDto
    {
        #region Constructors

        /// <summary>
        /// Объект представления для Параметра представления "Витрина" = "Да"
        /// </summary>
        /// <param name="item"></param>
        /// <param name="userProfile"></param>
        public PrimaryActDto(MELVANOR.Common.Acts.XPActInfo item, XL.Base.Users.Dto.UserProfileDto userProfile)
            : base(item, XL.Base.Modules.DtoFactory.Classes.DtoObjectViewType.PrimaryRepresentation, userProfile)
        {
        }

        #endregion
    }
}
