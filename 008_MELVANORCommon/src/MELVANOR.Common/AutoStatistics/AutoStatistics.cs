/*
 * Persists and queries per-day usage and money statistics for vehicles. AutoStatistics is one
 * stored row per vehicle and date, mapping its properties to columns through the name constants.
 * AutoStatisticsFactory rebuilds such rows for a date range: it pulls per-day workload intervals
 * and per-day income and outcome, compares them with the stored rows, and then adds, modifies or
 * deletes rows as needed. The same factory reads the table back either as rows through its filter
 * helpers or as aggregated SQL. That SQL is grouped by a column expression from
 * AutoStatisticExtentions and yields AutoStatisticsResult items with hour shares as percentages
 * and money totals with per-vehicle averages.
 */
using A2.Libs;
using A2.Libs.Services.Tasks;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using XL.Base;
using XL.Base.Auto;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.OldTasks;
using XL.Base.Common.Transactions;
using XL.Base.Money;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Repair;

namespace MELVANOR.Common.AutoStatistics {
    /// <summary>
    /// Название класса.
    /// Информация о статистике использования авто
    /// </summary>
    public class AutoStatistics : SmartTask {
        #region constants

        /// <summary>
        /// Название таблицы, в которой хранит в БД
        /// </summary>
        public const String TableName = "AutoStatistics";

        /// <summary>
        /// Дата учета
        /// </summary>
        public const String DateFieldName = "Date";

        /// <summary>
        /// ID авто
        /// </summary>
        public const String AutoIdFieldName = "AutoId";

        /// <summary>
        /// Отображаемое наименование авто
        /// </summary>
        public const String AutoTitleFieldName = "AutoTitle";

        /// <summary>
        /// Марка авто
        /// </summary>
        public const String AutoBrandFieldName = "AutoBrand";

        /// <summary>
        /// Отрезок интервалов времени, в которые автомобиль находился в работе.
        /// </summary>
        public const String WorkloadHoursFieldName = "WorkloadHours";

        /// <summary>
        /// Отрезок интервалов времени, в которые автомобиль выполняет ремонт.
        /// </summary>
        public const String RepairHoursFieldName = "RepairHours";

        /// <summary>
        /// Отрезок интервалов времени, в которые автомобиль выполняет доставку.
        /// </summary>
        public const String DeliveryHoursFieldName = "DeliveryHours";

        /// <summary>
        /// Отрезок интервалов времени, в которые автомобиль выполняет переезды.
        /// </summary>
        public const String MovementHoursFieldName = "MovementHours";

        /// <summary>
        /// Отрезок интервалов времени, в которые автомобиль не используется.
        /// </summary>
        public const String DownTimeHoursFieldName = "DownTimeHours";

        /// <summary>
        /// Класс авто.
        /// </summary>
        public const String AutoClassCodeFieldName = "AutoClassCode";

        /// <summary>
        /// Код модели
        /// </summary>
        public const String AutoModelCodeFieldName = "AutoModelCode";

        /// <summary>
        /// Поступления
        /// </summary>
        public const String InComeFieldName = "InCome";

        /// <summary>
        /// Расходы
        /// </summary>
        public const String OutComeFieldName = "OutCome";

        /// <summary>
        /// Баланс
        /// </summary>
        public const String BalanceFieldName = "Balance";

        #endregion constants

        /// <summary>
        /// Дата учета статистики
        /// </summary>
        public DateTime Date { get; set; } = DateTime2.MinSystemDate;

        /// <summary>
        /// Отображаемое наименование авто
        /// </summary>
        public String AutoTitle { get; set; } = "";

        /// <summary>
        /// Марка авто
        /// </summary>
        public String AutoBrand { get; set; } = "";

        /// <summary>
        /// Класс авто.
        /// </summary>
        public String AutoClassCode { get; set; } = "";

        #region methods

        /// <summary>
        /// Each of the four constructors forwards to the SmartTask constructor of matching shape;
        /// the parameterless one is what the factory uses to build a new day row before Add.
        /// </summary>
        public AutoStatistics() { } // AutoStatistics

        public AutoStatistics(long id) : base(id) { } // AutoStatistics

        public AutoStatistics(long id, IDbTransaction transaction) : base(id, transaction) { } // AutoStatistics

