using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using XL.Base.AddServices;
using XL.Base.Operations;
using XL.Base.Utils;
using MELVANOR.Common.Tarifs;

namespace MELVANOR.Common.Money
{
    /// <summary>
    /// Input for RentCalculator.Calculate. Tarif and every derived period or price below are
    /// JsonIgnore, so after deserialization they must be set again before calculating.
    /// </summary>
    public class CreateRentContractInfo
    {
        /// <summary>
        /// Dates start at A2.Libs.DateTime2.MinSystemDate rather than default(DateTime), so an
        /// unset date still falls within the system's date range.
        /// </summary>
        private DateTime _openedDate = A2.Libs.DateTime2.MinSystemDate;
        /// <summary>
        /// Дата и время документа
        /// </summary>
        public DateTime OpenedDate
        {
            get { return _openedDate; }
            // The setter passes the value through DateTools.TrimSeconds, so the stored value may
            // differ from the one assigned. All periods below are computed from the trimmed
            // values.
            set { _openedDate = DateTools.TrimSeconds(value); }
        }
       

        private DateTime _dateFrom = A2.Libs.DateTime2.MinSystemDate;
        /// <summary>
        /// Дата и время начала аренды
        /// </summary>
        public DateTime DateFrom
        {
            get { return _dateFrom; }
            set { _dateFrom = DateTools.TrimSeconds(value); }
        }

        private DateTime _dateTo = A2.Libs.DateTime2.MinSystemDate;
        /// <summary>
        /// Дата и время окончания аренды
        /// </summary>
        public DateTime DateTo
        {
            get { return _dateTo; }
            set { _dateTo = DateTools.TrimSeconds(value); }
        }

        /// <summary>
        /// Кол-во добавленных для оплаты автомобиле-суток при переносе
        /// </summary>
        public int TransferCountDays { get; set; }
        /// <summary>
        /// Произвольная сумма скидки от итого
        /// </summary>
        public int CustomDiscountSum { get; set; }
        /// <summary>
        /// автоскидка
        /// </summary>
        public double AutoDiscountPercent { get; set; }
        
        /// <summary>
        /// Скидка клиента в %
        /// </summary>
        public double ClientDiscount { get; set; } = 0;
        
        /// <summary>
        /// Id клиента для учета скидки, может быть null
        /// </summary>
        public long? ClientId { get; set; }

        /// <summary>
        /// Базовая цена вручную
        /// </summary>
        public double CustomBasePrice { get; set; }
        /// <summary>
        /// Текущая цена вручную
        /// </summary>
        public double CustomCurrentPrice { get; set; }

        /// <summary>
        /// Выбранный тариф
        /// </summary>
        [JsonIgnore]
        public TarifInfo Tarif { get; set; } = null;

        /// <summary>
        /// Доп услуги
        /// </summary>
        public List<ServicePriceItem> AddServices { get; set; } = new List<ServicePriceItem>();

        /// <summary>
        /// Территории, которые покинул клиент (при пересчете со страницы закрытия договора)
        /// </summary>
        public List<string> UsingTerritoryCodes { get; set; } = new List<string>();

        /// <summary>
        /// Фильиал от куда выдали
        /// </summary>
        public long FilialFromId { get; set; } = 0;

         /// <summary>
        /// Тип операции
        /// </summary>
        public OperationTypes OperationType { get; set; } = OperationTypes.Open;

        /// <summary>
        /// Период аренды
        /// </summary>
        [JsonIgnore]
        public TimeSpan Period
        {
            get
            {
                // Negative when DateTo precedes DateFrom. Callers read .Days, which truncates
                // toward zero, so 2 days 23 hours gives 2.
                return DateTo - DateFrom;
            }
        }

        /// <summary>
        /// Период аренды по дате открытия
        /// </summary>
        [JsonIgnore]
        public TimeSpan OpenedPeriod
        {
            get
            {
                // Measured from OpenedDate, not DateFrom. With prolongation type "3",
                // RentCalculator subtracts Period from this to get the days already covered before
                // DateFrom.
                return DateTo - OpenedDate;
            }
        }
        /// <summary>
        /// Общий период действующих тарифов с учетом переходящих договоров
        /// </summary>
        [JsonIgnore]
        public TimeSpan LastPeriod { get; set; }
        /// <summary>
        /// Базовая цена с последнего тарифа у переходящих договоров
        /// </summary>
        [JsonIgnore]
        public double LastBasePrice { get; set; }
        /// <summary>
        /// Текущая цена с последнего тарифа у переходящих договоров
        /// </summary>
        [JsonIgnore]
        public double LastCurrentPrice { get; set; }

        /// <summary>
        /// Общий период действующих тарифов с учетом переходящих договоров
        /// </summary>
        [JsonIgnore]
        public TimeSpan LongestPeriod { get; set; }
        /// <summary>
        /// Базовая цена с самого длительного тарифа у переходящих договоров
        /// </summary>
        [JsonIgnore]
        public double LongestBasePrice { get; set; }
        /// <summary>
        /// Текущая цена с самого длительного тарифа у переходящих договоров
        /// </summary>
        [JsonIgnore]
        public double LongestCurrentPrice { get; set; }

        /// <summary>
        /// Количество дней полное, округлено до ближ целого в большую сторону
        /// </summary>
        [JsonIgnore]
        public int WholeCountDays
        {
            get
            {
                // Taken from DateTools rather than Period.Days, so it can exceed Period.Days by
                // one when there is a part day.
                var days = DateTools.GetWholeDaysBeetwenDates(DateFrom, DateTo);
                return days;
            }
        }

        /// <summary>
        /// Количество часов полное, округлено до ближ получасья в большую сторону
        /// </summary>
        public int UpperCountHours
        {
            // Unlike the other derived values this is not JsonIgnore. It has no setter, so it is
            // written to JSON but never read back.
            get
            {
                var hour = DateTools.GetUpperCountHours(DateFrom, DateTo);
                return hour;
            }
        }
    }
}
