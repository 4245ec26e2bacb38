/*
 * Wraps a contract module item in the common object view dto. It passes the item, view type and
 * user profile to the base constructor and keeps the item typed in Contract.
 */
using XL.Base.Common.BaseObjects.Factory;
using XL.Base.Modules.DtoFactory.Classes;
using XL.Base.Modules.DtoFactory.Interfaces;
using XL.Base.Users.Dto;
using MELVANOR.Common.IntegrationApi.V100.Contracts;

namespace MELVANOR.Common.Modules.Contracts.ContractsCommon
{
    /// <summary>
    /// Базовый Dto для контракта
    /// </summary>
    public class BaseContractDto : BaseObjectViewDto
    {
        /// <inheritdoc />
        public BaseContractDto(
            BaseXPContractModuleDto item,
            DtoObjectViewType viewType,
            UserProfileDto userProfile) 
            : base(item, viewType, userProfile)
        {
            // Contract has a public setter, so it can later point to a different item than the one
            // given to the base.
            Contract = item;
        }

        /// <summary>
        /// Контракт
        /// </summary>
        public BaseXPContractModuleDto Contract { get; set; }
    }
}
