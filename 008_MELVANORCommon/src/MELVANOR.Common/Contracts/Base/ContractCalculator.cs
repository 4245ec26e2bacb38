/*
 * Static pricing helpers for rental contracts, driven by settings in XL.Base.Tarifs.Config.
 * CalculateDiscount merges client, auto and tariff discounts into one percentage under the
 * configured combine and limit rules. CalculateDiscountSum turns a percentage or a fixed amount
 * into a money discount, depending on DiscountMode. CalculateSummForPayment gets the tariff total
 * from the configured calculator. CalculateSumForHours prices leftover hours, and
 * CalculateDiscountSum uses it in mode "0".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static XL.Base.Tarifs.Config;
using XL.Base.Utils;
using MELVANOR.Common.Tarifs;

namespace MELVANOR.Common.Contracts.Base
{
    public static class ContractCalculator
    {
        public static double CalculateDiscount(double clientDiscount, double autoDiscount, double tarifDiscount)
        {
            List<double> l = new List<double>();

            double result = 0;
            // In DiscountMode "0" the tariff discount joins the combination and is subtracted
            // again at the end. The result is then the discount beyond what the tariff already
            // gives. Other modes ignore the tariff discount.
            if (Config.DiscountMode == "0")
            {
                l.Add(clientDiscount);
                l.Add(autoDiscount);
                l.Add(tarifDiscount);
            }
            else
            {
                l.Add(clientDiscount);
                l.Add(autoDiscount);
            }
            // "0" adds the discounts, "1" takes the largest and "2" the smallest. Any other
            // setting leaves the result at 0.
            switch (Config.DisountSumType)
            {
                case "0":
                    result = l.Sum();

                    break;
                case "1":
                {
                    result = l.Max();
                    break;
                }

                case "2":
                {
                    result = l.Min();
                    break;
                }
            }
            // A configured limit outside 0 to 100 is treated as 100.
            int limit = Config.DiscountMaxLimit;
            if (limit < 0 || limit > 100)
                limit = 100;

            if (result > limit)
            {
                // Action "0" caps at the limit. Action "1" lets a single discount that exceeds the
                // limit on its own stand, and caps otherwise. For example, with limit 25, client
                // 20 and auto 30 summed to 50, action "1" yields 30. Other actions keep the
                // over-limit value.
                switch(Config.OverDiscountLimitActionType)
                {
                    case "0":
                        result = limit;
                        break;
                    case "1":
                    {
                        double maxDiscount = l.Max();
                        if (maxDiscount > limit)
                            result = maxDiscount;
                        else
                            result = limit;
                        break;

                    }
                }                
            }

            // Example in mode "0" with summing: client 10, auto 15 and tariff 5 give 30. A limit
            // of 25 with action "0" brings it to 25, and subtracting the tariff gives 20.
            if (Config.DiscountMode == "0")
                result -= tarifDiscount;
            
            return Math.Round(result, 2);
        }

        public static long CalculateDiscountSum(int sumDiscount, double percentDiscount, double sumContract, double sumAddServices, int countDays, double countHours, double basePrice, double currentPrice, string hourTarifFormula, bool useBasePrice, out double currentPriceWithDiscount)
        {
            currentPriceWithDiscount = 0;
            int dSum = 0;
            double dPercent = 0;
            long returnedDiscount = 0;
            bool isPercent = false;
            // A percentage wins whenever it is positive, even when a fixed sum is also given. The
            // fixed sum is used only when the percentage is not positive.
            if (percentDiscount > 0 && sumDiscount > 0)
            {
                dPercent = percentDiscount;
                isPercent = true;
            }
            else
                if (percentDiscount > 0)
                {
                    dPercent = percentDiscount;
                    isPercent = true;
                }
            else if (sumDiscount > 0)
            {
                dSum = sumDiscount;
            }
            if (isPercent)
            {
                if (dPercent != 0)
                {
                    // Mode "0" takes the percentage of a base-price total, whole days at basePrice
                    // plus hours priced at basePrice, and leaves the per-day price unchanged.
                    // Modes "1" and "2" take it of the contract sum, with mode "2" adding extra
                    // services, and also lower currentPrice by the same percentage.
                    switch (Config.DiscountMode)
                    {
                        case "0":
                            returnedDiscount = CommonTools.GetPercentSumWithRound(((basePrice * (double)countDays) + CalculateSumForHours(countHours, basePrice, basePrice, hourTarifFormula, useBasePrice)), dPercent);
                            currentPriceWithDiscount = currentPrice;
                            break;
                        case "1":
                            returnedDiscount = CommonTools.GetPercentSumWithRound(sumContract, dPercent);
                            currentPriceWithDiscount = currentPrice - CommonTools.GetPercentSumWithRound(currentPrice, dPercent);
                            break;
                        case "2":
                            returnedDiscount = CommonTools.GetPercentSumWithRound(sumContract + sumAddServices, dPercent);
                            currentPriceWithDiscount = currentPrice - CommonTools.GetPercentSumWithRound(currentPrice, dPercent);
                            break;
                        default:
                            break;
                    }
                }
            }
            else
            {
                if (dSum != 0)
                {
                    returnedDiscount = dSum;
                }
            }
            // When no discounted price was set, or it came out as 0, the undiscounted currentPrice
            // is returned instead.
            if (currentPriceWithDiscount == 0)
                currentPriceWithDiscount = currentPrice;

            return returnedDiscount;
        }

        /// <summary>
        /// Any failure to parse or evaluate the hour formula yields 0 rather than an exception. The
        /// base price is used when requested or when no current price is known.
        /// </summary>
        public static double CalculateSumForHours(double countHours, double basePrice, double currentPrice, string hourTarifFormula, bool useBasePrice)
        {
            try
            {
                TarifHourFormula f = new TarifHourFormula(hourTarifFormula);
                double price = useBasePrice || currentPrice == 0 ? basePrice : currentPrice;
                return Math.Round(f.Calc(countHours, price), 2);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// A non-positive tarifCountDays falls back to the contract's day count. A null tariff or
        /// one without items returns 0 with both prices at 0 and tarifValue null.
        /// </summary>
        public static double CalculateSummForPayment(int contractCountDays, int tarifCountDays, TarifDto tarif, double customBasePrice, double customCurrentPrice, out double currentPrice, out double basePrice, out TarifValue tarifValue)
        {
            if (tarifCountDays <= 0)
                tarifCountDays = contractCountDays;

            tarifValue = null;
            basePrice = 0;
            currentPrice = 0;
            double result = 0;
            if (tarif?.Items.Count > 0)
            {
                // The first tariff item gives the default base price. A positive customBasePrice
                // overrides it.
                basePrice = tarif.Items[0].Summ;
                if (customBasePrice > 0)
                    basePrice = customBasePrice;

                object tarifValuesObject;
                result = XL.Base.Tarifs.Config.Calculator.Calc(contractCountDays, tarifCountDays, tarif, customCurrentPrice, out currentPrice, out tarifValuesObject);
                if (tarifValuesObject != null)
                {
                    // tarifValue is set only when the calculator's extra output is a TarifValue.
                    if(tarifValuesObject is TarifValue tValue)                    
                        tarifValue = tValue;                    
                }
                // A zero-day contract with no calculated current price shows the base price
                // instead.
                if (currentPrice == 0 && contractCountDays == 0)
                {
                    currentPrice = basePrice;
                }
            }            
            return Math.Round(result, 2);
        }
    }
}
