using System;
using System.Collections.Generic;
using A2.Libs;
using XL.Base.AddServices;
using XL.Base.Contracts.Interface;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Tarifs;

namespace MELVANOR.Common.IntegrationApi.V0.Dto
{
    /// <summary>
    /// ДТО с информацией при открытии аренды по договору
    /// </summary>
    public class OpenedInfoDto
    {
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
        public bool IsCustomCurrentPrice { get; set; }
        /// <summary>
        /// Цена текущая
        /// </summary>
        public double CurrentPrice { get; set; }
        /// <summary>
        /// Депозит сумма
        /// </summary>
        public double DepositSum { get; set; }
        /// <summary>
        /// Услуги сумма
        /// </summary>
        public double ServicesSum { get; set; }
        /// <summary>
        /// A single amount, kept separately from ServicesSum, ServicesSumWithotAddServices and the
        /// item list AddServicesList. No member of this class has a JsonProperty attribute, so the
        /// property name is the JSON field name and renaming it changes the output.
        /// </summary>
        public double AddServices { get; set; }
        /// <summary>
        /// Скидка внешняя
        /// </summary>
        public double ExternalDiscountSum { get; set; }
        /// <summary>
        /// Итого сумма
        /// </summary>
        public double TotalSum { get; set; }
        /// <summary>
        /// Услуги сумма без доп услуг
        /// </summary>
        public double ServicesSumWithotAddServices { get; set; }
        /// <summary>
        /// Цена по прайсам и скидке на авто
        /// </summary>
        public double BasePriceSum { get; set; }
        /// <summary>
        /// Скидка на авто
        /// </summary>
        public double AutoDiscountPercent { get; set; }
        /// <summary>
        /// Скидка на клиента
        /// </summary>
        public double ClientDiscountPercent { get; set; }
        /// <summary>
        /// Скидка на тариф
        /// </summary>
        public double TarifDiscountPercent { get; set; }
        /// <summary>
        /// Результирующая скидка
        /// </summary>
        public double ResultDiscountPercent { get; set; }
        /// <summary>
        /// Результирующая скидка
        /// </summary>
        public double BasePriceDiscountPercent { get; set; }
        /// <summary>
        /// Итоговая скидка
        /// </summary>
        public double TotalDiscountPercent { get; set; }
        /// <summary>
        /// Скидка
        /// </summary>
        public double Discount { get; set; }
        /// <summary>
        /// До даты
        /// </summary>
        public DateTime AutoDiscountBeforeDate { get; set; } = DateTime2.MinSystemDate;
        /// <summary>
        /// Дата время с
        /// </summary>
        public DateTime DateTimeFrom { get; set; } = DateTime2.MinSystemDate;
        /// <summary>
        /// Дата время по
        /// </summary>
        public DateTime DateTimeTo { get; set; } = DateTime2.MinSystemDate;
        /// <summary>
        /// Интервал договора
        /// </summary>
        public TimeSpan ContractInterval { get; set; } = TimeSpan.Zero;
        /// <summary>
        /// Строка интервала контракта
        /// </summary>
        public string ContractIntervalString { get; set; } = "";
        /// <summary>
        /// Количество дней
        /// </summary>
        public int CountDays { get; set; }
        /// <summary>
        /// Количество часов
        /// </summary>
        public int CountHours { get; set; }
        /// <summary>
        /// Количество часов
        /// </summary>
        public double CountDaysWithHours { get; set; }
        /// <summary>
        /// This is a decimal, while CountDays, CountHours and CountDaysWithHours are int and
        /// double, so combining them needs an explicit cast between double and decimal. It has no
        /// initializer and is 0 until set. RentCalculatorResultDTO has a member with the same name
        /// and type, so values copy across without conversion.
        /// </summary>
        public System.Decimal EstimatedDaysCount { get; set; }
        /// <summary>
        /// A decimal like EstimatedDaysCount, also matched by name and type in
        /// RentCalculatorResultDTO, and 0 until set.
        /// </summary>
        public System.Decimal DayHoursePart { get; set; }
        /// <summary>
        /// Тарифы
        /// </summary>
        public long TarifId { get; set; }
        /// <summary>
        /// Заголовок тарифа
        /// </summary>
        public string TarifTitle { get; set; } = "";
        /// <summary>
        /// Строковое описание доп параметров тарифа
        /// </summary>
        public string TarifString { get; set; } = "";
        /// <summary>
        /// Описание тарифа
        /// </summary>
        public TarifValue TarifValue { get; set; } = new TarifValue();
        /// <summary>
        /// Километраж
        /// </summary>
        public long MilleageCost { get; set; }
        /// <summary>
        /// Безлимитный километраж
        /// </summary>
        public UpperMilleageLimitType IsUpperMilleageLimit { get; set; }
        /// <summary>
        /// Лимит километража
        /// </summary>
        public long MillegaeLimit { get; set; }
        /// <summary>
        /// Лимит ответственности
        /// </summary>
        public long LiabilityLimit { get; set; }
        /// <summary>
        /// Количество дней для перегона
        /// </summary>
        public int TransferCountDays { get; set; }
        /// <summary>
        /// Список услуг
        /// </summary>
        public List<ServicePriceItem> AddServicesList { get; set; }
    }
}
