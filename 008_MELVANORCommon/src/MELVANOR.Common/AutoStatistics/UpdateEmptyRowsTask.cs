/*
 * Scheduled task that, for each vehicle, rewrites the statistics span over the last 30 days,
 * running from the first day with no workload or downtime hours to the last such day. Run is the
 * entry point and allows at most one successful pass per UTC day. A failed pass can run again
 * whenever NeedRun allows, which is only when base.NeedRun holds and at least 30 minutes have
 * passed. Each vehicle is handled inside its own TransactionHelper.InTransaction call, and an
 * exception from any vehicle ends the pass, which Run then logs and marks as unsuccessful.
 */
using A2.Libs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using XL.Base.Common.Transactions;
using XL.Base.Common.Utils.TaskManagment;
using XL.Base.Services;
using XL.Base.UtilsContainer;
using MELVANOR.Common.Auto;
using XL.Base.UserLogs;
using XL.Base.Auto;

namespace MELVANOR.Common.AutoStatistics
{
    public sealed class UpdateEmptyRowsTask : ScheduledRangeTask
    {

        /// <summary>
        /// The base receives a delegate that returns null; the real work runs in the overridden
        /// Run.
        /// </summary>
        public UpdateEmptyRowsTask(TimeSpan timeOfDayMin, TimeSpan timeOfDayMax) : base(ct => null, timeOfDayMin, timeOfDayMax)
        {
        }

        public override bool CanRun
        {
            get
            {
                return base.CanRun;
            }
        }

        public override bool NeedRun
        {
            get
            {
                bool result = false;
                if (base.NeedRun)
                {
                    // This is true on the first launch, when LastLaunchTime is still
                    // DateTime.MinValue or the system minimum, or after more than 30 minutes. For
                    // example, a last launch at 10:00 UTC gives false at 10:20 and true at 10:31.
                    result = LastLaunchTime == DateTime.MinValue
                    || LastLaunchTime == DateTime2.MinSystemDate
                    || DateTime.UtcNow - LastLaunchTime > TimeSpan.FromMinutes(30);
                }
                return result;
            }
        }

        private DateTime LastGetDate { get; set; } = DateTime.MinValue;

        public void ProcessTask()
        {
            UserLogManager.Instance.AddMessageLog("UpdateEmptyRowsTask:ProcessTask", UserActionType.UpdateEmptyRowsTaskStart);
            var factory = new VehicleItemsFactory();
            var filter = factory.CreateNewFilter();
            var autoStatFactory = new AutoStatisticsFactory();
            var autos = factory.GetByFilter(filter);
            foreach (var ai in autos)
            {
                TransactionHelper.InTransaction(t =>
                {
                    var auto = (XPAuto)ai;
                    // The window uses local dates: with today as day 40, statistics are read for
                    // days 10 through 40.
                    var finishDate = DateTime.Now.Date;
                    var startDate = DateTime.Now.Date.AddDays(-30);
                    var statistics = autoStatFactory.GetAutoStatictics(new List<long> { auto.ItemID }, startDate, finishDate, t)?.ToList() ?? new System.Collections.Generic.List<AutoStatistics>();

                    // A vehicle created inside the window is scanned only from its creation day.
                    if (auto.DBItem.CreationDate.Date > startDate)
                    {
                        startDate = auto.DBItem.CreationDate.Date;
                    }
                    // An archived vehicle is scanned only up to the day after its archive date. If
                    // no archive date is set, or that day is later than today, the vehicle is
                    // skipped.
                    if (auto.AutoState == AutoStates.Archive)
                    {
                        if (auto.ArchiveDateTime != DateTime2.MinSystemDate && auto.ArchiveDateTime.Date + TimeSpan.FromDays(1) <= finishDate)
                        {
                            finishDate = auto.ArchiveDateTime.Date + TimeSpan.FromDays(1);
                        }
                        else
                            return;
                    }
                    var flag = false;
                    // This moves startDate forward past days whose row has nonzero workload or
                    // downtime, and stops at the first day with no row or with both values zero.
                    while (startDate < finishDate && !flag)
                    {
                        var stDt = startDate;
                        var stat = statistics.FirstOrDefault(s => s.Date == stDt);
                        flag = stat == null || stat.WorkloadHours == 0 && stat.DownTimeHours == 0;
                        if (!flag)
                        {
                            startDate = startDate.AddDays(1);
                        }
                    }
                    flag = false;
                    // This moves finishDate back to the latest empty day, checking finishDate
                    // itself first. The days between the two bounds are not checked, so filled
                    // days lying between them are included in the update.
                    while (startDate < finishDate && !flag)
                    {
                        var fnDt = finishDate;
                        var stat = statistics.FirstOrDefault(s => s.Date == fnDt);
                        flag = stat == null || stat.WorkloadHours == 0 && stat.DownTimeHours == 0;
                        if (!flag)
                        {
                            finishDate = finishDate.AddDays(-1);
                        }
                    }
                    if (startDate < finishDate)
                    {
                        // For example, with rows filled for days 10 to 12 and 38 to 40 and empty
                        // for days 13 to 37, the update covers day 13 to day 37.
                        autoStatFactory.AddOrUpdateStatistic(auto.ItemID, startDate, finishDate, true, true, true, t);
                    }
                });
            }
            UserLogManager.Instance.AddMessageLog("UpdateEmptyRowsTask:ProcessTask", UserActionType.UpdateEmptyRowsTaskFinish);
        }

        /// <summary>
        /// Once a pass succeeds on a UTC day, later launches that day skip ProcessTask; the flag
        /// resets when the last launch fell on an earlier UTC date.
        /// </summary>
        private bool _lastProcessSuccess;

        public override async Task Run(CancellationToken ct)
        {
            try
            {
                Laucnhed = true;
                if (LastLaunchTime.Date != DateTime.UtcNow.Date)
                {
                    _lastProcessSuccess = false;
                }
                LastLaunchTime = DateTime.UtcNow;
                if (!_lastProcessSuccess)
                {
                    // ProcessTask runs on a thread-pool thread. The token only stops the work from
                    // starting, because ProcessTask never reads it.
                    await Task.Run(() => 
                    {
                        ProcessTask();
                    }, ct);
                }
                _lastProcessSuccess = true;
            }
            catch (Exception ex)
            {
                // A failed pass leaves the flag false, so the next allowed launch retries the
                // whole pass.
                _lastProcessSuccess = false;
                UserLogManager.Instance.AddErrorLog("UpdateEmptyRowsTask:Run", ex);
            }
            finally
            {
                Laucnhed = false;
            }
        }
    }
}
