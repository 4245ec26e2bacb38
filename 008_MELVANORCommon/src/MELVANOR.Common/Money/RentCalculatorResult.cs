using System.Collections.Generic;
using Newtonsoft.Json;
using XL.Base.AddServices;
using XL.Base.Utils;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Tarifs;

namespace MELVANOR.Common.Money
{
    /// <summary>
    /// Output of RentCalculator.Calculate. A result for a missing tariff keeps every sum at zero.
    /// </summary>
    public class RentCalculatorResult
    {
        /// <summary>
        /// Инфо основного тарифа
        /// </summary>
        public TarifValue TarifValue { get; set; }

        /// <summary>
        /// Авто скидка
        /// </summary>
        public double AutoDiscount { get; set; }

        /// <summary>
        /// Скидка от клиента
        /// </summary>
        public double ClientDiscount { get; set; }

        /// <summary>
        /// Скидка тарифа в %
        /// </summary>
        public double TarifDiscount { get; set; }

        /// <summary>
        /// Базовая цена
        /// </summary>
        public double BasePrice { get; set; }

        /// <summary>
        /// Базовая цена введенная вручную
        /// </summary>
        public bool IsCustomBasePrice { get; set; }

        /// <summary>
        /// Текущая цена
        /// </summary>
        public double CurrentPrice { get; set; }

        /// <summary>
        /// Текущая цена с учетом скидки
        /// </summary>
        public double CurrentPriceWithDiscount { get; set; }
        /// <summary>
        /// Текущая цена введенная вручную
        /// </summary>
        public bool IsCustomCurrentPrice { get; set; }


        /// <summary>
        /// Сумма договора
        /// </summary>
        public double DogovorSumm { get; set; }

        /// <summary>
        /// Сумма к возврату
        /// </summary>
        public double ReturnSum { get; set; }

        /// <summary>
        /// Сумма договора
        /// </summary>
        [JsonIgnore]
        public double TotalSumm
        {
            get
            {
                // Contract plus services minus discount, e.g. 5000 + 600 − 300 = 5300. The value
                // is recomputed on each read, because TotalSumm is JsonIgnore and not stored.
                var r = DogovorSumm + AddServicesSumm - DiscountSumm;
                // Rounding through CustomRound happens only when RoundTypeValue is positive;
                // otherwise the raw double is returned.
                if (XL.Base.Money.Config.RoundTypeValue > 0)
                {
                    r = CommonTools.CustomRound(XL.Base.Money.Config.RoundTypeValue, r);
                }

                return r;
            }
        }

        /// <summary>
        /// Сумма скидки
        /// </summary>
        public double DiscountSumm { get; set; }

        /// <summary>
        /// Процент скидки
        /// </summary>
        public double DiscountPercent { get; set; }

        /// <summary>
        /// Расчетное кол-во автомобилесуток
        /// </summary>
        public decimal EstimatedDaysCount { get; set; }

        /// <summary>
        /// Превышен ли суточный километражный порог (1-й или 2-й порог)
        /// </summary>
        public UpperMilleageLimitType IsUpperMilleageLimit { get; set; }

        /// <summary>
        /// Суточный километражный порог
        /// </summary>
        public long DaylyMilleageLimit { get; set; }

        /// <summary>
        /// Километражный порог = суточный * кол-во дней
        /// </summary>
        public long MilleageLimit { get; set; }

        /// <summary>
        /// Extra hours expressed as a fraction of a car-day, rounded to two decimals.
        /// EstimatedDaysCount is whole days plus this value.
        /// </summary>
        public decimal DayHoursePart { get; set; }

        /// <summary>
        /// Сумма доп услуг
        /// </summary>
        public long AddServicesSumm { get; set; }

        /// <summary>
        /// Добавленные и рассчитанные доп услуги
        /// </summary>
        public List<ServicePriceItem> ServicesList { get; set; } = new List<ServicePriceItem>();
    }
}
