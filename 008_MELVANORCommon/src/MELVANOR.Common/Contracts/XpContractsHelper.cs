/*
 * Static helpers for contracts. They map a contract state to a display color, turn a rent
 * calculation result into debit accounting lines, compute mileage limits from tariff values and
 * day counts, and store an act's JSON on its contract. CreateCalculations emits a deposit line,
 * rent lines and additional-service lines. It applies the planned source's percentage discount to
 * rent and services alike and drops zero-sum lines at the end. The mileage overloads reduce to a
 * daily limit times a day count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XL.Base.Acts;
using XL.Base.Calculations;
using XL.Base.Common.Transactions;
using XL.Base.Money;
using XL.Base.Multimedia;
using XL.Base.Utils;
using System.Drawing;
using XL.Base.AddServices;
using XL.Base.Sources;
using MELVANOR.Common.Acts;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Client;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Employees;
using MELVANOR.Common.Money;
using System.Data;
using XL.Base.Images;
using MELVANOR.Common.Tarifs;
using A2.Libs;
using XL.Base.Dictionaries;
using XL.Base.Common.Core;
using XL.Base.Localization;
using XL.Base.Logging;
using XL.Base.Delivery;
using XL.Base.Dogovors;
using XL.Base.ERP;
using XL.Base.PaymentCategories;
using XL.Base.Metrics.Periods;
using MELVANOR.Common.Acts.ActsResults;
using MELVANOR.Common.Acts.Article;
using MELVANOR.Common.Auto.AutoTechStates;
using MELVANOR.Common.Calculation;
using MELVANOR.Common.GEO.XlGeos;
using MELVANOR.Common.Money.Strategies.AddServices;
using MELVANOR.Common.Money.Strategies.Discounts;
using MELVANOR.Common.Money.Strategies.OverDay;
using MELVANOR.Common.Money.Strategies.OverMileage;
using XL.Base.Common.Utils;
using XL.Base.Common.Utils.String;
using XL.Base.UserRoles.RoleModuleSettings;
using Config = XL.Base.PaymentCategories.Config;

namespace MELVANOR.Common.Contracts
{
    using Config = XL.Base.PaymentCategories.Config;
    public static class XpContractsHelper
    {
        /// <summary>
        /// Client-waiting and returning states show yellow and client cancellation shows pink.
        /// Handover to the client depends on contract type: repair is pink, movement and delivery
        /// are aqua, and regular or any other type is aquamarine. Every other state uses the system
        /// window color.
        /// </summary>
        public static Color GetStateColor(this XPContractStates contractState, XPContractBaseTypes contractType)
        {
            switch (contractState)
            {
                case XPContractStates.ReadyToClient:
                case XPContractStates.InspectionFromClient:
                case XPContractStates.ReturnedFromClient:
                    return Color.Yellow;
                case XPContractStates.CanceledClient:
                    return Color.Pink;
                case XPContractStates.TransferToClient:
                    switch (contractType)
                    {
                        case XPContractBaseTypes.Regular:
                            return Color.Aquamarine;
                        case XPContractBaseTypes.VehicleMovement:
                        case XPContractBaseTypes.Delivery:
                            return Color.Aqua;
                        case XPContractBaseTypes.Repairment:
                            return Color.Pink;
                        default:
                            return Color.Aquamarine;
                    }
                default:
                    return SystemColors.Window;
            }
        }

        public static List<CalculationData> CreateCalculations(RentCalculatorResult calcResult, DateTime accountDate, XPContract contract, DateTime intervalFrom, DateTime intervalTo, TimeSpanPeriodType splitPeriodType, double zalogSum, long externalDiscountSum, List<ServicePriceItem> addServices)
        {
            var source = (SourceObject) null;
            var sourceDiscount = 0d;
            // A null contract makes this lifted comparison false, so no source and no discount
            // apply. A source contributes only when its discount percent is positive.
            if (contract?.PlannedSourceCode >= 0)
            {
                source = SourcesManager.GetSourceByCode(contract.PlannedSourceCode);
                if (source != null && source.SourceDiscountPercent > 0)
                {
                    sourceDiscount = source.SourceDiscountPercent;
                }
            }
            var result = new List<CalculationData>();
            // The deposit line is added only for a positive deposit and carries no amount or
            // interval.
            if (zalogSum > 0)
            {

                result.Add(new CalculationData
                {
                    Direction = MoneyDirection.Debet,
                    CategoryId = PaysStandartCategories.DogovorDeposit,
                    SubCategory = "",
                    MoneyDescription = "Депозит по договору",
                    Sum = zalogSum,
                    Amount = 0,
                    AmountTitle = "",
                    AmountIntervalBegin = DateTime2.MinSystemDate,
                    AmountIntervalEnd = DateTime2.MinSystemDate,
                    AccountingDate = accountDate,
                });
            }
            if (calcResult.DogovorSumm > 0)
            {
                // This is the rent sum after the calculator's discount and the external discount
                // are taken off, before the source discount. For example, 10000 - (1000 + 500) =
                // 8500.
                var summWithoutDiscount = calcResult.DogovorSumm - (calcResult.DiscountSumm + externalDiscountSum);

                //применяем скидку от источника
                if (sourceDiscount > 0)
                {
                    // The source discount is taken off the already reduced sum, so the discounts
                    // compound rather than add up.
                    summWithoutDiscount -= summWithoutDiscount.GetPercentSummWithKop(sourceDiscount);
                }

                // Unknown means no split: a single rent line whose Amount is the interval in days
                // rounded to two places, so 36 hours gives 1.5.
                if (splitPeriodType == TimeSpanPeriodType.Unknown)
                {
                    result.Add(new CalculationData
                    {
                        Direction = MoneyDirection.Debet,
                        CategoryId = Config.PaysCategoryDefaultServices,
                        SubCategory = "",
                        MoneyDescription = "Аренда",
                        Sum = summWithoutDiscount,
                        Amount = (decimal) Math.Round((intervalTo - intervalFrom).TotalDays, 2),
                        AmountTitle = CommonTools.GetTimeIntervalString(intervalTo - intervalFrom),
                        AmountIntervalBegin = intervalFrom,
                        AmountIntervalEnd = intervalTo,
                        AccountingDate = accountDate
                    });
                }
                else
                {
                    //разбиваем стоимость на интервалы в зависимости от настроек
                    var calculations = new CalculationItemsFactory().SplitCalculations(summWithoutDiscount, calcResult.EstimatedDaysCount, splitPeriodType, intervalFrom, intervalTo, Config.PaysCategoryDefaultServices, "", "Аренда");
                    result.AddRange(calculations);
                }
            }

            // Services are itemized only when the calculator reports a positive add-services
            // total, so addServices must be non-null then. Each line uses the service's own Summ,
            // not that total.
            if (calcResult.AddServicesSumm > 0)
            {
                foreach (var addService in addServices)
                {
                    var summ = Convert.ToDouble(addService.Summ);
                    //применяем скидку от источника
                    if (sourceDiscount > 0)
                    {
                        summ -= summ.GetPercentSummWithKop(sourceDiscount);
                    }

                    // Services whose sum is zero or less after the discount produce no line.
                    if (summ > 0)
                    {
                        var amountIntervalBegin = DateTime2.MinSystemDate;
                        var amountIntervalEnd = DateTime2.MinSystemDate;
                        var amountTitle = "";
                        var amount = addService.Count;
                        // Per-day services (unit type "день") are billed over the whole rent
                        // interval, with Amount recomputed as fractional days. They are split like
                        // rent when a split period is set. Other services keep Count as Amount and
                        // have no interval.
                        if (addService.UnitType == "день")
                        {
                            amountIntervalBegin = intervalFrom;
                            amountIntervalEnd = intervalTo;
                            amount = (decimal) Math.Round((amountIntervalEnd - amountIntervalBegin).TotalDays, 2);
                            amountTitle = CommonTools.GetTimeIntervalString(amountIntervalEnd - amountIntervalBegin);
                            if (splitPeriodType == TimeSpanPeriodType.Unknown)
                            {
                                result.Add(new CalculationData
                                {
                                    Direction = MoneyDirection.Debet,
                                    CategoryId = Config.PaysCategoryAddServices,
                                    SubCategory = addService.ServiceTitle,
                                    MoneyDescription = addService.ServiceTitle,
                                    Sum = summ,
                                    Amount = amount,
                                    AmountTitle = amountTitle,
                                    AmountIntervalBegin = amountIntervalBegin,
                                    AmountIntervalEnd = amountIntervalEnd,
                                    AccountingDate = accountDate
                                });
                            }
                            else
                            {
                                //разбиваем стоимость на интервалы в зависимости от настроек
                                var calculations = new CalculationItemsFactory().SplitCalculations(summ, calcResult.EstimatedDaysCount, splitPeriodType, intervalFrom, intervalTo, Config.PaysCategoryAddServices, addService.ServiceTitle, addService.ServiceTitle);
                                result.AddRange(calculations);
                            }
                        }
                        else
                        {
                            result.Add(new CalculationData
                            {
                                Direction = MoneyDirection.Debet,
                                CategoryId = Config.PaysCategoryAddServices,
                                SubCategory = addService.ServiceTitle,
                                MoneyDescription = addService.ServiceTitle,
                                Sum = summ,
                                Amount = amount,
                                AmountTitle = amountTitle,
                                AmountIntervalBegin = amountIntervalBegin,
                                AmountIntervalEnd = amountIntervalEnd,
                                AccountingDate = accountDate
                            });
                        }

                    }
                }
            }

            // Removes every zero-sum line, including any that SplitCalculations returned, so
            // callers never get a line with Sum 0.
            return result.Where(x => x.Sum != 0).ToList();
        }

        /// <summary>
        /// The period counts as the whole days between the dates plus the given fractional day
        /// part, and the limit comes from the tariff value.
        /// </summary>
        public static long CalculateMilleageLimit(TarifValue tarifValue, DateTime timeFrom, DateTime timeTo, decimal dayHoursePart, UpperMilleageLimitType useUpperLimit)
        {
            var wholeDays = timeFrom.GetWholeDaysBeetwenDates(timeTo);
            return CalculateMilleageLimit(tarifValue, wholeDays+dayHoursePart, useUpperLimit);
        }

        /// <summary>
        /// Same as above for a plain daily limit. For example, 300 per day with 2 whole days and a
        /// 0.5 day part gives 750.
        /// </summary>
        public static long CalculateMilleageLimit(long daylyLimit, DateTime timeFrom, DateTime timeTo,decimal dayHoursePart)
        {
            var wholeDays = timeFrom.GetWholeDaysBeetwenDates(timeTo);
            return CalculateMilleageLimit(daylyLimit, wholeDays + dayHoursePart);
        }

        /// <summary>
        /// Uses the upper over value for the requested limit level, falling back to OverValue when
        /// that upper value is not positive or any other level is given. Dividing by BeginValue
        /// gives the daily limit, so OverValue 3000 with BeginValue 10 gives 300 per day. A null
        /// tariff, or a BeginValue or over value of zero or less, yields 0.
        /// </summary>
        public static long CalculateMilleageLimit(TarifValue tarifValue, decimal estimatedDaysCount, UpperMilleageLimitType useUpperLimit)
        {
            var result = 0L;
            if (tarifValue != null)
            {

                var overValue = tarifValue.OverValue;
                switch (useUpperLimit)
                {
                    case UpperMilleageLimitType.FirstUpperLimit:
                        if (tarifValue.UpperOverValue > 0)
                        {
                            overValue = tarifValue.UpperOverValue;
                        }
                        break;
                    case UpperMilleageLimitType.SecondUpperLimit:
                if (tarifValue.UpperOverValue2 > 0)
                {
                    overValue = tarifValue.UpperOverValue2;
                }
                break;
                }
                if (tarifValue.BeginValue > 0 && overValue > 0)
                {
                    result = CalculateMilleageLimit(Convert.ToInt64(Convert.ToInt64(overValue) / tarifValue.BeginValue), estimatedDaysCount);
                }
            }
            return result;
        }

        /// <summary>
        /// Rounds the daily limit times the days to a whole number using Math.Round's default
        /// to-even rule, so 1 * 2.5 gives 2 and 1 * 3.5 gives 4.
        /// </summary>
        public static long CalculateMilleageLimit(long daylyLimit, decimal estimatedDaysCount)
        {
            return Convert.ToInt64(Math.Round((daylyLimit * estimatedDaysCount), 0));
        }

        /// <summary>
        /// Output acts store their JSON in OutActInfo and input acts in InActInfo. A contract id of
        /// zero or less is skipped without error.
        /// </summary>
        public static void SaveActJSONToContract(XPActInfo act, IDbTransaction transaction)
        {
            if (act.ContractId <= 0)
            {
                return;
            }
            // The read and the Modify both use the transaction t handed to the lambda, so a
            // missing contract throws inside that same unit of work.
            TransactionHelper.InTransaction(t =>
            {
                var factory = new BaseXPContractItemsFactory();
                var contract = factory.GetById(act.ContractId, t);
                if (contract == null)
                {
                    throw new Exception("Ошибка выборки договора");
                }
                switch (act.ActType)
                {
                    case ActTypes.Output:
                        contract.OutActInfo = act.JsonInfo;
                        break;
                    case ActTypes.Input:
                        contract.InActInfo = act.JsonInfo;
                        break;
                }
                // Modify runs for any act type, even when neither field was changed.
                factory.Modify(contract, t);
            },transaction);
        }
    }
}
