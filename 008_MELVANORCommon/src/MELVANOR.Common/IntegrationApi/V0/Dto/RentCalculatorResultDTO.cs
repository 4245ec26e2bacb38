using System.Collections.Generic;
using XL.Base.AddServices;
using XL.Base.Calculations;
using XL.Core.CalculationsNew.Additional;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Tarifs;

namespace MELVANOR.Common.IntegrationApi.V0.Dto
{
    /// <summary>
    /// ДТО результата рассчета калькулятора
    /// </summary>
    public class RentCalculatorResultDTO
    {
        /// <summary>
        /// Описание тарифа
        /// </summary>
        public TarifValue TarifValue { get; set; }
        /// <summary>
        /// Скидка на авто
        /// </summary>
        public double AutoDiscount { get; set; }
        /// <summary>
        /// Скидка на клиента
        /// </summary>
        public double ClientDiscount { get; set; }
        /// <summary>
        /// Скидка на тариф
        /// </summary>
        public double TarifDiscount { get; set; }
        /// <summary>
        /// Цена по прайс листам
        /// </summary>
        public double BasePrice { get; set; }
        /// <summary>
        /// Цена по умолчанию
        /// </summary>
        public bool IsCustomBasePrice { get; set; }
        /// <summary>
        /// Цена текущая
        /// </summary>
        public double CurrentPrice { get; set; }
        /// <summary>
        /// Цена по прайсам без дополнительных услуг
        /// </summary>
        public double CurrentPriceWithDiscount { get; set; }
        /// <summary>
        /// Цена по умолчанию
        /// </summary>
        public bool IsCustomCurrentPrice { get; set; }
        /// <summary>
        /// Сумма договора по цене по прайсам с учетом скидок
        /// </summary>
        public double ContractSum { get; set; }
        /// <summary>
        /// Сумма скидки
        /// </summary>
        public double DiscountSum { get; set; }
        /// <summary>
        /// Скидка в процентах 
        /// </summary>
        public double DiscountPercent { get; set; }
        /// <summary>
        /// A decimal, unlike the double prices and sums around it, so arithmetic with them needs an
        /// explicit cast. It stays 0 until set, and OpenedInfoDto has a member with the same name
        /// and type.
        /// </summary>
        public decimal EstimatedDaysCount { get; set; }
        /// <summary>
        /// Безлимитный км
        /// </summary>
        public UpperMilleageLimitType IsUpperMilleageLimit { get; set; }
        /// <summary>
        /// Суточный лимит км
        /// </summary>
        public long DaylyMilleageLimit { get; set; }
        /// <summary>
        /// Лимит км
        /// </summary>
        public long MilleageLimit { get; set; }
        /// <summary>
        /// A decimal that is 0 until set, matching the member of the same name in OpenedInfoDto.
        /// AddServicesSum below is a long, so fractional amounts do not fit it.
        /// </summary>
        public System.Decimal DayHoursePart { get; set; }
        /// <summary>
        /// Стоимость доп услуг
        /// </summary>
        public long AddServicesSum { get; set; }
        /// <summary>
        /// Общая сумма по договору
        /// </summary>
        public double TotalSum { get; set; }
        /// <summary>
        /// Список выбранных доп услуг
        /// </summary>
        public List<ServicePriceItem> ServicesList { get; set; } = new List<ServicePriceItem>();
    }
}
