/*
 * A further contract dto that always hands the default DtoObjectViewType to BaseContractDto and
 * declares nothing of its own.
 */
using XL.Base.Common.BaseObjects.Factory;
using XL.Base.Modules.DtoFactory.Classes;
using XL.Base.Modules.DtoFactory.Interfaces;
using XL.Base.Users.Dto;
using MELVANOR.Common.IntegrationApi.V100.Contracts;

namespace MELVANOR.Common.Modules.Contracts.ContractsCommon
{
    public class PrimaryContractDto : BaseContractDto
    {
        public PrimaryContractDto(
            BaseXPContractModuleDto item,
            UserProfileDto userProfile) 
            : base(item, default(DtoObjectViewType), userProfile)
        {
        }
    }
}
