/*
 * Wraps the list of contracts with a hand-changed return date as an API reply.
 */
using System.Collections.Generic;
using MELVANOR.Common.IntegrationApi.V100.Contracts;

namespace MELVANOR.Common.IntegrationApi.V100.Dto
{
    #region Dtos
    public class GetManuallyChangedDeliveryContractsOutputDto
    {
        public List<BaseXPContractModuleDto> ChangedContracts { get; set; }
    }
    #endregion Dtos
}