        public AutoStatistics(Task task) : base(task) { } // AutoStatistics

        /// <summary>
        /// Both this method and the factory's base constructor use AutoStatistics.TableName, so
        /// entity saves and factory reads address the same table.
        /// </summary>
        protected override string GetTableName() {
            return TableName;
        } // GetTableName

        #endregion methods

        #region fields

        /// <summary>
        /// Связь с таблицей Vehicles
        /// </summary>
        public Int64 AutoId { get; set; }

        /// <summary>
        /// Отрезок интервалов времени, в которые автомобиль находился в работе.
        /// </summary>
        public Double WorkloadHours { get; set; }

        /// <summary>
        /// Отрезок интервалов времени, в которые автомобиль выполняет ремонт.
        /// </summary>
        public Double RepairHours { get; set; }

        /// <summary>
        /// Отрезок интервалов времени, в которые автомобиль выполняет доставку.
        /// </summary>
        public Double DeliveryHours { get; set; }

        /// <summary>
        /// Отрезок интервалов времени, в которые автомобиль выполняет переезды.
        /// </summary>
        public Double MovementHours { get; set; }

        /// <summary>
        /// Отрезок интервалов времени, в которые автомобиль не используется.
        /// </summary>
        public Double DownTimeHours { get; set; }

        /// <summary>
        /// Код модели
        /// </summary>
        public Int64 AutoModelId { get; set; }

        /// <summary>
        /// Поступления
        /// </summary>
        public Decimal InCome { get; set; }

        /// <summary>
        /// Расходы
        /// </summary>
        public Decimal OutCome { get; set; }

        /// <summary>
        /// Баланс
        /// </summary>
        public Decimal Balance { get; set; }

        /// <summary>
        /// Copies one stored row into the properties after the base fields are read. The
        /// AutoModelCode column feeds the AutoModelId property. String columns go through ToString,
        /// so a database NULL ends up as an empty string rather than null.
        /// </summary>
        protected override void LoadAdditionalFields(SqlDataReader reader) {
            base.LoadAdditionalFields(reader);

            Date = Convert.ToDateTime(reader[DateFieldName]);
            AutoId = Convert.ToInt64(reader[AutoIdFieldName]);
            AutoTitle = reader[AutoTitleFieldName].ToString() ?? "";
            AutoBrand = reader[AutoBrandFieldName].ToString() ?? "";
            AutoClassCode = reader[AutoClassCodeFieldName].ToString() ?? "";
            AutoModelId = Convert.ToInt64(reader[AutoModelCodeFieldName]);
            WorkloadHours = Convert.ToDouble(reader[WorkloadHoursFieldName]);
            RepairHours = Convert.ToDouble(reader[RepairHoursFieldName]);
            DeliveryHours = Convert.ToDouble(reader[DeliveryHoursFieldName]);
            MovementHours = Convert.ToDouble(reader[MovementHoursFieldName]);
            DownTimeHours = Convert.ToDouble(reader[DownTimeHoursFieldName]);
            InCome = Convert.ToDecimal(reader[InComeFieldName]);
            OutCome = Convert.ToDecimal(reader[OutComeFieldName]);
            Balance = Convert.ToDecimal(reader[BalanceFieldName]);
        }

        protected override void AddAdditionalFields(SqlCommand cmd) {
            base.AddAdditionalFields(cmd);

            cmd.Parameters.AddWithValue("@Date", Date);
            cmd.Parameters.AddWithValue("@AutoId", AutoId);
            cmd.Parameters.AddWithValue("@AutoTitle", AutoTitle);
            cmd.Parameters.AddWithValue("@AutoBrand", AutoBrand);
            cmd.Parameters.AddWithValue("@AutoClassCode", AutoClassCode ?? "");
            cmd.Parameters.AddWithValue("@AutoModelCode", AutoModelId);
            cmd.Parameters.AddWithValue("@WorkloadHours", WorkloadHours);
            cmd.Parameters.AddWithValue("@RepairHours", RepairHours);
            cmd.Parameters.AddWithValue("@DeliveryHours", DeliveryHours);
            cmd.Parameters.AddWithValue("@MovementHours", MovementHours);
            cmd.Parameters.AddWithValue("@DownTimeHours", DownTimeHours);
            cmd.Parameters.AddWithValue("@InCome", InCome);
            cmd.Parameters.AddWithValue("@OutCome", OutCome);
            cmd.Parameters.AddWithValue("@Balance", Balance);
        }

