/*
 * Maps auto model records read from JSON, whose keys are bound through JsonProperty attributes,
 * onto AutoModelDto. ToModelDto parses the discount date and turns string and integer flags into
 * booleans. It also fixes the two over-mileage thresholds at 500 and 750 and sets the class and
 * wash codes to empty strings.
 */
using System;
using XL.Base.Utils;
using XL.Base.Tarifs;
using XL.Base.Resources;
using XL.Spec;
using XL.Spec.Classes;
using Newtonsoft.Json;

namespace MELVANOR.Common.AutoModel.Import
{
    public class AutoModelImportDto
    {
        [JsonProperty(PropertyName = "region")]
        public string Region { get; set; }
        [JsonProperty(PropertyName = "id")]
        public long Id { get; set; }
        /// <summary>
        /// Only the exact string "Y" makes the model active in ToModelDto; "y", "1" or null all
        /// give false.
        /// </summary>
        [JsonProperty(PropertyName = "is_active")]
        public string IsActive { get; set; }
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "price")]
        public long Price { get; set; }
        [JsonProperty(PropertyName = "full_protection")]
        public decimal FullProtection { get; set; }
        [JsonProperty(PropertyName = "no_mile")]
        public decimal NoMile { get; set; }
        [JsonProperty(PropertyName = "deposit")]
        public long Deposit { get; set; }
        [JsonProperty(PropertyName = "limit")]
        public long Limit { get; set; }
        [JsonProperty(PropertyName = "rerun")]
        public decimal Rerun { get; set; }
        /// <summary>
        /// Only the value 1 sets IsNullDeposit; any other number, including 2, gives false.
        /// </summary>
        [JsonProperty(PropertyName = "no_deposit")]
        public int NoDeposit { get; set; }
        [JsonProperty(PropertyName = "discount")]
        public int Discount { get; set; }
        /// <summary>
        /// Parsed by ToModelDto into TarifDiscountBeforeDate; a null or empty string leaves the
        /// minimum system date.
        /// </summary>
        [JsonProperty(PropertyName = "discountDate")]
        public string DiscountDateString { get; set; }
        [JsonProperty(PropertyName = "discountFromDate")]
        public string DiscountFromDateString { get; set; }
        [JsonProperty(PropertyName = "departure_abroad_casco")]
        public decimal DepartureAbroadCascoPrice { get; set; }
        /// <summary>
        /// Only the prices come from the record; ToModelDto sets the over-mileage thresholds
        /// themselves to the fixed values 500 and 750.
        /// </summary>
        [JsonProperty(PropertyName = "mileage_500")]
        public decimal MileageOverPrice { get; set; }
        [JsonProperty(PropertyName = "mileage_750")]
        public decimal MileageOverTwoPrice { get; set; }
    }

    public static class AutoModelImportHelper
    {
        public static AutoModelDto ToModelDto(this AutoModelImportDto instance)
        {
            // Default for records with no discount date, so TarifDiscountBeforeDate is never left
            // unset.
            DateTime discountDate = A2.Libs.DateTime2.MinSystemDate;
            if (!string.IsNullOrEmpty(instance.DiscountDateString))
            {    discountDate = XL.Base.Utils.CommonTools.GetDate(instance.DiscountDateString, false, "");
            }

            // Name fills only ModInfo.FrendlyName and the numeric Id becomes ExternalCode as text,
            // so Id 42 gives "42". The empty class and wash codes mean that ApplyModelInfoToAuto
            // will not overwrite the codes already on the autos.
            return new AutoModelDto
            {
                ModInfo = new ModificationInfo
                {
                    FrendlyName = instance.Name
                },

                IsActive = instance.IsActive == "Y",

                FranchiseZero = instance.FullProtection,

                //свойства финансовой информации
                Deposit = instance.Deposit,
                ExternalCode = instance.Id.ToString(),
                DefaultPrice = instance.Price,
                Discount = instance.Discount,
                ExcessMileageCost = instance.Rerun,
                IsNullDeposit = instance.NoDeposit == 1,
                MileageLimit = instance.Limit,
                MileageLimitOver = 500,
                MileageLimitOver2 = 750,
                UnlimitCost = instance.NoMile,

                AutoBodyWashCode = "",
                AutoClassCode = "",
                AutoSalonWashCode = "",

                TarifDiscountBeforeDate = discountDate,
            };
        }
    }
}
