/*
 * Computes named global variables for analytics: how many autos the fleet has at the start or end
 * of a period, and the total value of the fleet at a month end set relative to the end date.
 * Calculate lowercases the name and looks it up in a cache keyed by name and date range. On a miss
 * it picks the calculation by name and stores the result, so a repeated request for the same name
 * and dates does not query again. GetNames appends the five supported names, in upper case, to the
 * names from the base class.
 */
using System;
using System.Data;
using System.Collections.Generic;
using XL.Base.Analytics;
using XL.Base.Dictionaries;
using XL.Base.Utils;
using MELVANOR.Common.Auto;
using XL.Base.Auto;
using System.Linq;


namespace MELVANOR.Common.Analytics
{
    public class XPGlobalVars : GlobalVarsBase
    {
        #region IGlobalVars Members

        public override decimal Calculate(string variableName, DateTime beginDate, DateTime endDate, IDbTransaction transaction)
        {
            decimal result = 0;

            // Lowercasing makes the lookup ignore case, so the upper-case names from GetNames
            // match the lower-case case labels below.
            var lowerVarName = variableName.ToLower();
            var cacheValue = this.GetFromCache(lowerVarName, beginDate, endDate);
            if (cacheValue == null)
            {
                switch (lowerVarName)
                {
                    case("парк-колво-н"): //кол-во автомобилей на начало месяца
                        result = this.CalcAutosCount(beginDate, transaction);
                    break;
                    case("парк-колво-к"): //кол-во автомобилей на конец месяца
                        result=this.CalcAutosCount(endDate, transaction);
                    break;
                    case("парк-стоимость-тм"): //стоимость автомобилей парка на конец текущего месяца
                        // Uses the month that contains endDate; beginDate plays no part in any of
                        // the cost variables.
                        result=this.CalcAutosCost(XL.Base.Utils.DateTools.GetLastDayOfMonth(endDate), transaction);
                    break;
                    case("парк-стоимость-пм"): //стоимость автомобилей парка на конец предыдущего месяца
                        // Steps one day back from the first of endDate's month, so an endDate
                        // anywhere in March values the fleet on the last day of February.
                        DateTime lastDayOfPrevMonth = XL.Base.Utils.DateTools.GetFirstDayOfMonth(endDate).AddDays(-1);
                        result = this.CalcAutosCost(lastDayOfPrevMonth, transaction);
                        break;
                    case("парк-стоимость-бм"): //стоимость автомобилей парка на конец следующего месяца
                        // Taking the last day of endDate's month and adding one day lands in the
                        // next month, whose last day is then taken; an endDate in January gives
                        // the end of February.
                        DateTime lastDayOfNextMonth = XL.Base.Utils.DateTools.GetLastDayOfMonth(XL.Base.Utils.DateTools.GetLastDayOfMonth(endDate).AddDays(1));
                        result = this.CalcAutosCost(lastDayOfNextMonth, transaction);
                        break;
                    default:
                        // An unknown name throws before AddToCache, so failed lookups are never
                        // cached.
                        throw new Exception("глобальная переменная '" + lowerVarName + "' не найдена");
                }
                // A zero result is cached like any other value, so an empty fleet is not recounted
                // on the next call.
                this.AddToCache(lowerVarName, beginDate, endDate, result);
            }
            else
            {
                result = cacheValue.Value;
            }

            return result;
        }

        private decimal CalcAutosCount(DateTime date, IDbTransaction transaction)
        {
            return (decimal)MELVANOR.Common.Auto.XPAutoFactory.GetAviableAutosByDateCount(date, transaction);
        }
        private decimal CalcAutosCost(DateTime date, IDbTransaction transaction)
        {
            decimal result = 0;
            // Autos with no LowPercentItems are skipped and add nothing; the market prices
            // returned through the out parameter are discarded.
            foreach(var auto in MELVANOR.Common.Auto.XPAutoFactory.GetAviableAutosByDate(date, transaction).Where(x => x.LowPercentItems.Count > 0))
            {
                var price = (decimal)XL.Base.Auto.LowPriceCalculator.CalculatePrice(auto.LowPercentItems, date, out List<MarketPrice> marketPrices);
                result += price;
            }

            return result;
        }
        public override List<string> GetNames()
        {
            var result = base.GetNames();
            // Guards against a null list from the base class so the Adds below cannot fail.
            if (result == null) result = new List<string>();

            result.Add("ПАРК-КОЛВО-Н");
            result.Add("ПАРК-КОЛВО-К");
            result.Add("ПАРК-СТОИМОСТЬ-ТМ");
            result.Add("ПАРК-СТОИМОСТЬ-БМ");
            result.Add("ПАРК-СТОИМОСТЬ-ПМ");

            return result;
        }
        #endregion
    }
}