        /// <summary>
        /// Binds the same fourteen parameters as the insert path. The two lists must stay in step
        /// with each other and with the column constants; a field added to only one of them would
        /// be stored on insert but not on update, or the other way round.
        /// </summary>
        protected override void UpdateAdditionalFields(SqlCommand cmd) {
            base.UpdateAdditionalFields(cmd);

            cmd.Parameters.AddWithValue("@Date", Date);
            cmd.Parameters.AddWithValue("@AutoId", AutoId);
            cmd.Parameters.AddWithValue("@AutoTitle", AutoTitle);
            cmd.Parameters.AddWithValue("@AutoBrand", AutoBrand);
            cmd.Parameters.AddWithValue("@AutoClassCode", AutoClassCode ?? "");
            cmd.Parameters.AddWithValue("@AutoModelCode", AutoModelId);
            cmd.Parameters.AddWithValue("@WorkloadHours", WorkloadHours);
            cmd.Parameters.AddWithValue("@RepairHours", RepairHours);
            cmd.Parameters.AddWithValue("@DeliveryHours", DeliveryHours);
            cmd.Parameters.AddWithValue("@MovementHours", MovementHours);
            cmd.Parameters.AddWithValue("@DownTimeHours", DownTimeHours);
            cmd.Parameters.AddWithValue("@InCome", InCome);
            cmd.Parameters.AddWithValue("@OutCome", OutCome);
            cmd.Parameters.AddWithValue("@Balance", Balance);
        }

        #endregion fields
    }

    /// <summary>
    /// Фабрика для объектов статистики использования авто
    /// </summary>
    public class AutoStatisticsFactory : DefaultTaskItemsFactory<AutoStatistics> {
        /// <summary>
        /// Hands the shared table name to DefaultTaskItemsFactory, whose helpers CreateFilter,
        /// AppendFilter, GetByFilter and ModifyOrAdd are used below.
        /// </summary>
        public AutoStatisticsFactory() : base(AutoStatistics.TableName) { } // AutoStatisticsFactory

        public void AddOrUpdateStatistic(long autoId, DateTime startDate, DateTime finishDate,
                                         bool updateWorkload, bool updateBalance, bool updateAutoInfo,
                                         IDbTransaction transaction, StringBuilder operationLog = null) {
            // Overload taking only an id: it loads the vehicle through VehicleItemsFactory using
            // the same transaction and casts it to XPAuto. A vehicle object of another type throws
            // InvalidCastException before any statistics are touched.
            TransactionHelper.InTransaction(t => {
                                                var auto = new VehicleItemsFactory().GetById(autoId, t);
                                                AddOrUpdateStatistic((XPAuto) auto, startDate, finishDate,
                                                                     updateWorkload, updateBalance, updateAutoInfo, t, operationLog);
                                            }, transaction);
        } // AddOrUpdateStatistic

