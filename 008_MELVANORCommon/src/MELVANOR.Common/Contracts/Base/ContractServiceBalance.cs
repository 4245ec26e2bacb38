/*
 * Pairs a contract service type with its calculated and paid sums, derives the balance, and copies
 * all of it into a ContractServiceBalanceDto.
 */
using XL.Base.Clients;
using XL.Base.Common.CoreLink;
using XL.Base.Utils;
using MELVANOR.Common.Contracts.Base.DTO;
using MELVANOR.Common.IntegrationApi.V0.Dto;

namespace MELVANOR.Common.Contracts.Base
{
    public class ContractServiceBalance
    {
        public ContractServiceTypes ServiceType { get; set; }

        public double CalculatedSum { get; set; }
        public double PaydSum { get; set; }
        /// <summary>
        /// Positive means overpaid. For example, paid 1500 against 1000 calculated gives 500, and
        /// paid 800 gives -200.
        /// </summary>
        public double Balance { get { return PaydSum - CalculatedSum; } }


        public ContractServiceBalanceDto ToDto()
            => new ContractServiceBalanceDto
            {
                Balance = Balance,
                CalculatedSum = CalculatedSum,
                PaydSum = PaydSum,
                ServiceType = ServiceType,
            };
    }
}
