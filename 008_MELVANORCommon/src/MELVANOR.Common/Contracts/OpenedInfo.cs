/*
 * Stores a snapshot of the figures calculated when a contract is opened: deposit and services
 * sums, discount percentages, prices, the rental period and the tariff values. The object is saved
 * through Json and read back with RestoreObject, which also resets extreme discount percentages
 * through FixDiscountPromblem. Derived properties compute day and hour counts, mileage limits and
 * discount totals from the stored fields on each read. Derived members marked JsonIgnore stay out
 * of the saved JSON, while the get-only ones without it, such as TotalSum and BasePriceSum, are
 * written but recomputed after loading. ToDto copies stored and derived values into an
 * OpenedInfoDto.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using XL.Base.AddServices;
using XL.Base.Utils;
using MELVANOR.Common.IntegrationApi.V0.Dto;
using MELVANOR.Common.Tarifs;

namespace MELVANOR.Common.Contracts
{
    public class OpenedInfo
    {
        /// <summary>
        /// Public fields are serialized by Json.NET together with the properties.
        /// </summary>
        public DateTime AutoDiscountBeforeDate = A2.Libs.DateTime2.MinSystemDate;
        public double DepositSum = 0;
        public double ServicesSum = 0;
        public double ExternalDiscountSum = 0;
        public long LiabilityLimit = 0;
        public int TransferCountDays = 0;
        public double AutoDiscountPercent = 0;
        public double ClientDiscountPercent = 0;
        public double TarifDiscountPercent = 0;
        public double ResultDiscountPercent = 0;

        public double BasePrice = 0;
        public bool IsCustomBasePrice = false;
        public bool IsCustomCurrentPrice = false;
        public double CurrentPrice = 0;
        public double Discount = 0;
        public double AddServices = 0;

        /// <summary>
        /// Not JsonIgnore, so it appears in the saved JSON, but with no setter it is always
        /// recomputed from the two sums.
        /// </summary>
        public double TotalSum => DepositSum + ServicesSum;
        [JsonIgnore]
        public long MillegaeLimit => EstimatedDaysCount > 0 ? 
                XpContractsHelper.CalculateMilleageLimit(TarifValue, EstimatedDaysCount, IsUpperMilleageLimit) : 
                XpContractsHelper.CalculateMilleageLimit(TarifValue, DateTimeFrom, DateTimeTo, DayHoursePart, IsUpperMilleageLimit);
        [JsonIgnore]
        public long MilleageLimitPerDay
        {
            get
            {
                long result = 0;
                if (TarifValue != null)
                {
                    // Starts from OverValue; the first or second upper limit type replaces it only
                    // when the matching upper value is positive, and NoLimits and any other value
                    // keep OverValue.
                    double limitOverValue = TarifValue.OverValue;
                    switch (IsUpperMilleageLimit)
                    {
                        case Base.UpperMilleageLimitType.FirstUpperLimit:
                            if (TarifValue.UpperOverValue > 0)
                                limitOverValue = TarifValue.UpperOverValue;
                            break;
                        case Base.UpperMilleageLimitType.SecondUpperLimit:
                            if (TarifValue.UpperOverValue2 > 0)
                                limitOverValue = TarifValue.UpperOverValue2;
                            break;
                    }
                    if (TarifValue.BeginValue > 0 && limitOverValue > 0)
                        result = Convert.ToInt64(Convert.ToInt64(limitOverValue) / TarifValue.BeginValue);
                }
                return result;
            }
        }
        /// <summary>
        /// AddServices is rounded to a whole number before subtracting: ServicesSum 1000 with
        /// AddServices 150.6 gives 1000 - 151 = 849.
        /// </summary>
        public double ServicesSumWithotAddServices => ServicesSum - Convert.ToInt64(AddServices);

        public List<ServicePriceItem> AddServicesList { get; set; }
        /// <summary>
        /// Multiplies by whole days only; the extra hours in CountDaysWithHours are not priced
        /// here.
        /// </summary>
        public double BasePriceSum => BasePrice * CountDays;

        [JsonIgnore]
        public double BasePriceDiscountPercent => 100 - CommonTools.GetPercent(BasePrice, CurrentPrice);
        [JsonIgnore]
        public double TotalDiscountPercent => BasePriceDiscountPercent + AutoDiscountPercent;
        [JsonIgnore]
        public int CountDays
        {
            get
            {
                return DateTools.GetWholeDaysBeetwenDates(DateTimeFrom, DateTimeTo);
            }
        }
        public double CountDaysWithHours
        {
            get
            {
                // Whole days plus the day fraction that HoursPartOfDay returns for CountHours.
                return CountDays + DateTools.HoursPartOfDay(CountHours);
            }
        }
        [JsonIgnore]
        public int CountHours
        {
            get
            {
                return DateTools.GetUpperCountHours(DateTimeFrom, DateTimeTo);
            }
        }
        /// <summary>
        /// Both ends default to MinSystemDate, and every day, hour and interval value is derived
        /// from them.
        /// </summary>
        public DateTime DateTimeFrom = A2.Libs.DateTime2.MinSystemDate;
        public DateTime DateTimeTo = A2.Libs.DateTime2.MinSystemDate;
        [JsonIgnore]
        public TimeSpan ContractInterval => DateTimeTo - DateTimeFrom;
        [JsonIgnore]
        public string ContractIntervalString => CommonTools.GetTimeIntervalString(ContractInterval, false, true, true);
        public TarifValue TarifValue = new TarifValue();
        public decimal EstimatedDaysCount { get; set; } = 0;
        public decimal DayHoursePart { get; set; } = 0M;
        public string TarifTitle = "";
        public string TarifString { get; set; } = "";
        [JsonIgnore]
        public string Json => JsonConvert.SerializeObject(this, XL.Base.Config.JsonDateFormatSettings);

        public static OpenedInfo RestoreObject(string json)
        {
            OpenedInfo result = new OpenedInfo();
            // Null or empty input yields a new object with default values rather than null;
            // malformed JSON throws out of this method.
            if (!string.IsNullOrEmpty(json))
            {
                result = JsonConvert.DeserializeObject(json, typeof(OpenedInfo), XL.Base.Config.JsonDateFormatSettings) as OpenedInfo;
                // Applied after each restore, so stored extreme discount values never reach
                // callers.
                result.FixDiscountPromblem();
            }
            return result;
        }
        /// <summary>
        /// Kept in step by the Tarif setter, which sets it to -1 when the tariff is cleared.
        /// </summary>
        public long TarifId;
        [JsonIgnore]
        public TarifDto Tarif
        {
            get
            {
                // Deserializes a new object on each read, so changes to the returned tariff are
                // not stored unless it is assigned back through the setter.
                TarifDto result = null;
                if (!string.IsNullOrEmpty(TarifString))
                    result = (TarifDto)JsonConvert.DeserializeObject(TarifString, typeof(TarifDto), XL.Base.Config.JsonDateFormatSettings);
                return result;
            }
            set
            {
                // Keeps TarifString, TarifId, TarifTitle and MilleageCost in step; null resets
                // them to "", -1, "" and 0.
                if (value != null)
                {
                    TarifString = JsonConvert.SerializeObject(value, XL.Base.Config.JsonDateFormatSettings);
                    TarifId = value.Id;
                    TarifTitle = value.Title;
                    MilleageCost = value.OverSumm;
                }
                else
                {
                    TarifString = "";
                    TarifId = -1;
                    TarifTitle = "";
                    MilleageCost = 0;
                }
            }
        }
        public long MilleageCost { get; set; } = 0;
        public Base.UpperMilleageLimitType IsUpperMilleageLimit { get; set; } = Base.UpperMilleageLimitType.NoLimits;

        public OpenedInfoDto ToDto()
        {
            // Derived values are computed at call time, dates are converted with ToUniversalTime,
            // and AddServicesList is handed over as the same list reference.
            return new OpenedInfoDto
            {
                DepositSum = DepositSum,
                ServicesSum = ServicesSum,
                ExternalDiscountSum = ExternalDiscountSum,
                TotalSum = DepositSum + ServicesSum,
                MillegaeLimit = MillegaeLimit,
                ServicesSumWithotAddServices = ServicesSumWithotAddServices,

                LiabilityLimit = LiabilityLimit,
                TransferCountDays = TransferCountDays,

                AutoDiscountPercent = AutoDiscountPercent,
                AutoDiscountBeforeDate = AutoDiscountBeforeDate,
                ClientDiscountPercent = ClientDiscountPercent,
                TarifDiscountPercent = TarifDiscountPercent,
                ResultDiscountPercent = ResultDiscountPercent,

                BasePrice = BasePrice,
                IsCustomBasePrice = IsCustomBasePrice,
                IsCustomCurrentPrice = IsCustomCurrentPrice,
                BasePriceSum = BasePriceSum,
                CurrentPrice = CurrentPrice,
                BasePriceDiscountPercent = BasePriceDiscountPercent,
                TotalDiscountPercent = TotalDiscountPercent,
                Discount = Discount,
                AddServices = AddServices,
                AddServicesList = AddServicesList,

                CountDays = CountDays,
                CountHours = CountHours,
                CountDaysWithHours = CountDaysWithHours,

                DateTimeFrom = DateTimeFrom.ToUniversalTime(),
                DateTimeTo = DateTimeTo.ToUniversalTime(),
                ContractInterval = ContractInterval,
                ContractIntervalString = ContractIntervalString,

                TarifValue = TarifValue != null ? TarifValue.Clone() : null,
                EstimatedDaysCount = EstimatedDaysCount,
                DayHoursePart = DayHoursePart,
                TarifTitle = TarifTitle,
                TarifId = TarifId,
                TarifString = TarifString,

                MilleageCost = MilleageCost,
                IsUpperMilleageLimit = IsUpperMilleageLimit,
            };
        }

        public void FixDiscountPromblem()
        {
            // Only values below -1000000 are reset to 0: -10000000 becomes 0, while -50 is kept;
            // the other percentages are left unchanged.
            AutoDiscountPercent = AutoDiscountPercent < -1000000 ? 0 : AutoDiscountPercent;
            ResultDiscountPercent = ResultDiscountPercent < -1000000 ? 0 : ResultDiscountPercent;
        }
    }
}