        /// <summary>
        /// Добавление или обновление записи о статистике авто
        /// Выполняется в транзакции для обеспечения атомарности.
        /// </summary>
        /// <param name="auto">Авто</param>
        /// <param name="startDate">Начало интервала</param>
        /// <param name="finishDate">Окончание интервала</param>
        /// <param name="updateWorkload">Флаг обновления информации об использовании авто за интервал</param>
        /// <param name="updateBalance">Флаг обновления подитогов по балансу за интервал</param>
        /// <param name="transaction">Внешняя транзакция</param>
        public void AddOrUpdateStatistic(XPAuto auto, DateTime startDate, DateTime finishDate,
                                         bool updateWorkload, bool updateBalance, bool updateAutoInfo,
                                         IDbTransaction transaction, StringBuilder operationLog = null) {
            // The whole range is processed inside one InTransaction call with the caller's
            // transaction. Every nested read, add, modify and delete gets the lambda's t.
            TransactionHelper.InTransaction(t => {
                                                // startTime is reused for each timed step; the
                                                // operationLog lines record elapsed seconds per step
                                                // and are skipped when no log is passed.
                                                var startTime = DateTime.Now;
                                                //Получим данные из БД с нашими объектами
                                                var existStatistic = GetAutoStatictics(new List<long> { auto.ItemID }, startDate, finishDate, t)?.ToList();
                                                // Existing rows for the whole range are read once,
                                                // before the loop, and each day then looks up its
                                                // row in this list.
                                                operationLog?.AppendLine("GetAutoStatictics: " + (DateTime.Now - startTime).TotalSeconds);

                                                //Посчитаем суммы загрузки и подключения по дням
                                                var date = startDate;

                                                #region Update Workload if enabled

                                                // Left empty when updateWorkload is false; the loop
                                                // indexes it only under the same flag, so the empty
                                                // dictionary is never read.
                                                var workloadData = new Dictionary<DateTime, Tuple<Double, Double, Double, Double, double>>();
                                                if (updateWorkload) {
                                                    startTime = DateTime.Now;
                                                    // The keys must cover every day the loop visits,
                                                    // since workloadData[date] below uses the dictionary
                                                    // indexer, which throws KeyNotFoundException for a
                                                    // missing date. Items 1 to 5 are read as workload,
                                                    // repair, delivery, movement and down-time hours, in
                                                    // that order.
                                                    workloadData = WorkLoadCalculator.CalculateDailyIntervals(auto.ItemID, startDate, finishDate, t);
                                                    operationLog?.AppendLine("CalculateDailyIntervals: " + (DateTime.Now - startTime).TotalSeconds);
                                                }

                                                #endregion Update Workload if enabled

                                                #region Update Balance if enabled

                                                // Same contract as the workload data: one entry per
                                                // visited day, with Item1 read as income and Item2
                                                // as outcome. Left empty when updateBalance is
                                                // false.
                                                var balanceData = new Dictionary<DateTime, Tuple<decimal, decimal>>();
                                                if (updateBalance) {
                                                    startTime = DateTime.Now;
                                                    // The vehicle is passed as an object of type
                                                    // ObjAuto, with null for the third argument and the
                                                    // same date range.
                                                    balanceData = new BaseObjectProfitBalance(auto.ItemID, BaseObjectTypes.ObjAuto,
                                                                                              null, startDate, finishDate).CalculateByDays(t);
                                                    operationLog?.AppendLine("updateBalance CalculateByDays: " + (DateTime.Now - startTime).TotalSeconds);
                                                }

                                                #endregion Update Balance if enabled

                                                // Walks day by day from startDate up to but not
                                                // including finishDate. For example, start 1 March
                                                // 00:00 and finish 4 March 00:00 process the 1st,
                                                // 2nd and 3rd. If startDate carries a time of day,
                                                // every visited date carries it too, and the exact
                                                // equality in the lookup below only matches stored
                                                // rows with that same time.
                                                while (date < finishDate) {
                                                    var timeBeginOperation = DateTime.Now;

                                                    operationLog?.AppendLine("Begin update for date " + date.ToString(Config.DefaultDateFormat) + ": " + timeBeginOperation);
                                                    // The lookup is a linear FirstOrDefault over the
                                                    // preloaded list. When the earlier read returned
                                                    // null, every day is treated as new.
                                                    AutoStatistics currentStatistics =
                                                        existStatistic != null ?
                                                        existStatistic.FirstOrDefault(s => s.Date == date) : null;

                                                    var isNew = currentStatistics == null;

                                                    // A missing row is built fresh and filled from the
                                                    // vehicle but not saved yet; the non-zero test
                                                    // further down decides whether it is added.
                                                    if (isNew) {
                                                        currentStatistics = new AutoStatistics();
                                                        currentStatistics.Date = date;
                                                        currentStatistics.AutoId = auto.ItemID;
                                                        // A missing brand becomes an empty string, matching
                                                        // the same fallback used in the refresh comparison
                                                        // below.
                                                        currentStatistics.AutoBrand = auto.ModInfo.Marka?.title ?? "";
                                                        currentStatistics.AutoTitle = auto.TitleSt;
                                                        currentStatistics.AutoClassCode = auto.AutoClassCode;
                                                        currentStatistics.AutoModelId = auto.ModelCode;
                                                    }

                                                    // Set by any field that actually differs. It only
                                                    // decides whether an existing row is written; new
                                                    // rows are added regardless of it.
                                                    var hasChanges = false;

                                                    #region updateAutoInfo

                                                    // Descriptive vehicle fields are refreshed only on
                                                    // existing rows, because new rows already got them
                                                    // above. Each field is compared first, so unchanged
                                                    // data leaves hasChanges false.
                                                    if (!isNew && updateAutoInfo) {
                                                        if (currentStatistics.AutoId != auto.ItemID) {
                                                            currentStatistics.AutoId = auto.ItemID;
                                                            hasChanges = true;
                                                        }

                                                        if (currentStatistics.AutoBrand != (auto.ModInfo.Marka?.title ?? "")) {
                                                            currentStatistics.AutoBrand = auto.ModInfo.Marka?.title ?? "";
                                                            hasChanges = true;
                                                        }

                                                        if (currentStatistics.AutoTitle != auto.TitleSt) {
                                                            currentStatistics.AutoTitle = auto.TitleSt;
                                                            hasChanges = true;
                                                        }

                                                        if (currentStatistics.AutoClassCode != auto.AutoClassCode) {
                                                            currentStatistics.AutoClassCode = auto.AutoClassCode;
                                                            hasChanges = true;
                                                        }

                                                        if (currentStatistics.AutoModelId != auto.ModelCode) {
                                                            currentStatistics.AutoModelId = auto.ModelCode;
                                                            hasChanges = true;
                                                        }
                                                    }

                                                    #endregion часть обновления: была ли обновлена глобальная информация по авто

                                                    if (updateBalance) {
                                                        // The indexer throws KeyNotFoundException if the
                                                        // balance calculation returned no entry for this
                                                        // day.
                                                        var balance = balanceData[date];

                                                        if (currentStatistics.InCome != balance.Item1) {
                                                            currentStatistics.InCome = balance.Item1;
                                                            hasChanges = true;
                                                        }

                                                        if (currentStatistics.OutCome != balance.Item2) {
                                                            currentStatistics.OutCome = balance.Item2;
                                                            hasChanges = true;
                                                        }

                                                        // Balance is recomputed as InCome plus OutCome
                                                        // whenever balance data is applied. hasChanges
                                                        // follows only the income and outcome comparisons,
                                                        // not this assignment.
                                                        currentStatistics.Balance = currentStatistics.InCome + currentStatistics.OutCome;
                                                    }

                                                    #region Обновим информацию по авто

                                                    // The five hour values are copied one to one from
                                                    // the tuple. Each is compared first, so equal values
                                                    // do not mark the row as changed.
                                                    if (updateWorkload) {
                                                        var workloadInfo = workloadData[date];

                                                        if (currentStatistics.WorkloadHours != workloadInfo.Item1) {
                                                            currentStatistics.WorkloadHours = workloadInfo.Item1;
                                                            hasChanges = true;
                                                        }

                                                        if (currentStatistics.RepairHours != workloadInfo.Item2) {
                                                            currentStatistics.RepairHours = workloadInfo.Item2;
                                                            hasChanges = true;
                                                        }

                                                        if (currentStatistics.DeliveryHours != workloadInfo.Item3) {
                                                            currentStatistics.DeliveryHours = workloadInfo.Item3;
                                                            hasChanges = true;
                                                        }

                                                        if (currentStatistics.MovementHours != workloadInfo.Item4) {
                                                            currentStatistics.MovementHours = workloadInfo.Item4;
                                                            hasChanges = true;
                                                        }

                                                        if (currentStatistics.DownTimeHours != workloadInfo.Item5) {
                                                            currentStatistics.DownTimeHours = workloadInfo.Item5;
                                                            hasChanges = true;
                                                        }
                                                    }

                                                    #endregion часть обновления: обновим информацию по авто

                                                    // Only Balance, DownTimeHours and WorkloadHours
                                                    // decide whether the day is stored; repair, delivery
                                                    // or movement hours alone do not. For example, a new
                                                    // day with income 50 and outcome -50 has Balance 0,
                                                    // and with zero down-time and workload hours it is
                                                    // not added. With updateWorkload off, a new row's
                                                    // hours stay 0, so only a non-zero Balance can get
                                                    // it added.
                                                    if (currentStatistics.Balance != 0 || currentStatistics.DownTimeHours != 0 || currentStatistics.WorkloadHours != 0) {
                                                        //обновить любые данные удобнее всего через .Update
                                                        if (isNew) {
                                                            startTime = DateTime.Now;
                                                            // If Add returns false, the time is logged and an
                                                            // exception is thrown, so later days in the range
                                                            // are not processed.
                                                            if (!currentStatistics.Add(t)) {
                                                                operationLog?.AppendLine("ERROR currentStatistics.Add: " + (DateTime.Now - startTime).TotalSeconds);
                                                                throw new Exception("Ошибка добавления статистики по авто");
                                                            }
                                                            operationLog?.AppendLine("currentStatistics.Add: " + (DateTime.Now - startTime).TotalSeconds);
                                                        }
                                                        else {
                                                            if (hasChanges) {
                                                                startTime = DateTime.Now;
                                                                // Existing rows are written through the factory's
                                                                // ModifyOrAdd, and only when some compared field
                                                                // differed.
                                                                ModifyOrAdd(currentStatistics, t);
                                                                operationLog?.AppendLine("ModifyOrAdd: " + (DateTime.Now - startTime).TotalSeconds);
                                                            }
                                                        }
                                                    }

                                                    //Удалим нулевые записи статистики
                                                    if (!isNew &&
                                                        currentStatistics.Balance == 0 &&
                                                        currentStatistics.DownTimeHours == 0 &&
                                                        currentStatistics.WorkloadHours == 0) {
                                                        // An existing row whose three deciding values are
                                                        // all zero now is deleted rather than kept. This
                                                        // branch and the save branch above exclude each
                                                        // other, since saving needs at least one of the
                                                        // three to be non-zero. The cast requires t to be a
                                                        // SqlTransaction.
                                                        currentStatistics.DeleteTask((SqlTransaction) t);
                                                    }

                                                    // Logs the day's total elapsed seconds under the
                                                    // same "Begin update" label as the opening line for
                                                    // that date.
                                                    operationLog?.AppendLine("Begin update for date " + date.ToString(Config.DefaultDateFormat) + ": " + (DateTime.Now - timeBeginOperation).TotalSeconds);
                                                    //итерация
                                                    date = date.AddDays(1);
                                                }
                                            }, transaction);
        } // AddOrUpdateStatistic

