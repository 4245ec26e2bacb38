/*
 * Groups the JSON result for one contract: operations, calculation rows, money summary and
 * contract details, each under an explicit property name. Unlike the client list outputs, these
 * are plain properties that stay null until set.
 */
using System.Collections.Generic;
using XL.Base.Contracts;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto;
using Newtonsoft.Json;

namespace MELVANOR.Common.IntegrationApi.V0.Dto.Params
{
    public class GetContractInfoOutputDto
    {
        [JsonProperty("Operations")]
        public List<OperationDto> Operations { get; set; }

        [JsonProperty("ContractCalculations")]
        public List<CalculationDto> ContractCalculations { get; set; }

        [JsonProperty("MoneyInfo")]
        public ContractMoneyInfoDto MoneyInfo { get; set; }

        [JsonProperty("ContractInfo")]
        public ContractDto ContractInfo { get; set; }
    }
}
