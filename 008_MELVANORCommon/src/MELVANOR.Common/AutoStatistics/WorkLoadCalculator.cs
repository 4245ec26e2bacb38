/*
 * Measures how many hours a vehicle was busy, split by contract kind, either over a whole span or
 * day by day. Both public calculators read the vehicle's using intervals once and keep rent,
 * repair, delivery and vehicle-movement intervals whose state lies between StartFinish and Closed.
 * They then hand each group to GetLoadHours, which counts the hours of a window covered by at
 * least one interval, so overlaps are not counted twice. Each result is a five-value tuple: rent,
 * repair, delivery and movement hours, then the window's hours minus the rent hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Configs;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Contracts;
using XL.Base.Auto;
using Atis.Aquilon2.Core;
using System.Data;
using MELVANOR.Common.Tarifs;
using MELVANOR.Common.Franchise;
using MELVANOR.Common.ServicePrice;
using MELVANOR.Common.Discounts;
using XL.Base.Common.Config;
using XL.Base.Flags;
using XL.Base.Tasks;
using XL.Base.Customers;
using XL.Base.Contracts;
using XP.Infrastructure.A2;
using XL.Base.Common.Core;

namespace MELVANOR.Common.AutoStatistics
{
    public static class WorkLoadCalculator
    {
        public static Tuple<double, double, double, double, double> CalculateAllInterval(long autoId, DateTime dateStart, DateTime dateFinish, IDbTransaction tran)
        {
            List<AutoUsingInterval> inervals = XPAutoFactory.GetUsingIntervals(autoId, dateStart, dateFinish, tran);
            // States are compared by their integer values, so any state numbered from StartFinish
            // to Closed inclusive counts as busy; the four lists differ only in contract type.
            var busyRent = inervals.Where(i => i.ContractType == XPContractBaseTypes.Rent && (int)i.ContractCustomState >= (int)XPContractStates.StartFinish && (int)i.ContractCustomState <= (int)XPContractStates.Closed).ToList();
            var busyRepair = inervals.Where(i => i.ContractType == XPContractBaseTypes.Repairment && (int)i.ContractCustomState >= (int)XPContractStates.StartFinish && (int)i.ContractCustomState <= (int)XPContractStates.Closed).ToList();
            var busyDelivery = inervals.Where(i => i.ContractType == XPContractBaseTypes.Delivery && (int)i.ContractCustomState >= (int)XPContractStates.StartFinish && (int)i.ContractCustomState <= (int)XPContractStates.Closed).ToList();
            var busyVehMoves = inervals.Where(i => i.ContractType == XPContractBaseTypes.VehicleMovement && (int)i.ContractCustomState >= (int)XPContractStates.StartFinish && (int)i.ContractCustomState <= (int)XPContractStates.Closed).ToList();
            double hoursWithLoadRent = GetLoadHours(busyRent, dateStart, dateFinish);
            double hoursWithLoadRepair = GetLoadHours(busyRepair, dateStart, dateFinish);
            double hoursWithLoadDelivery = GetLoadHours(busyDelivery, dateStart, dateFinish);
            double hoursWithLoadVM = GetLoadHours(busyVehMoves, dateStart, dateFinish);
            // Span hours count whole days only. A span of 2 days 6 hours gives 48 hours, while
            // rent hours are measured over the full span, so 10 rent hours give 38.
            double currentWorkload = (dateFinish - dateStart).Days * 24 - hoursWithLoadRent;
            return new Tuple<double, double, double, double, double>(hoursWithLoadRent, hoursWithLoadRepair, hoursWithLoadDelivery, hoursWithLoadVM, currentWorkload);
        }

        public static Dictionary<DateTime, Tuple<double, double, double, double, double>> CalculateDailyIntervals(long autoId, DateTime dateStart, DateTime dateFinish, IDbTransaction tran)
        {
            List<AutoUsingInterval> inervals = XPAutoFactory.GetUsingIntervals(autoId, dateStart, dateFinish, tran);            
            var busyRent = inervals.Where(i => i.ContractType == XPContractBaseTypes.Rent && (int)i.ContractCustomState >= (int)XPContractStates.StartFinish && (int)i.ContractCustomState <= (int)XPContractStates.Closed).ToList();
            var busyRepair = inervals.Where(i => i.ContractType == XPContractBaseTypes.Repairment && (int)i.ContractCustomState >= (int)XPContractStates.StartFinish && (int)i.ContractCustomState <= (int)XPContractStates.Closed).ToList();
            var busyDelivery = inervals.Where(i => i.ContractType == XPContractBaseTypes.Delivery && (int)i.ContractCustomState >= (int)XPContractStates.StartFinish && (int)i.ContractCustomState <= (int)XPContractStates.Closed).ToList();
            var busyVehMoves = inervals.Where(i => i.ContractType == XPContractBaseTypes.VehicleMovement && (int)i.ContractCustomState >= (int)XPContractStates.StartFinish && (int)i.ContractCustomState <= (int)XPContractStates.Closed).ToList();
            var statistics = new Dictionary<DateTime, Tuple<double, double, double, double, double>>();
            // This makes one entry per whole day, keyed by dateStart plus i days, so each key
            // keeps dateStart's time of day. A trailing partial day gets no entry.
            for (int i = 0; i < (dateFinish - dateStart).Days; i++)
            {
                DateTime currentStartDate = dateStart.AddDays(i), currentFinishDate = dateStart.AddDays(i + 1);
                // An interval belongs to a day when it starts before the day ends and ends no
                // earlier than the day starts; one ending exactly at the day's start passes but
                // adds zero hours.
                var currentIntervals = busyRent.Where(item => (item.TimeBegin < currentFinishDate && item.TimeEnd >= currentStartDate)).ToList();
                var currentIntervalsRepair = busyRepair.Where(item => (item.TimeBegin < currentFinishDate && item.TimeEnd >= currentStartDate)).ToList();
                var currentIntervalsDelivery = busyDelivery.Where(item => (item.TimeBegin < currentFinishDate && item.TimeEnd >= currentStartDate)).ToList();
                var currentIntervalsVehMoves = busyVehMoves.Where(item => (item.TimeBegin < currentFinishDate && item.TimeEnd >= currentStartDate)).ToList();
                double hoursWithLoadRent = GetLoadHours(currentIntervals, currentStartDate, currentFinishDate);
                double hoursWithLoadRepair = GetLoadHours(currentIntervalsRepair, currentStartDate, currentFinishDate);
                double hoursWithLoadDelivery = GetLoadHours(currentIntervalsDelivery, currentStartDate, currentFinishDate);
                double hoursWithLoadVM = GetLoadHours(currentIntervalsVehMoves, currentStartDate, currentFinishDate);
                // The fifth value is 24 minus the rent hours; repair, delivery and movement hours
                // are not subtracted.
                statistics.Add(currentStartDate, new Tuple<double, double, double, double, double>(hoursWithLoadRent, hoursWithLoadRepair, hoursWithLoadDelivery, hoursWithLoadVM, 24 - hoursWithLoadRent));
            }
            return statistics;
        }

        /// <summary>
        /// Every interval endpoint and both window edges become borders. No interval starts or ends
        /// between consecutive borders, so each segment is either fully covered by some interval or
        /// not covered at all.
        /// </summary>
        public static double GetLoadHours(List<AutoUsingInterval> intervals, DateTime leftBorder, DateTime rightBorder)
        {
            List<DateTime> borders = new List<DateTime>();
            intervals.ForEach(i => borders.AddRange(new List<DateTime> { i.TimeBegin, i.TimeEnd }));
            borders.Add(leftBorder);
            borders.Add(rightBorder);
            // Borders outside the window are dropped, which clips intervals to the window, and
            // sorting makes each step move forward in time.
            borders = borders.Where(b => b >= leftBorder && b <= rightBorder).OrderBy(v => v).Distinct().ToList();
            double result = 0;
            DateTime currentValue = leftBorder;
            foreach (var value in borders)
            {
                // A segment counts when a single interval spans it. For example, a window from
                // 0:00 to 24:00 with intervals 2:00–6:00 and 4:00–10:00 gives borders 0, 2, 4, 6,
                // 10 and 24, and adds 2 + 2 + 4 = 8 hours.
                if (intervals.FirstOrDefault(i => i.TimeBegin <= currentValue && i.TimeEnd >= value) != null)
                {
                    result += (value - currentValue).TotalHours;
                }
                currentValue = value;
            }
            return result;
        }
    }
}