        /// <summary>
        /// Вернет последний день на котором есть статистика для авто. Или NULL если не было статистики.
        /// </summary>
        public DateTime? GetLastStatDate(long autoId, IDbTransaction tran) {
            // Loads every stored row for the vehicle with both date bounds passed as null, sorts
            // by Date descending and takes the first. The null-conditional chain yields null when
            // there are no rows or the query returns null.
            return GetAutoStatictics(new List<long> { autoId }, null, null, tran)
                ?.OrderByDescending(s => s.Date)
                ?.FirstOrDefault()?.Date;
        } // GetLastStatDate

        /// <summary>
        /// Получение статистики в интервале для авто
        /// </summary>
        public IEnumerable<AutoStatistics> GetAutoStatictics(IEnumerable<long> autoIds, DateTime? startDate, DateTime? finishDate, IDbTransaction transaction) {
            // Starts from the factory's default filter, then appends SQL conditions for the id
            // list and both date bounds. autoIds is enumerated with ToList, so a null sequence
            // throws ArgumentNullException.
            TaskFilter filter = CreateFilter();

            StringBuilder sqlExpression = new StringBuilder();

            //В интервале
            AppendFilter(filter, sqlExpression, autoIds.ToList(), Conditions.INTERVAL, AutoStatistics.AutoIdFieldName, AutoStatistics.AutoIdFieldName);
            // The start and finish bounds are bound under the names Datestart and Datefinish, and
            // both target the Date column.
            AppendFilter(filter, sqlExpression, startDate, null, Conditions.START, "Datestart", AutoStatistics.DateFieldName);
            AppendFilter(filter, sqlExpression, finishDate, null, Conditions.FINISH, "Datefinish", AutoStatistics.DateFieldName);

            // Appended to, not replacing, whatever AdditionalFilter text the filter already holds.
            filter.AdditionalFilter += sqlExpression.ToString();

            return GetByFilter(filter, transaction);
        } // GetAutoStatictics

