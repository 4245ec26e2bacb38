/*
 * Filters vehicles (XPAuto) for availability, keeps their stored state and title in step with
 * their data, and turns saved UI filter settings into database queries. FilterAutos narrows an
 * in-memory list through chained Where calls. GetQueryForAviableAutosByDate and GetAutoFilter
 * express similar rules as Query objects that VehicleItemsFactory runs against the database.
 * GetUsingIntervals and GetUsingIntervalsByAllAuto read overlapping contracts with raw SQL inside
 * TransactionHelper.InTransaction, and GetDayInfo folds one auto's intervals into four six-hour
 * slots. RestoreCollectionFilter parses a key/value filter map and adds conditions to the Query
 * returned by GetAutoFilter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using A2.Libs;
using Atis.Aquilon2.Core;
using XL.Base;
using XL.Base.Acts;
using XL.Base.Auto;
using XL.Base.Common.CoreLink;
using XL.Base.Common.Transactions;
using XL.Base.Common.Utils;
using XL.Base.Common.Utils.Enumerable;
using XL.Base.Common.Utils.Exceptions;
using XL.Base.Common.Utils.Json;
using XL.Base.Common.Utils.Logging;
using XL.Base.Dictionaries;
using XL.Base.Dogovors;
using XL.Base.Filials;
using XL.Base.Modules.DtoFactory;
using XL.Base.Observers;
using XL.Base.Utils;
using XL.Base.WPF.Utils.Annotations;
using MELVANOR.Common.Auto.GpsCounterpart;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Dogs;

namespace MELVANOR.Common.Auto
{
    /// <summary>
    /// Extends VehicleItemsFactory so that RestoreCollectionFilter can supply the vehicle list
    /// filter. Every other member is static and creates its own VehicleItemsFactory instance when
    /// it needs database access.
    /// </summary>
    public class XPAutoFactory : VehicleItemsFactory
    {
        /// <param name="allAutos">Auto for filter</param>
        /// <param name="dateFrom">Date From (DateTime.MinValue - skip check)</param>
        /// <param name="dateTo">Date To ( &lt; DateTime.MinValue - skip check)</param>
        public static IEnumerable<XPAuto> FilterAutos(IEnumerable<XPAuto> allAutos,
            DateTime dateFrom,
            DateTime dateTo,
            IEnumerable<string> autoClasses,
            List<long> filialIds,
            string searchPattern,
            List<string> brands,
            List<string> colors,
            List<string> bodyTypes,
            List<string> privodTypes,
            List<string> transmissions,
            bool expectedProlongation,
            bool viewInDay,
            bool viewMovements,
            bool viewRepairs,
            bool cleanRequestReservs,
            long defaultPriceFrom,
            long defaultPriceTo,
            long powerLSFrom,
            long powerLsTo
            )
        {
            // Each filter below is appended with Where, so no filtering runs here. The result is a
            // deferred sequence that is evaluated again on every enumeration, against whatever
            // allAutos holds at that time. The lambdas capture the parameters themselves, so every
            // filter sees the values of dateFrom and dateTo after their later reassignments.
            var returnList = allAutos;

            // A null input is returned as null, not as an empty sequence.
            if (returnList == null)
                return returnList;
            // Count() enumerates the input once. An empty input is returned unchanged and no
            // filters are added.
            if (returnList.Count() == 0)
                return returnList;
            // A null or empty class list means no class filter. Otherwise AutoClassCode must equal
            // one of the codes.
            if (autoClasses != null && autoClasses.Any())
                returnList = returnList.Where(a => autoClasses.Contains(a.AutoClassCode));
            if (filialIds != null)
            {
                // Ids of zero or less only matter when deciding whether to filter at all. A list
                // like {0} keeps every auto. A list like {0, 7} keeps only autos whose FilialId
                // equals 0 or 7.
                if (filialIds.Count(x => x > 0) > 0)
                    returnList = returnList.Where(a =>
                        filialIds.Count(z => z == a.FilialId) > 0);
            }
            if (!string.IsNullOrEmpty(searchPattern))
            {
                // The pattern is lowercased, trimmed and split on spaces, and each word adds its
                // own Where, so every word must match. For "ab 12", an auto is kept only if it
                // matches "ab" and also matches "12".
                var searches = searchPattern.ToLower().Trim().Split(new[] { ' ' },
                    StringSplitOptions.RemoveEmptyEntries);
                foreach (var search in searches)
                {
                    // When CarTypes yields brand patterns for the word, the title is tested
                    // against those patterns instead of the word itself. The plate number and both
                    // custom codes are still tested against the word.
                    var marks = CarTypes.GetMarkaPatterns(search);
                    if (marks.Count > 0)
                        returnList =
                             returnList.Where(
                                x =>
                                marks.Any(y => x.TitleSt.ToLower().Contains(y)) ||
                                x.GosNumber.Contains(search) || x.CustomCode1.Contains(search) || x.CustomCode2.Contains(search));
                    else
                    {
                        returnList.Count();
                        // When there are no brand patterns, the word must appear in the lowercased
                        // title, the plate number or one of the two custom codes.
                        returnList =
                            returnList.Where(
                                x => x.TitleSt.ToLower().Contains(search) || x.GosNumber.ToLower().Contains(search) ||
                                     x.CustomCode1.ToLower().Contains(search) ||
                                     x.CustomCode2.ToLower().Contains(search));
                        returnList.Count();
                    }
                }
            }
            // The brand, colour, body, transmission and drive filters each need an exact string
            // match with the auto's ModInfo value. An auto without ModInfo yields null there, so
            // it passes only if the list itself contains null.
            if (brands != null && brands.Count > 0)
                returnList = returnList.Where(x => brands.Count(y => y == x.ModInfo?.Marka?.title) > 0);
            if (colors != null && colors.Count > 0)
                returnList = returnList.Where(x => colors.Count(y => y == x.ModInfo?.Color) > 0);
            if (bodyTypes != null && bodyTypes.Count > 0)
                returnList = returnList.Where(x => bodyTypes.Count(y => y == x.ModInfo?.BodyType) > 0);
            if (transmissions != null && transmissions.Count > 0)
                returnList = returnList.Where(x => transmissions.Count(y => y == x.ModInfo?.Transmission) > 0);
            if (privodTypes != null && privodTypes.Count > 0)
                returnList = returnList.Where(x => privodTypes.Count(y => y == x.ModInfo?.Privod) > 0);

            // A price or power bound of zero or below is switched off. Each bound is inclusive, so
            // a range from 100 to 100 keeps autos priced exactly 100.
            if (defaultPriceFrom > 0)
                returnList = returnList.Where(x => x.DefaultPrice >= defaultPriceFrom);
            if (defaultPriceTo > 0)
                returnList = returnList.Where(x => x.DefaultPrice <= defaultPriceTo);
            // ModInfo?.PowerLsValue is null when ModInfo is missing, and a lifted comparison with
            // null is false. Such autos therefore drop out as soon as either power bound is set.
            if (powerLSFrom > 0)
                returnList = returnList.Where(x => x.ModInfo?.PowerLsValue >= powerLSFrom);
            if (powerLsTo > 0)
                returnList = returnList.Where(x => x.ModInfo?.PowerLsValue <= powerLsTo);

            // Keeps autos whose expected client action is missing or carries any code other than
            // the extend code. Only autos already marked for that action are removed.
            if (expectedProlongation)
                returnList = returnList.Where(a => a.ExpectedClientAction?.ValueCode != "contractClientEvent_extend");

            // The date checks run only when dateFrom is later than the system minimum date. A
            // minimum dateFrom turns off all availability filtering, including any dateTo.
            if (dateFrom > DateTime2.MinSystemDate)
            {
                // The start is shifted one minute later here, and the end one minute earlier
                // below, so a period that only touches a reservation boundary passes the strict
                // comparisons. Example: a reservation ending at 10:00 and a request from 10:00
                // gives dateFrom 10:01, which is not before ReservTo, so there is no clash.
                dateFrom = dateFrom.AddMinutes(1);
                if (viewInDay)
                {
                    // With viewInDay, the start becomes 00:01 of the next day, computed from the
                    // already shifted start. For example, 15:30 becomes 15:31 and then 00:01 of
                    // the following day.
                    dateFrom = dateFrom.Date.AddDays(1).AddMinutes(1);
                }
                // The auto's current contract must end before the shifted start. The exception is
                // a current contract that is a vehicle movement or a repair while the matching
                // view flag is set.
                returnList = returnList.Where(x => x.CurrentContractToTime < dateFrom ||
                    (viewMovements && x.CurrentContractType == XPContractBaseTypes.VehicleMovement )||
                     (viewRepairs && x.CurrentContractType == XPContractBaseTypes.Repairment)
                    );

                // These reservation types make an auto unavailable. Movement and repair stop
                // blocking when their view flags are set, which leaves only Regular when both
                // flags are on.
                List<XPContractBaseTypes> unPossibleReservTypes = 
                    new List<XPContractBaseTypes>() {XPContractBaseTypes.Regular, XPContractBaseTypes.VehicleMovement, XPContractBaseTypes.Repairment};
                if (viewMovements)
                    unPossibleReservTypes.Remove(XPContractBaseTypes.VehicleMovement);

                if (viewRepairs)
                    unPossibleReservTypes.Remove(XPContractBaseTypes.Repairment);

                // With a real end date, a reservation clashes in three cases: the shifted end lies
                // strictly inside it, the shifted start lies strictly inside it, or the
                // reservation lies wholly within the period. Example: the period 10:01–13:59
                // clashes with a reservation 12:00–15:00 on its end, but not with one from 08:00
                // to 10:00.
                if (dateTo > DateTime2.MinSystemDate)
                {
                    dateTo = dateTo.AddMinutes(-1);
                    // An auto stays only if none of its ReservedInfo entries is a blocking type
                    // that clashes. Entries of non-blocking types evaluate to false and never
                    // exclude.
                    returnList =
                     returnList.Where(
                         x =>
                             x.ReservedInfo.FirstOrDefault(
                                 r => unPossibleReservTypes.Contains(r.ContractType)
                                     ? ((dateTo < r.ReservTo && dateTo > r.ReservFrom)
                                        || (dateFrom < r.ReservTo && dateFrom > r.ReservFrom)
                                        || (r.ReservFrom >= dateFrom && r.ReservTo <= dateTo))
                                     : false) == null);
                    // Request reservations are checked only when cleanRequestReservs is set. They
                    // use the same three clash tests, without any filter on type.
                    if (cleanRequestReservs)
                    {
                        returnList =
                            returnList.Where(
                                x =>
                                    x.RequestReservedInfo.FirstOrDefault(
                                        r =>
                                            (dateTo < r.ReservTo && dateTo > r.ReservFrom)
                                            || (dateFrom < r.ReservTo && dateFrom > r.ReservFrom)
                                            || (r.ReservFrom >= dateFrom && r.ReservTo <= dateTo)) == null);
                    }
                }
                else
                {
                    // Without an end date the period is open-ended. Any blocking reservation that
                    // ends at or after the shifted start excludes the auto, even one that starts
                    // much later.
                    returnList =
                        returnList.Where(
                            c =>
                                c.ReservedInfo.FirstOrDefault(
                                    r =>
                                        unPossibleReservTypes.Contains(r.ContractType) &&
                                        r.ReservTo >= dateFrom) == null);
                    // The same open-ended test is applied to request reservations, for every type.
                    if (cleanRequestReservs)
                    {
                        returnList =
                            returnList.Where(
                                a =>
                                    a.RequestReservedInfo.FirstOrDefault(
                                        r =>
                                            r.ReservTo >= dateFrom) == null);
                    }
                }

            }


            return returnList;
        }

        /// <summary>
        /// Decides which autos existed on a given day. An auto counts if it was created no later
        /// than that date and is either not archived or was archived on or after midnight of that
        /// day, so an auto archived at 09:00 that same day still counts. When the date is not later
        /// than the minimum system date, only archived autos are dropped.
        /// </summary>
        public static List<XPAuto> GetAviableAutosByDate(List<XPAuto> allAutos, DateTime date)
        {
            return date > DateTime2.MinSystemDate
                ?
                allAutos.Where(
                    a =>
                        a.DBItem.CreationDate.Date <= date.Date && (a.AutoState != AutoStates.Archive ||
                                                                    (a.AutoState == AutoStates.Archive && a.ArchiveDateTime >= date.Date)))
                    .ToList()
                : allAutos.Where(a => a.AutoState != AutoStates.Archive).ToList();
        }

        /// <summary>
        /// Counts the in-memory result. The overload that takes a transaction counts in the
        /// database instead.
        /// </summary>
        public static long GetAviableAutosByDateCount(List<XPAuto> allAutos, DateTime date)
        {
            return GetAviableAutosByDate(allAutos, date).Count;
        }

        /// <summary>
        /// Builds the database form of the date check: created before the next midnight, and either
        /// not archived or archived later than that midnight. The OR group and its inner AND group
        /// are separate Query objects nested with Or(query) and And(query), which keeps their
        /// conditions grouped.
        /// </summary>
        private static Query GetQueryForAviableAutosByDate(DateTime date)
        {
            Query query = new VehicleItemsFactory().CreateNewFilter();
            if (date > DateTime2.MinSystemDate)
            {
                // A CreationDate before the next midnight is the same as creation on or before
                // that calendar date, with no date-only comparison needed.
                query.Condition(DbItemField.CreationDate, SearchSign.Lower, date.Date.AddDays(1));
                var queryOR = new Query(BaseInfo.ConfigSettings.DefaultLanguage, 0x0C);
                queryOR.Or();
                queryOR.Condition("AutoState", SearchSign.NotEqual, (int)AutoStates.Archive);
                var query2Archive = new Query(BaseInfo.ConfigSettings.DefaultLanguage, 0x0C);
                query2Archive.And();
                query2Archive.Condition("AutoState", (int)AutoStates.Archive);
                query2Archive.Condition("archiveDateTime", SearchSign.Greater, date.Date.AddDays(1));
                queryOR.Or(query2Archive);
                query.And(queryOR);
            }
            else
            {
                // Without a date, only the archive state is excluded.
                query.Condition("AutoState", SearchSign.NotEqual, (int)AutoStates.Archive);
            }
            return query;
        }

        public static long GetAviableAutosByDateCount(DateTime date, IDbTransaction transaction)
        {
            // Uses GetCountByFilter, so the items themselves are not loaded.
            return new VehicleItemsFactory().GetCountByFilter(GetQueryForAviableAutosByDate(date), transaction);
        }

        public static List<XPAuto> GetAviableAutosByDate(DateTime date, IDbTransaction transaction)
        {
            // Loaded items that are not XPAuto turn into null entries through the as cast instead
            // of raising an error.
            return new VehicleItemsFactory().GetByFilter(GetQueryForAviableAutosByDate(date), transaction).Select(x => x as XPAuto).ToList();
        }

        /// <summary>
        /// Recomputes the auto's state with FixAutoState and then saves it with Update, both in the
        /// caller's transaction. Update must run second so that the recomputed values are the ones
        /// saved. When operationLog is given, the FixAutoState duration in seconds is appended to
        /// it, and the log is passed to both calls.
        /// </summary>
        public static void UpdateAutoState([NotNull] XPAuto autoInfo, [NotNull] IDbTransaction transaction, StringBuilder operationLog = null)
        {
            if (transaction == null) throw new ArgumentNullException("transaction");
            if (autoInfo == null) throw new ArgumentNullException("autoInfo");

            DateTime s = DateTime.Now;

            autoInfo.FixAutoState(transaction, operationLog);

            if (operationLog != null) operationLog.AppendLine("FixAutoStateTotal: " + (DateTime.Now - s).TotalSeconds);

            if (!autoInfo.Update(transaction, operationLog))
            {
                // A false result from Update is turned into a SimpleErrorMessageException, so the
                // caller sees a failure inside its transaction.
                throw new SimpleErrorMessageException("Ошибка обновления статуса авто");
            }
        }

        public static void UpdateAutoState(long autoId, [NotNull] IDbTransaction transaction)
        {
            if (transaction == null) throw new ArgumentNullException("transaction");

            // Loads the auto by id in the same transaction. Because the variable's type is
            // AutoInfo, the AutoInfo overload handles it: a missing record raises
            // ArgumentNullException and a non-XPAuto record raises ArgumentException.
            AutoInfo auto = new VehicleItemsFactory().GetById(autoId, transaction);

            UpdateAutoState(auto, transaction);
        }

        /// <summary>
        /// Bridges from the base AutoInfo type. Only XPAuto instances can be fixed and updated; any
        /// other type throws ArgumentException before anything changes.
        /// </summary>
        public static void UpdateAutoState(AutoInfo autoInfo, [NotNull] IDbTransaction transaction)
        {
            if (transaction == null) throw new ArgumentNullException("transaction");
            if (autoInfo == null) throw new ArgumentNullException("autoInfo");

            var auto = autoInfo as XPAuto;

            if (autoInfo is XPAuto == false)
                throw new ArgumentException();

            UpdateAutoState(auto, transaction);
        }

        /// <summary>
        /// Removes only the first event with the given code; later duplicates with the same code
        /// stay in the list. Returns whether an event was removed.
        /// </summary>
        public static bool RemoveSimpleEvent(List<SimpleEvent> events, string eventCode)
        {
            bool result = false;
            SimpleEvent ev = events.FirstOrDefault(x => x.ValueCode == eventCode);
            if (ev != null)
            {
                result = true;
                events.Remove(ev);
            }
            return result;
        }

        /// <summary>
        /// Adds an event from the auto events dictionary only when no event with that code exists
        /// yet, so repeated calls add it at most once. Returns true only when it added the event.
        /// </summary>
        public static bool AddSimpleEventIfNotExist(List<SimpleEvent> events, string eventCode, DateTime date)
        {
            if (events.Count(x => x.ValueCode == eventCode) == 0)
            {
                var ev = SimpleEvent.CreateEvent(Config.AutoEventsDictionaryCode, eventCode, date);
                events.Add(ev);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Splits one calendar day into four six-hour slots starting at 00:00, 06:00, 12:00 and
        /// 18:00, and records which interval occupies each slot.
        /// </summary>
        public static RentDayInfo GetDayInfo(DateTime date, List<AutoUsingInterval> allIntervals)
        {
            var result = new RentDayInfo();
            // Time of day is dropped so that the slots always start at midnight, whatever time the
            // caller passes.
            date = date.Date;
            var currentTime = date;
            var intervals = new List<RentPartDayInfo>();
            do
            {
                RentPartDayInfo part = null;

                // An interval matches a slot if it starts inside the slot, or has already started
                // by the slot start, and has not ended before the slot start. Only the first match
                // in list order is used, so with intervals sorted by start the earliest one wins.
                // Example: an interval from 05:00 to 07:00 fills the 00:00 slot and also the 06:00
                // slot.
                var checkingInterval =
                    allIntervals.Where(
                        x =>
                            ((x.TimeBegin >= currentTime && x.TimeBegin < currentTime.AddHours(6))
                             || currentTime >= x.TimeBegin) && currentTime <= x.TimeEnd)
                        .ToList()
                        .FirstOrDefault();

                if (checkingInterval != null)
                {
                    part = new RentPartDayInfo
                    {
                        Title = "",
                        ContractId = checkingInterval.ContractId,
                        Time = currentTime,
                        ContractType = checkingInterval.ContractType
                    };
                    intervals.Add(part);
                }
                else
                {
                    // A free slot gets ContractId -1 and no contract type, which lets callers tell
                    // it apart from an occupied slot.
                    intervals.Add(new RentPartDayInfo { ContractType = null, Title = "", Time = currentTime, ContractId = -1 });
                }
                // After 18:00, adding six hours moves into the next day, so the loop ends after
                // exactly four passes.
                currentTime = currentTime.AddHours(6);
            } while (currentTime.Day == date.Day);

            // Only a full four-slot result fills the returned object; otherwise it comes back with
            // default values.
            if (intervals.Count == 4)
            {
                result.Date = date;
                result.Part1 = intervals[0];
                result.Part2 = intervals[1];
                result.Part3 = intervals[2];
                result.Part4 = intervals[3];
            }

            return result;
        }


        /// <summary>
        /// Reads the contracts of one auto whose period overlaps [dateFrom, dateTo] straight from
        /// the contracts items table, ordered by start time, as AutoUsingInterval objects. Returns
        /// an empty list when the start or end property cannot be resolved. Returns null when the
        /// read is ended by a thread abort.
        /// </summary>
        public static List<AutoUsingInterval> GetUsingIntervals(long autoId, DateTime dateFrom, DateTime dateTo, IDbTransaction tran = null)
        {
            var result = new List<AutoUsingInterval>();

            // Column names are built from property ids. Most ids are looked up by name through
            // CoreValues; a few are fixed numbers declared as constants.
            var propIdContractDateFrom = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "DateTimeFrom");
            var propIdContractDateTo = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "DateTimeTo");
            var propIdContractCustomState = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "contractCustomState");
            var propIdBusinessTasksInfo = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "BusinessTasksInfo");
            var propIdExpectedClientAction = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "ExpectedClientAction");
            var propIdTotalBalanceSumSt = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "TotalBalanceSumSt");
            const long propIdContractAutoId = 5;
            const long propIdContractNumber = 133;
            const long propIdContractState = 48;
            var propColumnNamevContractBaseType = CoreValues.GetPropertyColumnName(ContractItemsFactory.TableIdConst, "XPContractBaseType");
            var propIdContractFromFilial = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "fromFilialId");
            const long propIdContractToFilial = 52;
            // Without both date property ids the query cannot be built, so the method returns the
            // empty list.
            if (propIdContractDateFrom > 0 && propIdContractDateTo > 0)
            {
                // The four OR-ed conditions together accept any contract that touches the period,
                // with inclusive bounds on both sides. Contracts whose custom state is one of the
                // two listed values are left out. The auto id is written into the text, while the
                // dates are passed as parameters. The reader positions below depend on this column
                // order; the filial columns are read by their aliases.
                string query = $"select id, property_1_{propIdContractDateFrom}, property_1_{propIdContractDateTo}, property_1_{propIdContractNumber}, " +
                               $"property_1_{propIdContractState}, property_1_{propIdContractCustomState}, property_1_{propIdBusinessTasksInfo}, " +
                               $"property_1_{propIdExpectedClientAction}, property_1_{propIdTotalBalanceSumSt}, {propColumnNamevContractBaseType}, " +
                               $"property_1_{propIdContractFromFilial} 'fromFilial', property_1_{propIdContractToFilial} 'toFilial' " +
                               $"from items_{ContractItemsFactory.TableIdConst} where " +
                               $"property_1_{propIdContractAutoId} = {autoId} and property_1_{propIdContractCustomState} not in (200,23) and " +
                               "(" +
                               $"  (property_1_{propIdContractDateFrom} <= @dateFrom and property_1_{propIdContractDateTo} >= @dateFrom) or " +
                               $"  (property_1_{propIdContractDateFrom} <= @dateTo and property_1_{propIdContractDateTo} >= @dateTo) or" +
                               $"  (property_1_{propIdContractDateFrom} >= @dateFrom and property_1_{propIdContractDateTo} <= @dateTo) or " +
                               $"  (property_1_{propIdContractDateFrom} <= @dateFrom and property_1_{propIdContractDateTo} >= @dateTo)" +
                               ") " +
                               $"order by property_1_{propIdContractDateFrom} asc";

                Exception ex;
                // TryCallDefault reports failure through its return value and its out parameter.
                // On a thread abort the method returns null, so callers must handle a null list.
                // Any other exception is thrown again.
                if (!ExceptionsEater.TryCallDefault(() =>
                {
                    // The read runs through TransactionHelper.InTransaction with the caller's
                    // tran, which may be null. The command uses the connection and transaction
                    // that InTransaction hands in.
                    TransactionHelper.InTransaction(t =>
                    {
                        using (var sqlCommand = new SqlCommand(query, (SqlConnection)t.Connection, (SqlTransaction)t))
                        {
                            sqlCommand.Parameters.AddWithValue("@dateFrom", dateFrom);
                            sqlCommand.Parameters.AddWithValue("@dateTo", dateTo);
                            using (var sqlReader = sqlCommand.ExecuteReader())
                            {
                                if (sqlReader.HasRows)
                                {
                                    while (sqlReader.Read())
                                    {
                                        // Each row becomes one interval. A NULL in any column
                                        // passed to Convert makes Convert throw, which ends the
                                        // whole read in the failure branch below.
                                        var ai = new AutoUsingInterval();
                                        ai.ContractId = Convert.ToInt64(sqlReader[0]);
                                        ai.TimeBegin = Convert.ToDateTime(sqlReader[1]);
                                        ai.TimeEnd = Convert.ToDateTime(sqlReader[2]);
                                        ai.ContractNumber = sqlReader[3].ToString();
                                        ai.ContractState = (DogovorState)Convert.ToInt32(sqlReader[4]);
                                        ai.ContractCustomState = (XPContractStates)Convert.ToInt32(sqlReader[5]);
                                        // Tasks and the expected client action are stored as JSON
                                        // text and are deserialized row by row.
                                        ai.TasksInfo = sqlReader[6].ToString().Deserialize<List<XL.Base.BusinessTasks.BusinessTaskInfo>>();
                                        ai.ExpectedClientAction = sqlReader[7].ToString().Deserialize<SimpleEvent>();
                                        ai.TotalBalanceSumSt = Convert.ToDecimal(sqlReader[8]);
                                        ai.ContractType = (XPContractBaseTypes)Convert.ToInt64(sqlReader[9]);
                                        ai.ContractFilialFromId = Convert.ToInt64(sqlReader["fromFilial"]);
                                        ai.ContractFilialToId = Convert.ToInt64(sqlReader["toFilial"]);
                                        result.Add(ai);
                                    }
                                }
                                sqlReader.Close();
                            }
                        }
                    }, tran);
                }, out ex))
                {
                    if (ex is System.Threading.ThreadAbortException)
                        return null;
                    throw ex;
                }
            }
            return result;
        }


        /// <summary>
        /// Batch version of GetUsingIntervals that reads many autos in one query. Results are
        /// grouped by auto id, and each list keeps the query's start-time order. Autos without
        /// overlapping contracts get no key at all, so look them up with TryGetValue or
        /// ContainsKey. An empty id sequence returns an empty dictionary without touching the
        /// database.
        /// </summary>
        public static Dictionary<long, List<AutoUsingInterval>> GetUsingIntervalsByAllAuto(IEnumerable<long> autoIds, DateTime dateFrom, DateTime dateTo, IDbTransaction tran = null)
        {
            var result = new Dictionary<long, List<AutoUsingInterval>>();
            if (!autoIds.Any())
                return result;

            var propIdContractDateFrom = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "DateTimeFrom");
            var propIdContractDateTo = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "DateTimeTo");
            var propIdContractCustomState = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "contractCustomState");
            var propIdBusinessTasksInfo = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "BusinessTasksInfo");
            var propIdExpectedClientAction = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "ExpectedClientAction");
            var propIdTotalBalanceSumSt = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "TotalBalanceSumSt");
            const long propIdContractAutoId = 5;
            const long propIdContractNumber = 133;
            const long propIdContractState = 48;
            var propIdContractFromFilial = CoreValues.GetPropertyId(ContractItemsFactory.TableIdConst, "fromFilialId");
            const long propIdContractToFilial = 52;
            var propColumnNamevContractBaseType = CoreValues.GetPropertyColumnName(ContractItemsFactory.TableIdConst, "XPContractBaseType");
            if (propIdContractDateFrom > 0 && propIdContractDateTo > 0)
            {
                // Same query as the single-auto version, with two differences. The auto id column
                // is added in front, which shifts every reader index by one. The ids are joined
                // with commas into an IN list.
                string query = $"select property_1_{propIdContractAutoId}, id, property_1_{propIdContractDateFrom}, property_1_{propIdContractDateTo}, property_1_{propIdContractNumber}, " +
                               $"property_1_{propIdContractState}, property_1_{propIdContractCustomState}, property_1_{propIdBusinessTasksInfo}, " +
                               $"property_1_{propIdExpectedClientAction}, property_1_{propIdTotalBalanceSumSt}, {propColumnNamevContractBaseType}, " +
                               $"property_1_{propIdContractFromFilial} 'fromFilial', property_1_{propIdContractToFilial} 'toFilial' " +
                               $"from items_{ContractItemsFactory.TableIdConst} where " +
                               $"property_1_{propIdContractAutoId} in ({String.Join(",", autoIds)}) and property_1_{propIdContractCustomState} not in (200,23) and " +
                               "(" +
                               $"  (property_1_{propIdContractDateFrom} <= @dateFrom and property_1_{propIdContractDateTo} >= @dateFrom) or " +
                               $"  (property_1_{propIdContractDateFrom} <= @dateTo and property_1_{propIdContractDateTo} >= @dateTo) or" +
                               $"  (property_1_{propIdContractDateFrom} >= @dateFrom and property_1_{propIdContractDateTo} <= @dateTo) or " +
                               $"  (property_1_{propIdContractDateFrom} <= @dateFrom and property_1_{propIdContractDateTo} >= @dateTo)" +
                               ") " +
                               $"order by property_1_{propIdContractDateFrom} asc";

                Exception ex;
                if (!ExceptionsEater.TryCallDefault(() =>
                {
                    TransactionHelper.InTransaction(t =>
                    {
                        using (var sqlCommand = new SqlCommand(query, (SqlConnection)t.Connection, (SqlTransaction)t))
                        {
                            sqlCommand.Parameters.AddWithValue("@dateFrom", dateFrom);
                            sqlCommand.Parameters.AddWithValue("@dateTo", dateTo);
                            using (var sqlReader = sqlCommand.ExecuteReader())
                            {
                                if (sqlReader.HasRows)
                                {
                                    while (sqlReader.Read())
                                    {
                                        var autoId = Convert.ToInt64(sqlReader[0]);
                                        var ai = new AutoUsingInterval();
                                        ai.ContractId = Convert.ToInt64(sqlReader[1]);
                                        ai.TimeBegin = Convert.ToDateTime(sqlReader[2]);
                                        ai.TimeEnd = Convert.ToDateTime(sqlReader[3]);
                                        ai.ContractNumber = sqlReader[4].ToString();
                                        ai.ContractFilialFromId = Convert.ToInt64(sqlReader["fromFilial"]);
                                        // A filial id greater than zero also gets the first
                                        // character of that filial's prefix from the buffer. An
                                        // empty prefix leaves the prefix property unset.
                                        if (ai.ContractFilialFromId > 0)
                                        {
                                            var prefixFilial = FilialsFactory.GetFilialPrefixFromBuffer(ai.ContractFilialFromId); if (prefixFilial.Length > 0)
                                                ai.ContractFilialFromPrefix = prefixFilial[0].ToString();
                                        }
                                        ai.ContractFilialToId = Convert.ToInt64(sqlReader["toFilial"]);
                                        if (ai.ContractFilialToId > 0)
                                        {
                                            var prefixFilial = FilialsFactory.GetFilialPrefixFromBuffer(ai.ContractFilialToId);
                                            if (prefixFilial.Length > 0) ai.ContractFilialToPrefix = prefixFilial[0].ToString();
                                        }
                                        ai.ContractState = (DogovorState)Convert.ToInt32(sqlReader[5]);
                                        ai.ContractCustomState = (XPContractStates)Convert.ToInt32(sqlReader[6]);
                                        ai.TasksInfo = sqlReader[7].ToString().Deserialize<List<XL.Base.BusinessTasks.BusinessTaskInfo>>();
                                        ai.ExpectedClientAction = sqlReader[8].ToString().Deserialize<SimpleEvent>();
                                        ai.TotalBalanceSumSt = Convert.ToDecimal(sqlReader[9]);
                                        ai.ContractType = (XPContractBaseTypes)Convert.ToInt64(sqlReader[10]);

                                        // The list for an auto is created on that auto's first
                                        // row.
                                        if (!result.ContainsKey(autoId)) result.Add(autoId, new List<AutoUsingInterval>());
                                        result[autoId].Add(ai);
                                    }
                                }
                                sqlReader.Close();
                            }
                        }
                    }, tran);
                }, out ex))
                {
                    // Failure handling matches GetUsingIntervals: null on a thread abort, and the
                    // exception is thrown again otherwise.
                    if (ex is System.Threading.ThreadAbortException)
                        return null;
                    throw ex;
                }
            }
            return result;
        }


        /// <summary>
        /// Writes a new auto title into every table that keeps a copy of the name next to the
        /// auto's code. All statements run as one batch command inside InTransaction with the
        /// caller's tran.
        /// </summary>
        public static void UpdateAutoTitle(long autoId, string newTitle, IDbTransaction tran)
        {
            TransactionHelper.InTransaction(t =>
            {
                #region Проверяем актуальность введенных параметров

                // Each property lookup must give a positive id. Otherwise an Exception with no
                // message stops the update before any SQL is sent.
                if (CoreValues.GetPropertyId(16, "fullClientFIO") <= 0)//этот проперти нестабильный(вычисляемый), потому сделано так
                {
                    throw new Exception();
                }

                long vehicleTitlePropertyId = CoreValues.GetPropertyId(11, "autoTitle");
                if (vehicleTitlePropertyId <= 0)
                {
                    throw new Exception();
                }

                long vehicleIdPropertyId = CoreValues.GetPropertyId(11, "autoId");
                if (vehicleIdPropertyId <= 0)
                {
                    throw new Exception();
                }

                #endregion

                // Eight semicolon-separated statements share the @Id and @newTitle parameters.
                // Only the items_11 statement depends on the resolved property ids; the others use
                // fixed column names and type numbers.
                string sql =
                    "" +
                    "update TpsEvent set VehicleName = @newTitle where VehicleCode = @Id" +
                    ";update VehicleFine set VehicleName = @newTitle where VehicleCode = @Id" +
                    ";update Notifications set LinkedObjectName = @newTitle where LinkedObjectTypeSh = 9 and LinkedObjectCode = @Id" +
                    ";update BusinessTask set PrimaryObjectName = @newTitle where PrimaryObjectCode = @Id and PrimaryObjectTypeLong = 9" +
                    ";update BusinessTask set SecondaryObjectName = @newTitle where SecondaryObjectCode = @Id and SecondaryObjectTypeLong = 9" +
                    $";update items_11 set property_1_{vehicleTitlePropertyId} = @newTitle where property_1_{vehicleIdPropertyId} = @Id" +
                    ";update items_16 set Title_1 = @newTitle where property_1_5 = @Id" +
                    ";update a2_tasks set SecondaryObjectName = @newTitle where SecondaryObjectId = @Id and SecondaryObjectType = 9";

                // The command takes the connection and transaction handed in by InTransaction, so
                // the eight updates run within that transaction.
                using (SqlCommand updateCommand = new SqlCommand(sql, (SqlConnection)t.Connection, (SqlTransaction)t))
                {
                    updateCommand.Parameters.AddWithValue("@Id", autoId);
                    updateCommand.Parameters.AddWithValue("@newTitle", newTitle);

                    updateCommand.ExecuteNonQuery();
                }
            }, tran);
        }

        /// <summary>
        /// Turns a saved filter map from the vehicle list UI into a Query. Each known key is parsed
        /// with DtoUtils into a typed setting, and unknown keys are ignored. GetAutoFilter builds
        /// the base query from search, states, flags, tasks, classes, filials and method of use.
        /// The remaining settings are then added as further conditions.
        /// </summary>
        public override object RestoreCollectionFilter(string moduleId, List<long> aviableUserFilials, long currentUserFilial, List<long> aviableUserCompanies, long currentUserId, List<string> currentUserRoles, Dictionary<string, string> filter, int? pageNumber, int? pageSize, string sortProperty, SortModes orderDirection)
        {

            string searchText = null;
            List<AutoStates?> states = null; // все состояния в архиве не учитываются
            List<string> flags = null;
            List<string> excludedFlags = null;
            List<string> tasks = null;
            List<string> autoClassCodes = null;
            List<long> filialCodes = null;
            List<string> autoMethodOfUse = null;

            bool showMovedToOtherFilialAutos = false;
            bool showArchiveAutos = false;
            bool showWithMilleageGaps = false;
            bool showWithPlannedRepair = false;
            bool showAutosWhoPrewiousStateIsRemoved = false;
            long? autoModelCode = null;
            List<ObserverLocationUsingTerritory?> outofterritorytypes = null;
            bool? showOnlyReservedTypes = null;
            AutoCleanStatus? cleanStatus = null;
            bool? autoIsPrepared = null;

            bool showMilleageBeforeNextTO = false;
            long? milleageBeforeNextTO = null;
            long? daysToReserv = null;
            DateTime? observersDateBegin = null;
            long? observerState = null;
            DateTime? observersChangeStateOn = null;
            DateTime? observersChangeStateOff = null;
            DateTime? dtLastModificationFrom = null;
            DateTime? dtLastModificationTo = null;

            // Each key sets only its own variable, so the order of keys has no effect. A continue
            // after a null parse keeps the earlier default.
            foreach (string key in filter.Keys)
            {
                string value = filter[key];
                switch (key)
                {
                    case "txtSmartFilter":
                        searchText = value;
                        break;
                    case "ddlCheckedFilials":
                        filialCodes = DtoUtils.RestoreFilials(value, aviableUserFilials, currentUserFilial);
                        break;
                    case "ddlAutoState":
                        List<long> dropDownStates = DtoUtils.RestoreLongCollection(value);
                        if (dropDownStates == null) continue;
                        // State codes are cast to AutoStates and then to the nullable type, which
                        // matches what GetAutoFilter expects and lets Archive be added later.
                        states = dropDownStates.Select(x => (AutoStates)x).Cast<AutoStates?>().ToList();
                        break;
                    case "ddlPeriodCheck":
                        // A value of 1 selects only autos with AutoTOEvents and 0 only autos
                        // without them. Any other value, or no value, adds no filter.
                        long? long_showOnlyReservedTypes = DtoUtils.RestoreLongValue(value);
                        if (long_showOnlyReservedTypes == 1)
                        {
                            showOnlyReservedTypes = true;
                        }
                        else if (long_showOnlyReservedTypes == 0)
                        {
                            showOnlyReservedTypes = false;
                        }
                        else
                        {
                            showOnlyReservedTypes = null;
                        }
                        break;
                    case "ddlAutoClass":
                        autoClassCodes = DtoUtils.RestoreStringCollection(value);
                        break;
                    case "ddlFlags":
                        flags = DtoUtils.RestoreFlags(value);
                        break;
                    case "ctrlExcludedFlags":
                        excludedFlags = DtoUtils.RestoreFlags(value);
                        break;
                    case "ddlTasks":
                        tasks = DtoUtils.RestoreStringCollection(value);
                        break;
                    case "ddlCleanStatus":
                        long? cleanStatusLong = DtoUtils.RestoreLongValue(value);
                        if (!cleanStatusLong.HasValue) continue;
                        // Only Dirty later adds a condition; any other clean status is parsed but
                        // leaves the query unchanged.
                        cleanStatus = (AutoCleanStatus?)cleanStatusLong;
                        break;
                    case "ddlAutoPrepared":
                        autoIsPrepared = DtoUtils.RestoreBoolValue(value);
                        break;
                    case "ddlOutOfUsingTerritory":
                        var dropDownTerritories = DtoUtils.RestoreLongCollection(value);
                        if (dropDownTerritories == null) continue;
                        outofterritorytypes = dropDownTerritories.Select(x => (ObserverLocationUsingTerritory?)x).ToList();
                        break;
                    case "ctrlModel":
                        autoModelCode = DtoUtils.RestoreLongValue(value);
                        break;
                    case "chbNeedMove":
                        showMovedToOtherFilialAutos = DtoUtils.RestoreBoolValueWithDefault(value);
                        break;
                    case "chbArchiv":
                        showArchiveAutos = DtoUtils.RestoreBoolValueWithDefault(value);
                        break;
                    case "chbMileageGaps":
                        showWithMilleageGaps = DtoUtils.RestoreBoolValueWithDefault(value);
                        break;
                    case "chbPlannedRepair":
                        showWithPlannedRepair = DtoUtils.RestoreBoolValueWithDefault(value);
                        break;
                    case "chbAutoIsAlreadyDisabled":
                        showAutosWhoPrewiousStateIsRemoved = DtoUtils.RestoreBoolValueWithDefault(value);
                        break;
                    case "chbMilleageBeforeNextTO":
                        showMilleageBeforeNextTO = DtoUtils.RestoreBoolValueWithDefault(value);
                        break;
                    case "txtMilleageBeforeNextTO":
                        milleageBeforeNextTO = DtoUtils.RestoreLongValue(value);
                        break;
                    case "txtDaysToReserv":
                        daysToReserv = DtoUtils.RestoreLongValue(value);
                        break;
                    case "dateObjserversDateFrom":
                        observersDateBegin = DtoUtils.RestoreDate(value);
                        break;
                    case "ddlObserverState":
                        observerState = DtoUtils.RestoreLongValue(value);
                        break;
                    case "dateObserversChangeStateOn":
                        observersChangeStateOn = DtoUtils.RestoreDate(value);
                        break;
                    case "dateObserversChangeStateOff":
                        observersChangeStateOff = DtoUtils.RestoreDate(value);
                        break;
                    case "ddlAutoMethodOfUse":
                        autoMethodOfUse = DtoUtils.RestoreStringCollection(value);
                        break;
                    case "dtLastModificationFrom":
                        dtLastModificationFrom = DtoUtils.RestoreDate(value);
                        break;
                    case "dtLastModificationTo":
                        dtLastModificationTo = DtoUtils.RestoreDate(value);
                        break;
                }
            }
            // With no state selected, the default list covers the active states and leaves Archive
            // out.
            if (states == null)
            {
                states = new List<AutoStates?>
                {
                    AutoStates.Client,
                    AutoStates.Company,
                    AutoStates.Defective,
                    AutoStates.Moving,
                    AutoStates.Repairs,
                    AutoStates.City
                    // В список states немодет попасть блокированное - это для фильтра
                    // для получения доступных авто от нас методы не зовут
                };
            }

            // для исключения авто которые не имеют дня снятия см 5314, 8292
            if (showArchiveAutos)
                states.Add(AutoStates.Archive);

            // Archive is added even when the states came from the dropdown, so chbArchiv widens
            // any explicit choice. The partner code of the current ClientSession limits the query
            // to that partner when it is set.
            Query part = GetAutoFilter(ClientSession.Instance.PartnerCode, searchText, states, flags, excludedFlags, tasks, autoClassCodes, filialCodes, autoMethodOfUse: autoMethodOfUse);

            // AutoTOEvents counts as empty when it is an empty string or an empty JSON array. The
            // value true needs both inequalities to hold, while false adds an OR group that
            // accepts either empty form.
            if (showOnlyReservedTypes != null)
            {
                if (showOnlyReservedTypes.Value == true)
                {
                    part.Condition("AutoTOEvents", SearchSign.NotEqual, "");
                    part.Condition("AutoTOEvents", SearchSign.NotEqual, "[]");
                }
                else
                {
                    part.And(new VehicleItemsFactory().CreateNewEmptyFilter().Or().Condition("AutoTOEvents", SearchSign.Equal, "").Condition("AutoTOEvents", SearchSign.Equal, "[]"));
                }
            }
            // A model code from the filter adds an equality condition on ModelCode.
            if (autoModelCode != null)
            {
                part.Condition("ModelCode", autoModelCode);
            }
            if (showWithMilleageGaps)
            {
                part.Condition("MileageGaps", SearchSign.NotEqual, "");
            }
            // Any clean status other than Dirty adds no condition.
            if (cleanStatus != null)
            {
                if (cleanStatus == AutoCleanStatus.Dirty)
                    part.Condition("IsDirty", true);
            }
            if (autoIsPrepared != null)
            {
                part.Condition("IsPrepared", autoIsPrepared.Value);
            }
            if (showMovedToOtherFilialAutos)
            {
                part.Condition("IsNeedChangeFilial", SearchSign.Equal, true);
            }
            if (showWithPlannedRepair)
            {
                part.Condition("IsScheduledRepair", SearchSign.Equal, true);
            }
            // With no territory selection, five territory types are used by default. The
            // OutOfUsingTerritoryType IN condition is therefore added in every case, and null
            // entries are dropped first.
            if (outofterritorytypes == null)
            {
                outofterritorytypes =
                    new List<ObserverLocationUsingTerritory?>
                    {
                        ObserverLocationUsingTerritory.OutOfCurrentFilialTerritory,
                        ObserverLocationUsingTerritory.OutOfCurrentCompanyTerritory,
                        ObserverLocationUsingTerritory.OutOfCurrentPartnerTerritory,
                        ObserverLocationUsingTerritory.OutOfCountry,
                        ObserverLocationUsingTerritory.InCurrentFilial
                    };
            }
            var selectedValues =
                outofterritorytypes.Where(x => x.HasValue).Select(x => (long)x.Value);
            part.Condition("OutOfUsingTerritoryType", SearchSign.In, selectedValues);

            // Keeps autos whose nearest reservation start is set, meaning after the minimum date,
            // and falls within daysToReserv days from now. Example: 3 keeps autos with a
            // reservation starting at most three days from the current moment. Zero, negative or
            // missing values add nothing.
            if (daysToReserv > 0)
            {
                //Важно!!! При правке фильтрации необходимо проверить работу плед. сформированного TasksFilterFromUITasksBuilderFactorySpec#BuildFilter_ObservableAutosFilter
                part.Condition("MinReservedTimeFromSt", SearchSign.LowerOrEqual, DateTime.Now.AddDays((double)daysToReserv));
                part.Condition("MinReservedTimeFromSt", SearchSign.Greater, DateTime2.MinSystemDate);
            }
            // The mileage limit applies only when the checkbox is on and a number was entered.
            if (showMilleageBeforeNextTO && milleageBeforeNextTO.HasValue)
            {
                part.Condition("MilleageBeforeNextTO", SearchSign.LowerOrEqual, milleageBeforeNextTO);
            }
            // Observer state codes work as follows. Codes 1–4 select a total state. Codes 5 and 6
            // test whether an observer exists on state. Codes 7 and 8 select autos whose observer
            // went off more than 8 or 24 hours ago, measured in UTC. Unknown codes add nothing.
            ObserverTotalStates observerTotalState = ObserverTotalStates.Undefined;
            if (observerState.HasValue)
            {
                switch (observerState.Value)
                {
                    case 1:
                    {
                        observerTotalState = ObserverTotalStates.On;
                        break;
                    }
                    case 2:
                    {
                        observerTotalState = ObserverTotalStates.Off;
                        break;
                    }
                    case 3:
                    {
                        observerTotalState = ObserverTotalStates.Suspicious;
                        break;
                    }
                    case 4:
                    {
                        observerTotalState = ObserverTotalStates.NoData;
                        break;
                    }
                    case 5:
                    {
                        part.Condition("ObserverExistsOnState", false);
                        break;
                    }
                    case 6:
                    {
                        part.Condition("ObserverExistsOnState", true);
                        break;
                    }
                    case 7:
                    {
                        part.Condition("ObserverOffStateLastChangeTime", SearchSign.Greater, DateTime2.MinSystemDate);
                        part.Condition("ObserverOffStateLastChangeTime", SearchSign.Lower, DateTime.Now.ToUniversalTime().AddHours(-8));
                        break;
                    }
                    case 8:
                    {
                        part.Condition("ObserverOffStateLastChangeTime", SearchSign.Greater, DateTime2.MinSystemDate);
                        part.Condition("ObserverOffStateLastChangeTime", SearchSign.Lower, DateTime.Now.ToUniversalTime().AddHours(-24));
                        break;
                    }
                }
            }
            // The value stays Undefined unless code 1–4 was given, and then no total-state
            // condition is added.
            if (observerTotalState != ObserverTotalStates.Undefined)
            {
                part.Condition("ObserverTotalState", (long)observerTotalState);
            }
            if (observersDateBegin.HasValue)
            {
                part.Condition("ObserverStateLastChangeTime", SearchSign.GreaterOrEqual, observersDateBegin.Value.ToUniversalTime().Date); //время меняется только сервером
            }
            if (observersChangeStateOn.HasValue)
            {
                // Like the start date above, this date is converted to UTC and cut to the day, so
                // the filter begins at UTC midnight of that date.
                part.Condition("ObserverOnStateLastChangeTime", SearchSign.GreaterOrEqual, observersChangeStateOn.Value.ToUniversalTime().Date);
            }
            if (observersChangeStateOff.HasValue)
            {
                part.Condition("ObserverOffStateLastChangeTime", SearchSign.GreaterOrEqual, observersChangeStateOff.Value.ToUniversalTime().Date);
            }
            if (showAutosWhoPrewiousStateIsRemoved)
            {
                part.Condition("AutoIsAlreadyDisabled", SearchSign.Equal, true);
            }
            // The modification date range covers whole days, from the start of the first day up
            // to, but not including, midnight after the last day.
            if (dtLastModificationFrom != null)
            {
                part.Condition(DbItemField.ModificationDate, SearchSign.GreaterOrEqual, dtLastModificationFrom.Value.Date);
            }
            if (dtLastModificationTo != null)
            {
                part.Condition(DbItemField.ModificationDate, SearchSign.Lower, dtLastModificationTo.Value.Date.AddDays(1));
            }
            return part;
        }

        /// <summary>
        /// Builds the base vehicle Query shared by the list filters: text search, states, classes,
        /// filials, included and excluded flags, tasks, partner, an optional per-user column and
        /// method of use. Each non-empty argument adds one condition or nested group; null or empty
        /// arguments add nothing.
        /// </summary>
        public static Query GetAutoFilter(string partnerCode,
            string searchText, List<AutoStates?> states, List<string> flags = null,
            List<string> excludedFlags = null, List<string> tasks = null, List<string> autoClassCodes = null, List<Int64> filialCodes = null, Int64 userIdForFiltering = -1, string userFilterColumnName = "", List<string> autoMethodOfUse = null
            )
        {
            VehicleItemsFactory factory = new VehicleItemsFactory();

            Query result = factory.CreateNewFilter();

            if (!String.IsNullOrEmpty(searchText))
            {
                // The search terms go into one OR group that is joined with And. A match in any
                // field is enough, while the other filters still apply.
                Query searchQuery = factory.CreateNewEmptyFilter();
                searchQuery.Or();
                // A text that GetLong turns into a positive number also matches the record id
                // directly.
                long dbIdSearch = searchText.GetLong(-1);
                if (dbIdSearch > 0)
                {
                    searchQuery = searchQuery.Condition(DbItemField.DbId, dbIdSearch);
                }
                // Brand patterns from CarTypes add extra LIKE tests on the title, besides the raw
                // text.
                var mplist = CarTypes.GetMarkaPatterns(searchText);
                foreach (var s in mplist)
                {
                    searchQuery.Condition(DbItemField.Title_St, SearchSign.Like, "%" + s + "%");
                }

                searchQuery.Condition(DbItemField.Title_St, SearchSign.Like, "%" + searchText + "%");
                searchQuery.Condition("ClientFioSt", SearchSign.Like, "%" + searchText + "%");
                searchQuery.Condition("gosNumber", SearchSign.Like, "%" + searchText + "%");
                searchQuery.Condition("prevGosNumber", SearchSign.Like, "%" + searchText + "%");
                searchQuery.Condition("CustomCode1", SearchSign.Like, "%" + searchText + "%");
                searchQuery.Condition("CustomCode2", SearchSign.Like, "%" + searchText + "%");
                searchQuery.Condition("Annotation", SearchSign.Like, "%" + searchText + "%");
                searchQuery.Condition("pts", SearchSign.Like, "%" + searchText + "%");
                searchQuery.Condition("GPSObserversRawData", SearchSign.Like, "%" + searchText + "%");

                result.And(searchQuery);
            }

            if (states != null && states.Any())
            {
                // NotNull drops null entries before the cast to long, so the states list may
                // contain nulls.
                result.Condition("AutoState", SearchSign.In, states.NotNull().Select(s => (long)s.Value).ToList());
            }

            if (autoClassCodes != null && autoClassCodes.Any())
            {
                result.Condition("AutoClassCode", SearchSign.In, autoClassCodes);
            }

            if (filialCodes != null && filialCodes.Any())
            {
                result.Condition(10L, SearchSign.In, filialCodes);
            }

            if (flags != null && flags.Count > 0)
            {
                Query flagQuery = factory.CreateNewEmptyFilter();
                // A single empty flag means "no flags", so Flags must be an empty string or "[]".
                // Otherwise any one of the listed flags may match.
                if (flags.Count == 1 && string.IsNullOrEmpty(flags[0]))
                {
                    flagQuery.Or().Condition("Flags", SearchSign.Equal, "").Condition("Flags", SearchSign.Equal,
                        "[]");
                }
                else
                {
                    foreach (string flag in flags)
                    {
                        // The pattern includes the comma that follows the value in the JSON, so
                        // flag 1 matches TemplateId":1, but not TemplateId":12,.
                        flagQuery.Or().Condition("Flags", SearchSign.Like, "%TemplateId\":" + flag + ",%");
                    }
                }

                result.And(flagQuery);
            }
            if (excludedFlags != null && excludedFlags.Count > 0)
            {
                // Each excluded flag is added with AndNot. The And() call afterwards puts the
                // builder back into AND mode for the conditions that follow.
                foreach (string flag in excludedFlags)
                {
                    result.AndNot().Condition("Flags", SearchSign.Like, "%TemplateId\":" + flag + ",%");
                }
                result.And();
            }

            if (tasks != null && tasks.Count > 0)
            {
                Query taskQuery = factory.CreateNewEmptyFilter();
                // Tasks work like flags: a single empty entry selects autos with no tasks, and
                // otherwise any listed task code may match.
                if (tasks.Count == 1 && string.IsNullOrEmpty(tasks[0]))
                {
                    taskQuery.Or().Condition("BusinessTasksInfo", SearchSign.Equal, "")
                        .Condition("BusinessTasksInfo", SearchSign.Equal, "[]");
                }
                else
                {
                    foreach (string task in tasks)
                    {
                        // The code is matched together with its closing quote, so task AB does not
                        // match ABC.
                        taskQuery.Or().Condition("BusinessTasksInfo", SearchSign.Like,
                            "%TaskItemCode\":\"" + task + "\"%");
                    }
                }
                result.And(taskQuery);
            }

            if (!String.IsNullOrEmpty(partnerCode))
            {
                result.Condition("PartnerCode", partnerCode);
            }

            //Фильтрация по условиям отображения системной фирмы-подрядчика
            if (userIdForFiltering > 0 && !String.IsNullOrEmpty(userFilterColumnName))
            {
                string columnName = "";
                Int64 propId = -1;
                DbItemField fieldType;
                // ParseField splits the configured column name into either a property id or a
                // plain column name. A positive property id takes precedence; if neither resolves,
                // no user condition is added.
                CoreValues.ParseField(userFilterColumnName, out propId, out fieldType, out columnName);
                if (propId > 0)
                {
                    result = result.Condition(propId, userIdForFiltering);
                }
                else if (!string.IsNullOrEmpty(columnName))
                {
                    result = result.Condition(columnName, userIdForFiltering);
                }
            }
            if (autoMethodOfUse != null && autoMethodOfUse.Any())
            {
                // The method-of-use filter is added only for a non-empty list, and the auto's
                // AutoMethodOfUse must be one of its values.
                result.Condition("AutoMethodOfUse", SearchSign.In, autoMethodOfUse);
            }
            return result;
        }
    }
}
