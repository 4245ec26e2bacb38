using A2.Libs;
using XL.Base.VehicleFines;

namespace MELVANOR.Common.IntegrationApi.V0.Dto
{
    /// <summary>
    /// ДТО данных геовизора
    /// </summary>
    public class GeoVisorDto
    {
        /// <summary>
        /// Id
        /// </summary>
        public long Id { get; set; }
        /// <summary>
        /// Заголовок
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// IdAuto
        /// </summary>
        public long AutoId { get; set; }
        /// <summary>
        /// Название автомобиля
        /// </summary>
        public string AutoTitle { get; set; } = "";
        /// <summary>
        /// Id Договора
        /// </summary>
        public long ContractId { get; set; }
        /// <summary>
        /// Название договора
        /// </summary>
        public string ContractTitle { get; set; } = "";
        /// <summary>
        /// Id Клиента по договору
        /// </summary>
        public long ContractClientId { get; set; }
        /// <summary>
        /// ФИО клиента по договору
        /// </summary>
        public string ContractClientFio { get; set; } = "";
        /// <summary>
        /// Улица, город, населенный пункт
        /// </summary>
        public string Address { get; set; } = "";
        /// <summary>
        /// В городе
        /// </summary>
        public bool IsInCity { get; set; }
        /// <summary>
        /// Скорость
        /// </summary>
        public int MaxSpeed { get; set; }
        /// <summary>
        /// Супергруппа в GEO VISOR
        /// </summary>
        public string MonitoringId { get; set; }
        /// <summary>
        /// Разрешенная скорость
        /// </summary>
        public int MaxLimitSpeed { get; set; }
        /// <summary>
        /// Превышение скорости
        /// </summary>
        public int DifferenceSpeed { get; set; }
        /// <summary>
        /// Дата регистрации
        /// </summary>
        public System.DateTime BeginTime { get; set; } = DateTime2.MinSystemDate;
        /// <summary>
        /// Установлена привязка
        /// </summary>
        public bool IsSetBinding { get; set; }
        /// <summary>
        /// Баллы, к снятию
        /// </summary>
        public decimal ClientPoint { get; set; }
        /// <summary>
        /// Ссылка на ID
        /// </summary>
        public string Url { get; set; } = "";
        /// <summary>
        /// Статус 
        /// </summary>
        public PaymentInternalStatuses PaymentInternalStatus { get; set; }
        /// <summary>
        /// Id начисления
        /// </summary>
        public long CalculationId { get; set; }
        /// <summary>
        /// Сумма к оплате
        /// </summary>
        public decimal ToPaymentSum { get; set; }
        /// <summary>
        /// Сумма начисления
        /// </summary>
        public decimal CalculationSum { get; set; }
    }
}