        /// <summary>
        /// Aggregates stored rows into report lines with one hand-built SQL query. Result columns
        /// are, in order: row count, group key, the five hour sums, the income, outcome and balance
        /// sums, and the number of distinct vehicles. The reader below reads them by these
        /// positions.
        /// </summary>
        public IEnumerable<AutoStatisticsResult> GetStatisticsResults(
            List<long> autoIds,
            DateTime startDate,
            DateTime finishDate,
            AutoStatisticGroupingType groupType,
            string autoBrand,
            string autoClassCode,
            long? autoModelCode,
            XL.Base.Metrics.Periods.TimeSpanPeriodType? periodType,
            IDbTransaction transaction) {
            return TransactionHelper.InTransaction(t => {
                                                       // The expression from ToColumnName appears in SELECT
                                                       // and, when grouping, again in GROUP BY and ORDER
                                                       // BY; all three must be the same text for SQL Server
                                                       // to accept the selected expression. The date range
                                                       // is half-open, so a row dated exactly finishDate is
                                                       // excluded.
                                                       var query = "SELECT Count(*), " + groupType.ToColumnName(periodType) +
                                                                   ", SUM(WorkloadHours), SUM(RepairHours), SUM(DeliveryHours), SUM(MovementHours), SUM(DownTimeHours), SUM(InCome), SUM(OutCome), SUM(Balance), COUNT(DISTINCT AutoId)" +
                                                                   "FROM AutoStatistics WHERE Date >= @Datestart AND Date < @Datefinish ";
                                                       // Vehicle ids and the model code are written into
                                                       // the SQL as number literals, while brand and class
                                                       // code are bound as parameters. Each optional
                                                       // condition is added only when its argument is set,
                                                       // and the bindings below use the same tests so
                                                       // placeholders and parameters match.
                                                       if (autoIds != null && autoIds.Any())
                                                           query += " AND AutoId IN (" + string.Join(",", autoIds.Select(id => id.ToString())) + ") ";
                                                       if (!string.IsNullOrEmpty(autoBrand))
                                                           query += " AND AutoBrand = @AutoBrand ";
                                                       if (!string.IsNullOrEmpty(autoClassCode))
                                                           query += " AND AutoClassCode = @AutoClassCode ";
                                                       if (autoModelCode != null)
                                                           query +=
                                                               $" AND {AutoStatistics.AutoModelCodeFieldName} = {autoModelCode} ";

                                                       //GroupBy
                                                       if (groupType != AutoStatisticGroupingType.None) {
                                                           // With None there is no GROUP BY, so the aggregates
                                                           // collapse into a single row whose key column is the
                                                           // literal total label.
                                                           query += " GROUP BY " + groupType.ToColumnName(periodType);

                                                           //Сортировка
                                                           query += " ORDER BY " + groupType.ToColumnName(periodType);
                                                       }

                                                       List<AutoStatisticsResult> results;
                                                       // The command runs on the connection and transaction
                                                       // taken from t, both converted with as, so t is
                                                       // expected to be a SqlTransaction.
                                                       using (SqlCommand cmd = new SqlCommand(query, t.Connection as SqlConnection, t as SqlTransaction)) {
                                                           cmd.Parameters.AddWithValue("@Datestart", startDate);
                                                           cmd.Parameters.AddWithValue("@Datefinish", finishDate);
                                                           if (!string.IsNullOrEmpty(autoBrand))
                                                               cmd.Parameters.AddWithValue("@AutoBrand", autoBrand);
                                                           if (!string.IsNullOrEmpty(autoClassCode))
                                                               cmd.Parameters.AddWithValue("@AutoClassCode", autoClassCode);

                                                           using (SqlDataReader reader = cmd.ExecuteReader()) {
                                                               results = new List<AutoStatisticsResult>();
                                                               // An empty result leaves results as the empty list
                                                               // created just above.
                                                               if (reader.HasRows) {
                                                                   while (reader.Read()) {
                                                                       //Базовые данные для усреднения по постоянным
                                                                       var values = new AutoStatistics();
                                                                       // rowCount is zero only on the single ungrouped row
                                                                       // when nothing matched. In that case the SQL sums
                                                                       // are NULL and are not read, and every value stays
                                                                       // zero.
                                                                       var rowCount = reader.GetInt32(0);
                                                                       if (rowCount > 0) {
                                                                           // Hour sums become an average daily share in
                                                                           // percent: the sum divided by the number of stored
                                                                           // days, then by 24, times 100. For example, 36
                                                                           // workload hours over 3 rows give 12 hours a day,
                                                                           // and 12 / 24 * 100 = 50.
                                                                           values.WorkloadHours = reader.GetDouble(2) / rowCount / 24 * 100;
                                                                           values.RepairHours = reader.GetDouble(3) / rowCount / 24 * 100;
                                                                           values.DeliveryHours = reader.GetDouble(4) / rowCount / 24 * 100;
                                                                           values.MovementHours = reader.GetDouble(5) / rowCount / 24 * 100;
                                                                           values.DownTimeHours = reader.GetDouble(6) / rowCount / 24 * 100;
                                                                           // Money is not averaged per row. InCome, OutCome and
                                                                           // Balance keep the group totals, read as double and
                                                                           // converted to decimal.
                                                                           values.InCome = Convert.ToDecimal(reader.GetDouble(7));
                                                                           values.OutCome = Convert.ToDecimal(reader.GetDouble(8));
                                                                           values.Balance = Convert.ToDecimal(reader.GetDouble(9));
                                                                       }
                                                                       else {
                                                                           values.WorkloadHours = 0;
                                                                           values.RepairHours = 0;
                                                                           values.DeliveryHours = 0;
                                                                           values.MovementHours = 0;
                                                                           values.DownTimeHours = 0;
                                                                           values.InCome = 0;
                                                                           values.OutCome = 0;
                                                                           values.Balance = 0;
                                                                       }

                                                                       // The per-vehicle averages divide the money totals
                                                                       // by the distinct vehicle count, guarded against
                                                                       // zero. For example, a Balance total of 900 across 3
                                                                       // vehicles gives AVGProfit 300.
                                                                       var avgCount = reader.GetInt32(10);
                                                                       results.Add(new AutoStatisticsResult {
                                                                                                                Title = reader[1].ToString(),
                                                                                                                Values = values,
                                                                                                                AVGProfit = avgCount > 0 ? values.Balance / avgCount : 0,
                                                                                                                AVGInCome = avgCount > 0 ? values.InCome / avgCount : 0,
                                                                                                                AVGOutCome = avgCount > 0 ? values.OutCome / avgCount : 0
                                                                                                            });
                                                                   }
                                                               }
                                                           }
                                                       }
                                                       // An empty list is returned when the query yields no
                                                       // rows.
                                                       return results;
                                                   }, transaction);
        } // GetStatisticsResults

