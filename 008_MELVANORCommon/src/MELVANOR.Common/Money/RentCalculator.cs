using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using XL.Base;
using XL.Base.AddServices;
using XL.Base.Clients;
using XL.Base.Common.Core;
using XL.Base.Common.OldTasks.Updating;
using XL.Base.Dogovors;
using XL.Base.Money;
using XL.Base.Operations;
using XL.Base.Operations.Parameters;
using XL.Base.Settings.Items;
using XL.Base.Utils;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Tarifs;
using XL.Base.Common.Utils;
using Newtonsoft.Json;
using XL.Base.Money.PromoCode;

namespace MELVANOR.Common.Money
{
    public static class RentCalculator
    {
        /// <summary>
        /// Without a tariff the result stays empty, with zero sums.
        /// </summary>
        public static RentCalculatorResult Calculate(CreateRentContractInfo info)
        {
            var result = new RentCalculatorResult();
            long itemsMilleageLimit = 0;

            if (info.Tarif==null)
            {
                return result;
            }

            // Если тариф авто-генерируемый и мы производим перерасчет, то требуется пересобрать тариф по формуле через сумму тарифа
            // Создаем копию из-за сохранения изменений в тарифе при открытии нового договора.

            var tarifItems = info.Tarif?.Items.Select(x => x.Clone()).ToList();

            // Rebuilding happens once per distinct base price. For example, entering 3000 over a
            // first item of 2500 rebuilds the items and buffers them. Later calls with the same
            // 3000 reuse the buffer.
            if (
                info.Tarif != null
                && info.Tarif.TarifDto != null
                && info.Tarif.TarifDto.IsAutoGenTarif // если включена авто-генерация тарифа
                && !string.IsNullOrEmpty(info.Tarif.TarifDto.Formula) // если формула расчета задана
                && info.CustomBasePrice > 0 // если вводится цена базового периода
                && info.CustomCurrentPrice <= 0 // если не вводится цена текущего периода
                && info.Tarif.TarifDto.Items.Count > 0 // если есть базовый период
                && info.Tarif.TarifDto.Items[0].Summ != info.CustomBasePrice // если не совпадает базовая цена
               )
            {
                // буфферизируем цены до момента закрытия договора, пишем в буфер объекта только если его не существует или отличается от указанного значения

                if ((info.Tarif.BufferedItems == null || (info.Tarif.BufferedItems != null && (info.Tarif.BufferedItems.Count == 0 || (info.Tarif.BufferedItems.Count > 0 && info.Tarif.BufferedItems[0].Summ != info.CustomBasePrice))))) 
                {
                    tarifItems = info.Tarif.TarifDto.Rebuild(info.CustomBasePrice);
                    info.Tarif.BufferedItems = tarifItems;
                }

                else
                {
                    tarifItems = info.Tarif.BufferedItems;
                }
            }

            // With no items, the day calculation works on an empty list, and the manual current
            // price is later added as the sum.
            if (tarifItems == null)
            {
                tarifItems = new List<TarifValue>();
            }

            // A separate TarifDto wraps the copied items with the tariff's type, so day
            // calculations do not touch info.Tarif.Items.
            TarifDto currentIndicativeTarif = new TarifDto();
            currentIndicativeTarif.Items = tarifItems;
            currentIndicativeTarif.TarifType = info.Tarif.TarifType ;

            double hours = info.UpperCountHours;                        // округленные в большую сторону кол-во часов аренды

            double summ = 0;         // сумма по тарифам

            double basePrice = info.CustomBasePrice; // Базовая цена введенная вручную
            double currentPrice = info.CustomCurrentPrice; // текущая цена введенная вручную

            UpperMilleageLimitType isUpperMilleageLimit = UpperMilleageLimitType.None; // превышен ли суточный километражный порог

            #region Доп услуга Увеличенный суточный километраж
            // The first-day item (BeginValue 1) gives OverValue as the daily limit. The
            // OverMilleage service raises it to UpperOverValue and OverMilleage2 to
            // UpperOverValue2, each only when that value is positive. When both apply, the second
            // wins. Without a first-day item the limit is 0 and the type None.
            TarifValue firstDayTarifValue = tarifItems.FirstOrDefault(x => x.BeginValue == 1);
            if (firstDayTarifValue != null)
            {
                itemsMilleageLimit = Convert.ToInt64(firstDayTarifValue.OverValue);

                if (info.AddServices.Count(x => x.Code == "settings_addservices_OverMilleage") > 0 && firstDayTarifValue.UpperOverValue > 0)
                {
                    itemsMilleageLimit = Convert.ToInt64(firstDayTarifValue.UpperOverValue);
                    isUpperMilleageLimit = UpperMilleageLimitType.FirstUpperLimit;
                }

                if (info.AddServices.Count(x => x.Code == "settings_addservices_OverMilleage2") > 0 && firstDayTarifValue.UpperOverValue2 > 0)
                {
                    itemsMilleageLimit = Convert.ToInt64(firstDayTarifValue.UpperOverValue2);
                    isUpperMilleageLimit = UpperMilleageLimitType.SecondUpperLimit;
                }

                // Cloned before the custom base price overrides Summ, so the copied item is not
                // changed; this Summ is later the reference for the tariff discount.
                firstDayTarifValue = firstDayTarifValue.Clone();

                if (basePrice > 0)
                {
                    firstDayTarifValue.Summ = basePrice;
                }
            }
            #endregion

            TarifValue directTarif = null;    // стоимость перехода на следующую автомобилесутки
            double mainPrice = 0;         // цена текущего тарифа за сутки
            double mainValuePercent = 0; // Процент действия тарифа за сутки (используется при AutoTarifPrice)
            double returnSum=0;

            // Open passes Period.Days and Period.Days plus TransferCountDays to the day
            // calculation.
            switch (info.OperationType)
            {
                case OperationTypes.Open:
                    summ = ContractCalculator.CalculateSummForPayment(info.Period.Days, info.Period.Days + info.TransferCountDays, currentIndicativeTarif, info.CustomBasePrice, info.CustomCurrentPrice, out mainValuePercent, out mainPrice, out directTarif);
                    break;
                case OperationTypes.Close:
                case OperationTypes.Return:
                    double custBasePrice =  info.CustomBasePrice;
                    double custCurPrice =   info.CustomCurrentPrice;
                    // Prolongation mode "1" uses days from OpenedDate, plus transfer days, as the
                    // second count.
                    if (Config.ContractProlongationType == "1")
                    {
                        summ = ContractCalculator.CalculateSummForPayment(info.Period.Days, info.OpenedPeriod.Days + info.TransferCountDays, currentIndicativeTarif, custBasePrice, custCurPrice, out mainValuePercent, out mainPrice, out directTarif);
                    }
                    else if (Config.ContractProlongationType == "2" && custBasePrice <= 0 && custCurPrice <= 0)
                    {
                        // Mode "2", used only without custom prices: when the period fits within
                        // LongestPeriod, the longest tariff's prices are passed as custom prices.
                        if (info.Period.Days <= info.LongestPeriod.Days)
                        {
                            custBasePrice = info.LongestBasePrice;
                            custCurPrice = info.LongestCurrentPrice;
                        }
                        summ = ContractCalculator.CalculateSummForPayment(info.Period.Days, info.Period.Days , currentIndicativeTarif, custBasePrice, custCurPrice, out mainValuePercent, out mainPrice, out directTarif);
                    }
                    else if (Config.ContractProlongationType == "3")
                    {
                        double mainValuePercent2=0;
                        double mainPrice2=0;
                        TarifValue directTarif2 = null;

                        // Mode "3" prices the days between OpenedDate and DateFrom on their own.
                        // Without custom prices, the part above the current daily price is
                        // subtracted. For example, 2 days pricing to 5000 at 2000 per day gives
                        // fullSumm 4000, so returnSum is 1000 and summ drops by 1000.
                        int period2 = info.OpenedPeriod.Days - info.Period.Days;
                        double summ2 = ContractCalculator.CalculateSummForPayment(period2, period2, currentIndicativeTarif, 0, 0, out mainValuePercent2, out mainPrice2, out directTarif2);

                        summ = ContractCalculator.CalculateSummForPayment(info.Period.Days, info.OpenedPeriod.Days + info.TransferCountDays, currentIndicativeTarif, custBasePrice, custCurPrice, out mainValuePercent, out mainPrice, out directTarif);
                        
                        if (custBasePrice == 0 && custCurPrice == 0)
                        {
                            double fullSumm = mainValuePercent * period2;
                            returnSum = summ2 - fullSumm;
                            summ -= returnSum;
                        }
                    }

                    else
                    {
                        // Any other mode, including "2" with a custom price, passes Period.Days
                        // for both counts.
                        summ = ContractCalculator.CalculateSummForPayment(info.Period.Days, info.Period.Days, currentIndicativeTarif, custBasePrice, custCurPrice, out mainValuePercent, out mainPrice, out directTarif);
                    }
                    break;

                default:
                    throw new Exception("Неизвестный тип операции для расчета тарифа");
            }


            result.ClientDiscount = info.ClientDiscount;
            result.AutoDiscount = info.AutoDiscountPercent;

            result.TarifDiscount = 0;
            // The tariff discount is 100 minus CommonTools.GetPercent of the first-day and direct
            // tariff sums. It applies only when both items exist and the direct item's BeginValue
            // is positive; otherwise it is 0.
            if (directTarif != null && firstDayTarifValue != null && directTarif.BeginValue > 0)
            {
                result.TarifDiscount = 100 - CommonTools.GetPercent(firstDayTarifValue.Summ, directTarif.Summ);
            }

            double discountPercent = ContractCalculator.CalculateDiscount(result.ClientDiscount, result.AutoDiscount, result.TarifDiscount);

            decimal partInHour = 0;            // на сколько досчитать для приведения к автомобилесуткам
            string saleFormula;
            bool useBasePrice ;
            GetHourFormula(info, out saleFormula, out useBasePrice);

            // Hours are priced only when both the day price and hours are positive. partInHour is
            // the hour sum divided by mainValuePercent, rounded to 2 places: 500 at 2000 per day
            // gives 0.25.
            if (mainPrice > 0 && hours > 0 )
            {
               double inHourSumm = ContractCalculator.CalculateSumForHours(hours, mainPrice, mainValuePercent, saleFormula, useBasePrice);
               if (mainValuePercent > 0)
               {
                   partInHour = Convert.ToDecimal(inHourSumm / mainValuePercent);
                   partInHour = Math.Round(partInHour, 2);
               }
               summ = summ + inHourSumm;
            }
           
            // Whole days plus the hour fraction, e.g. 3 + 0.25 = 3.25, drives day-priced services
            // and the mileage limit.
            decimal dayPlus = info.WholeCountDays + partInHour;

            if (tarifItems.Count == 0)
            {
                summ += info.CustomCurrentPrice;
            }

            long resultAddServicePrice = 0;
            foreach(var addservice in info.AddServices)
            {
                // Day-priced services get their Count set on the caller's items; each Summ is
                // added into a long total.
                if (addservice.UnitType == "день")
                {
                    addservice.Count = dayPlus;
                }
                resultAddServicePrice += addservice.Summ;
            }

            double summDiscountForPoints = 0;

            // summDiscountForPoints comes back as the current price with discount.
            long summDiscount = ContractCalculator.CalculateDiscountSum(info.CustomDiscountSum, discountPercent, summ, resultAddServicePrice, info.Period.Days,
                hours, mainPrice, mainValuePercent, saleFormula, useBasePrice, out summDiscountForPoints);
            result.BasePrice = mainPrice;
            if (basePrice > 0)
            {
                result.IsCustomBasePrice = true;
            }

            // The current price is mainValuePercent, falling back to the base price when it is 0.
            result.CurrentPrice = mainValuePercent;

            if (currentPrice > 0)
            {
                result.IsCustomCurrentPrice = true;
            }

            if (result.CurrentPrice == 0)
            {
                result.CurrentPrice = result.BasePrice;
            }

            result.CurrentPriceWithDiscount = summDiscountForPoints;

            result.TarifValue = directTarif;
            result.AddServicesSumm = resultAddServicePrice;
            result.DiscountPercent = discountPercent;
            result.DiscountSumm = summDiscount;
            result.DogovorSumm = summ;
            result.ReturnSum = returnSum;
            result.EstimatedDaysCount = dayPlus;
            result.DaylyMilleageLimit = itemsMilleageLimit;
            result.IsUpperMilleageLimit = isUpperMilleageLimit;
            result.MilleageLimit = XpContractsHelper.CalculateMilleageLimit(itemsMilleageLimit, dayPlus);
            result.DayHoursePart = partInHour;

            // Services are cloned after their counts were updated, so the result holds the final
            // values.
            result.ServicesList = info.AddServices.Select(x => x.Clone()).ToList();

            return result;
        }

        /// <summary>
        /// Return, or a null info, uses the return-time settings; Open and Close use the open-time
        /// ones. A non-empty formula on the tariff wins over the config formula. useBasePrice is
        /// true when the config value is "1".
        /// </summary>
        private static void GetHourFormula(CreateRentContractInfo info, out string formula, out bool useBasePrice)
        {
            if (info == null || info.OperationType == OperationTypes.Return)
            {
                useBasePrice = Config.HourTarifCalculationType == "1";
                formula = info?.Tarif?.TarifDto?.HourFormula;
                if (string.IsNullOrEmpty(formula))
                {
                    formula = Config.HourTarifFormula;
                }
            }
            else
            {
                useBasePrice = Config.HourTarifCalculationTypeOpen == "1";
                formula = info?.Tarif?.TarifDto?.HourFormulaOpen;
                if (string.IsNullOrEmpty(formula))
                {
                    formula = Config.HourTarifFormulaOpen;
                }
            }
        }
    }
}
