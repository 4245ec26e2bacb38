/*
 * Input for extending a contract; ExtendTo holds the new end time and defaults to
 * DateTime2.MinSystemDate.
 */
using System;
using A2.Libs;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto.Params;

namespace MELVANOR.Common.IntegrationApi.V0.Dto.Params.ContractExtend
{
    public class ContractExtendInputDto : SimpleObjectInputDto
    {
        public DateTime ExtendTo { get; set; } = DateTime2.MinSystemDate;
    }
}