        /// <summary>
        /// Lists each distinct brand string in the table in ascending order, with no date or
        /// vehicle filter. An empty table gives an empty list, and a NULL brand would appear as an
        /// empty string through ToString.
        /// </summary>
        public List<string> GetAllAutoBrands(IDbTransaction transaction) {
            return TransactionHelper.InTransaction(t => {
                                                       var query = "SELECT DISTINCT(AutoBrand) FROM AutoStatistics order by AutoBrand";

                                                       var brands = new List<string>();
                                                       using (SqlCommand cmd = new SqlCommand(query, t.Connection as SqlConnection, t as SqlTransaction)) {
                                                           using (SqlDataReader reader = cmd.ExecuteReader()) {
                                                               if (reader.HasRows) {
                                                                   while (reader.Read()) {
                                                                       brands.Add(reader[0].ToString());
                                                                   }
                                                               }
                                                           }
                                                       }

                                                       return brands;
                                                   }, transaction);
        } // GetAllAutoBrands
    } // AutoStatisticsFactory

    /// <summary>
    /// One report line. Title is the group key as text, and Values reuses AutoStatistics to carry
    /// hour percentages and money totals. The three AVG fields hold those totals divided by the
    /// distinct vehicle count.
    /// </summary>
    public class AutoStatisticsResult {
        public string Title { get; set; }

        public AutoStatistics Values { get; set; }

        public decimal AVGProfit { get; set; }

        public decimal AVGInCome { get; set; }

        public decimal AVGOutCome { get; set; }
    } // AutoStatisticsResult
} // namespace MELVANOR.Common.AutoStatistics
