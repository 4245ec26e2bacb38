/*
 * Holds two result shapes for contract extension. One carries an operation with its calculation
 * rows; the other carries only a rent calculator result.
 */
using System.Collections.Generic;
using XL.Base.Calculations;
using MELVANOR.Common.Money;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto;

namespace MELVANOR.Common.IntegrationApi.V0.Dto.Params.ContractExtend
{
    public class ContractExtendOutputDto
    {
        public OperationDto Operation { get; set; }

        public List<CalculationData> Calculations { get; set; }
    }

    public class CalculateContractExtendOutputDto
    {
        public RentCalculatorResult CalcResult { get; set; }
    }
}
