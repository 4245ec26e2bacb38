using MELVANOR.Common.Contracts;

namespace MELVANOR.Common.IntegrationApi.V0.Dto
{
    /// <summary>
    /// ДТО балнса по услуги в договоре
    /// </summary>
    public class ContractServiceBalanceDto
    {
        /// <summary>
        /// Тип услуги
        /// </summary>
        public ContractServiceTypes ServiceType { get; set; }
        /// <summary>
        /// Накислено
        /// </summary>
        public double CalculatedSum { get; set; }
        /// <summary>
        /// Оплачено
        /// </summary>
        public double PaydSum { get; set; } 
        /// <summary>
        /// Баланс
        /// </summary>
        public double Balance { get; set; } 
    }
}
