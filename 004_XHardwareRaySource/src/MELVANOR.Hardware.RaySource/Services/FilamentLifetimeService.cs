/*
 * Tracks how long one X-ray source filament has been on, keeping a per-session usage log and a
 * running total in two database tables keyed by the configured SourceType and SerialNumber.
 * Initialize must succeed first: it reads the config, creates the tables, closes any session left
 * open in the log and rebuilds the total from the log. StartFilamentUsage, StopFilamentUsage and
 * GetTotalLifeSeconds refuse to work, returning false or 0, until IsInitialized is true.
 * StartFilamentUsage opens a log row and sets the in-memory start time; StopFilamentUsage closes
 * the newest open row, adds its duration to the total and clears the start time, both under one
 * lock. The read methods add the elapsed time of an open session to the stored total and compare
 * it with the threshold to give a percentage and a 90% warning flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MELVANOR.Common.Database.Interfaces;
using MELVANOR.Common.Logging.Interfaces;
using MELVANOR.Hardware.RaySource.Config;

namespace MELVANOR.Hardware.RaySource.Services
{
    /// <summary>
    /// 灯丝寿命服务
    /// Filament Lifetime Service
    /// </summary>
    public class FilamentLifetimeService : IFilamentLifetimeService
    {
        #region 私有成员 | Private Members

        
        private readonly IDbContext _dbContext;
        private readonly RaySourceConfig _config;
        private readonly ILoggerService _logger;
        /// <summary>
        /// Identity of the tracked source, copied from config in Initialize; every query, insert
        /// and update below filters or keys on this pair.
        /// </summary>
        private string _sourceType = "";
        private string _serialNumber = "";
        /// <summary>
        /// UTC start of the open session; non-null means the filament is on. It is set only after
        /// the log row is inserted and cleared only after that row is closed, so it mirrors the
        /// open row in the log table.
        /// </summary>
        private DateTime? _filamentStartTime;
        /// <summary>
        /// Lifetime limit in seconds, derived in Initialize; it stays 0 until then, which makes
        /// GetLifetimePercentage report 100.
        /// </summary>
        private double _thresholdSeconds;
        /// <summary>
        /// Serialises StartFilamentUsage and StopFilamentUsage so the check of _filamentStartTime
        /// and the database writes that follow act as one step; without it two concurrent starts
        /// could both see the filament off and open two log rows.
        /// </summary>
        private readonly object _filamentLock = new object();

        #endregion

        #region 构造函数 | Constructor
/// <summary>
        /// 初始化灯丝寿命服务
        /// Initialize FilamentLifetimeService
        /// </summary>
        /// <param name="dbContext">数据库上下文 | Database context</param>
        /// <param name="config">射线源配置服务 | Ray source config service</param>
        /// <param name="logger">日志服务 | Logger service</param>
        public FilamentLifetimeService(IDbContext dbContext, RaySourceConfig config, ILoggerService logger)
        {
            _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // The logger is scoped to this class with ForModule; a null logger, or a null result
            // from ForModule, ends in the ArgumentNullException.
            _logger = logger?.ForModule<FilamentLifetimeService>() ?? throw new ArgumentNullException(nameof(logger));
        }

        #endregion

        #region 属性 | Properties
/// <summary>
        /// 初始化状态
        /// Initialization status
        /// </summary>
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// 灯丝状态
        /// Filament state
        /// </summary>
        public bool IsFilamentOn => _filamentStartTime.HasValue;

        #endregion

        #region 初始化方法 | Methods

        /// <summary>
        /// 初始化服务
        /// Initialize service
        /// </summary>
        public bool Initialize()
        {
            try
            {
                
                // Values are copied once, so the service keeps using them until Initialize runs
                // again.
                _sourceType = _config.SourceType;
                _serialNumber = _config.SerialNumber;
                // The threshold in config is in hours (as the success log states); for example
                // 1000 hours becomes 3,600,000 seconds.
                _thresholdSeconds = _config.TotalLifeThreshold * 3600;

                // Both identity fields must be non-blank because every row is keyed by them; the
                // threshold has already been set at this point even when this check fails.
                if (string.IsNullOrWhiteSpace(_sourceType) || string.IsNullOrWhiteSpace(_serialNumber))
                {
                    _logger.Error(null, "灯丝寿命服务初始化失败：SourceType 或 SerialNumber 为空，SourceType={SourceType}，SerialNumber={SerialNumber} | Filament lifetime service initialization failed: SourceType or SerialNumber is empty, SourceType={SourceType}, SerialNumber={SerialNumber}", _sourceType ?? "", _serialNumber ?? "");
                    IsInitialized = false;
                    return false;
                }

                // Tables must exist before recovery and recalculation query them; failure leaves
                // IsInitialized false so recording stays disabled.
                if (!CreateTables())
                {
                    IsInitialized = false;
                    return false;
                }

                // Stale open rows are closed first, with zero duration, so the sum that follows
                // runs over a log with no leftover open sessions.
                RecoverUnclosedRecords();
                // Rebuilds the stored total from the log, which repairs a total left behind when
                // StopFilamentUsage closed a row but failed to add its duration. Its failures are
                // only logged and do not stop Initialize from succeeding.
                RecalculateTotalLifeSeconds();
                IsInitialized = true;

                _logger.Info("灯丝寿命服务初始化成功，SourceType={SourceType}，SerialNumber={SerialNumber}，阈值={Threshold}小时 | Filament lifetime service initialized successfully, SourceType={SourceType}, SerialNumber={SerialNumber}, threshold={Threshold} hours",
                    _sourceType, _serialNumber, _config.TotalLifeThreshold);

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "灯丝寿命服务初始化异常 | Filament lifetime service initialization exception: {Message}", ex.Message);
                IsInitialized = false;
                return false;
            }
        }

        /// <summary>
        /// 创建数据库表
        /// Create database tables
        /// </summary>
        private bool CreateTables()
        {
            try
            {
                // The statistics table holds one running total per source; the unique index on
                // SerialNumber is what the ON CONFLICT upsert in RecalculateTotalLifeSeconds and
                // the INSERT OR IGNORE in StartFilamentUsage rely on to keep a single row per
                // serial number.
                var sqlStats = @"
                    CREATE TABLE IF NOT EXISTS RaySourceFilamentLifetimeStatistics (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        SourceType TEXT NOT NULL,
                        SerialNumber TEXT NOT NULL,
                        TotalLifeSeconds REAL NOT NULL DEFAULT 0,
                        LastUpdateTime TEXT NOT NULL DEFAULT '1970-01-01T00:00:00Z'
                    );
                    CREATE UNIQUE INDEX IF NOT EXISTS idx_lifetime_serial ON RaySourceFilamentLifetimeStatistics(SerialNumber);
                    CREATE INDEX IF NOT EXISTS idx_lifetime_source_type ON RaySourceFilamentLifetimeStatistics(SourceType);";

                // The whole multi-statement script goes in one call with no parameters; an
                // unsuccessful result is logged and stops initialization.
                var resultStats = _dbContext.ExecuteNonQuery(sqlStats, null);
                if (!resultStats.IsSuccess)
                {
                    _logger.Error(resultStats.Exception, "创建统计表失败：{Message} | Failed to create statistics table: {Message}", resultStats.Message);
                    return false;
                }

                // The usage log holds one row per on/off session; a NULL EndTime marks a session
                // still open, and Status is written as 0 on open and 1 on close by the code below.
                var sqlLogs = @"
                    CREATE TABLE IF NOT EXISTS RaySourceFilamentUsageLogs (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        SourceType TEXT NOT NULL,
                        SerialNumber TEXT NOT NULL,
                        StartTime TEXT NOT NULL,
                        EndTime TEXT,
                        DurationSeconds REAL NOT NULL DEFAULT 0,
                        Status INTEGER NOT NULL DEFAULT 0
                    );
                    CREATE INDEX IF NOT EXISTS idx_usage_serial ON RaySourceFilamentUsageLogs(SerialNumber);";

                var resultLogs = _dbContext.ExecuteNonQuery(sqlLogs, null);
                if (!resultLogs.IsSuccess)
                {
                    _logger.Error(resultLogs.Exception, "创建流水表失败：{Message} | Failed to create usage logs table: {Message}", resultLogs.Message);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "建表异常 | Exception creating tables: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 异常恢复：关闭未结束的使用记录
        /// Anomaly recovery: Close unclosed usage records
        /// </summary>
        private void RecoverUnclosedRecords()
        {
            try
            {
                // Finds sessions left open for this source, for example when the process ended
                // while the filament was on; after a restart _filamentStartTime is null, so
                // nothing else would close these rows.
                var sql = @"
                    SELECT Id, StartTime FROM RaySourceFilamentUsageLogs 
                    WHERE SourceType = @SourceType AND SerialNumber = @SerialNumber AND EndTime IS NULL";

                var parameters = new Dictionary<string, object>
                {
                    ["SourceType"] = _sourceType,
                    ["SerialNumber"] = _serialNumber
                };

                var (result, list) = _dbContext.ExecuteDataTable(sql, parameters);
                // A failed query is treated like having no open rows: recovery is skipped silently
                // and Initialize continues.
                if (!result.IsSuccess || list == null || list.Rows.Count == 0)
                    return;

                _logger.Warn("检测到 {Count} 条未关闭的灯丝使用记录，开始异常恢复 | Detected {Count} unclosed filament usage records, starting anomaly recovery", list.Rows.Count);

                foreach (DataRow row in list.Rows)
                {
                    long id = Convert.ToInt64(row["Id"]);
                    string startTimeStr = row["StartTime"]?.ToString() ?? "";

                    // The unknown session length is recorded as zero by setting EndTime equal to
                    // StartTime, so the on-time of an interrupted session never counts toward the
                    // total.
                    var updateSql = @"
                        UPDATE RaySourceFilamentUsageLogs 
                        SET EndTime = StartTime, DurationSeconds = 0, Status = 1 
                        WHERE Id = @Id";

                    var updateParams = new Dictionary<string, object>
                    {
                        ["Id"] = id
                    };

                    // The update result is not checked; a row that fails to close stays open and
                    // is found again on the next Initialize.
                    _dbContext.ExecuteNonQuery(updateSql, updateParams);
                    _logger.Warn("异常恢复：关闭未结束记录，SourceType={SourceType}，SerialNumber={SerialNumber}，StartTime={StartTime} | Anomaly recovery: closed unclosed record, SourceType={SourceType}, SerialNumber={SerialNumber}, StartTime={StartTime}", _sourceType, _serialNumber, startTimeStr);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "异常恢复失败 | Anomaly recovery failed: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// 重算累计寿命
        /// Recalculate total lifetime
        /// </summary>
        private void RecalculateTotalLifeSeconds()
        {
            try
            {
                // 从流水表计算总使用时长 | Calculate total duration from usage logs table
                var sql = @"
                    SELECT COALESCE(SUM(DurationSeconds), 0) FROM RaySourceFilamentUsageLogs 
                    WHERE SourceType = @SourceType AND SerialNumber = @SerialNumber";

                var parameters = new Dictionary<string, object>
                {
                    ["SourceType"] = _sourceType,
                    ["SerialNumber"] = _serialNumber
                };

                // COALESCE makes the sum 0 when the source has no log rows, so a new serial number
                // gets a zero total rather than NULL.
                var (result, totalSeconds) = _dbContext.ExecuteScalar<double>(sql, parameters);
                if (!result.IsSuccess)
                {
                    _logger.Error(result.Exception, "重算累计寿命失败：查询 DurationSeconds 总和出错，{Message} | Failed to recalculate lifetime: error querying DurationSeconds sum, {Message}", result.Message);
                    return;
                }

                // 更新统计表 | Update statistics table
                var updateSql = @"
                    INSERT INTO RaySourceFilamentLifetimeStatistics (SourceType, SerialNumber, TotalLifeSeconds, LastUpdateTime) 
                    VALUES (@SourceType, @SerialNumber, @TotalLifeSeconds, @LastUpdateTime)
                    ON CONFLICT(SerialNumber) DO UPDATE SET TotalLifeSeconds = @TotalLifeSeconds, LastUpdateTime = @LastUpdateTime";

                var updateParams = new Dictionary<string, object>
                {
                    ["TotalLifeSeconds"] = totalSeconds,
                    ["LastUpdateTime"] = DateTime.UtcNow.ToString("o"),
                    ["SourceType"] = _sourceType,
                    ["SerialNumber"] = _serialNumber
                };

                // The upsert inserts the row if it is missing or overwrites TotalLifeSeconds with
                // the recomputed sum, so afterwards the stored total equals the log sum instead of
                // being added to.
                var updateResult = _dbContext.ExecuteNonQuery(updateSql, updateParams);
                if (!updateResult.IsSuccess)
                {
                    _logger.Error(updateResult.Exception, "重算累计寿命失败：更新统计表出错，{Message} | Failed to recalculate lifetime: error updating statistics table, {Message}", updateResult.Message);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "重算累计寿命异常 | Exception recalculating lifetime: {Message}", ex.Message);
            }
        }

        #endregion

        #region 核心功能 | Core Features

        /// <summary>
        /// 开始灯丝使用
        /// Start filament usage
        /// </summary>
        public bool StartFilamentUsage()
        {
            // Refused until Initialize has succeeded, because only then are the tables created and
            // the identity fields checked.
            if (!IsInitialized)
            {
                _logger.Warn("灯丝寿命服务未初始化，无法开始记录 | Filament lifetime service not initialized, cannot start recording");
                return false;
            }

            lock (_filamentLock)
            {
                // A second start while on returns false and leaves the open session untouched, so
                // repeated on-events from the caller do not split or restart a session.
                if (_filamentStartTime.HasValue)
                {
                    _logger.Warn("灯丝已处于开启状态，忽略重复开始请求 | Filament already on, ignoring duplicate start request");
                    return false;
                }

                try
                {
                    // 1. 确保统计表中有该设备的记录 | 1. Ensure statistics table has record for the device
                    var ensureStatsSql = @"
                        INSERT OR IGNORE INTO RaySourceFilamentLifetimeStatistics (SourceType, SerialNumber, TotalLifeSeconds, LastUpdateTime) 
                        VALUES (@SourceType, @SerialNumber, 0, @LastUpdateTime)";

                    var ensureParams = new Dictionary<string, object>
                    {
                        ["SourceType"] = _sourceType,
                        ["SerialNumber"] = _serialNumber,
                        ["LastUpdateTime"] = DateTime.UtcNow.ToString("o")
                    };

                    // Ensures the total row exists before the session opens, so the incremental
                    // UPDATE in StopFilamentUsage has a row to add to; an existing row is left
                    // unchanged.
                    var ensureResult = _dbContext.ExecuteNonQuery(ensureStatsSql, ensureParams);
                    if (!ensureResult.IsSuccess)
                    {
                        _logger.Error(ensureResult.Exception, "确保统计记录存在失败：{Message}，SourceType={SourceType}，SerialNumber={SerialNumber} | Failed to ensure statistics record exists: {Message}, SourceType={SourceType}, SerialNumber={SerialNumber}", ensureResult.Message, _sourceType, _serialNumber);
                        return false;
                    }

                    // 2. 插入流水记录 | 2. Insert usage log
                    var now = DateTime.UtcNow;
                    var nowStr = now.ToString("o");

                    // The session row is written before _filamentStartTime is set, so if the
                    // insert fails the service still reports the filament off.
                    var insertLogSql = @"
                        INSERT INTO RaySourceFilamentUsageLogs (SourceType, SerialNumber, StartTime, EndTime, DurationSeconds, Status) 
                        VALUES (@SourceType, @SerialNumber, @StartTime, NULL, 0, 0)";

                    var logParams = new Dictionary<string, object>
                    {
                        ["SourceType"] = _sourceType,
                        ["SerialNumber"] = _serialNumber,
                        ["StartTime"] = nowStr
                    };

                    var logResult = _dbContext.ExecuteNonQuery(insertLogSql, logParams);
                    if (!logResult.IsSuccess)
                    {
                        _logger.Error(logResult.Exception, "插入灯丝使用流水记录失败：{Message}，SourceType={SourceType}，SerialNumber={SerialNumber} | Failed to insert filament usage log: {Message}, SourceType={SourceType}, SerialNumber={SerialNumber}", logResult.Message, _sourceType, _serialNumber);
                        return false;
                    }

                    // The same timestamp goes into memory and into the row; the in-memory value
                    // feeds GetCurrentTotalLifeSeconds, while StopFilamentUsage measures from the
                    // stored StartTime.
                    _filamentStartTime = now;
                    _logger.Info("灯丝使用开始，SourceType={SourceType}，SerialNumber={SerialNumber}，StartTime={StartTime} | Filament usage started, SourceType={SourceType}, SerialNumber={SerialNumber}, StartTime={StartTime}", _sourceType, _serialNumber, nowStr);
                    return true;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "开始灯丝使用记录异常，SourceType={SourceType}，SerialNumber={SerialNumber} | Exception starting filament usage recording, SourceType={SourceType}, SerialNumber={SerialNumber}", _sourceType, _serialNumber);
                    return false;
                }
            }
        }

        /// <summary>
        /// 停止灯丝使用
        /// Stop filament usage
        /// </summary>
        public bool StopFilamentUsage()
        {
            if (!IsInitialized)
            {
                _logger.Warn("灯丝寿命服务未初始化，无法停止记录 | Filament lifetime service not initialized, cannot stop recording");
                return false;
            }

            lock (_filamentLock)
            {
                // A stop without a matching start is ignored and returns false.
                if (!_filamentStartTime.HasValue)
                {
                    _logger.Warn("灯丝已处于关闭状态，忽略重复停止请求 | Filament already off, ignoring duplicate stop request");
                    return false;
                }

                try
                {
                    // 1. 查找未结束的流水记录 | 1. Find unclosed usage log
                    var findSql = @"
                        SELECT Id, StartTime FROM RaySourceFilamentUsageLogs 
                        WHERE SourceType = @SourceType AND SerialNumber = @SerialNumber AND EndTime IS NULL 
                        ORDER BY Id DESC LIMIT 1";

                    var findParams = new Dictionary<string, object>
                    {
                        ["SourceType"] = _sourceType,
                        ["SerialNumber"] = _serialNumber
                    };

                    // Takes the newest open row for this source (highest Id) as the session to
                    // close.
                    var (findResult, list) = _dbContext.ExecuteDataTable(findSql, findParams);
                    // When no open row is found, false is returned and _filamentStartTime stays
                    // set, so IsFilamentOn remains true.
                    if (!findResult.IsSuccess || list == null || list.Rows.Count == 0)
                    {
                        _logger.Warn("未找到当前设备的未结束流水记录，SourceType={SourceType}，SerialNumber={SerialNumber} | No unclosed usage log found, SourceType={SourceType}, SerialNumber={SerialNumber}", _sourceType, _serialNumber);
                        return false;
                    }

                    var row = list.Rows[0];
                    long id = Convert.ToInt64(row["Id"]);
                    string startTimeStr = row["StartTime"]?.ToString() ?? "";

                    // 2. 计算时长 | 2. Calculate duration
                    var endTime = DateTime.UtcNow;
                    var endTimeStr = endTime.ToString("o");
                    double duration = 0;

                    // StartTime was written in the round-trip "o" format, and RoundtripKind parses
                    // it back as UTC to match UtcNow; an unparsable value leaves duration at 0.
                    // Example: start 10:00:00Z and end 10:30:00Z give 1800 seconds.
                    if (DateTime.TryParse(startTimeStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var startTime))
                    {
                        duration = (endTime - startTime).TotalSeconds;
                        // A start later than now, as after the clock moves back, is clamped to
                        // zero so the total never decreases.
                        if (duration < 0) duration = 0;
                    }

                    // 3. 更新流水记录 | 3. Update usage log
                    var updateLogSql = @"
                        UPDATE RaySourceFilamentUsageLogs 
                        SET EndTime = @EndTime, DurationSeconds = @DurationSeconds, Status = 1 
                        WHERE Id = @Id";

                    var updateLogParams = new Dictionary<string, object>
                    {
                        ["EndTime"] = endTimeStr,
                        ["DurationSeconds"] = duration,
                        ["Id"] = id
                    };

                    // The log row is closed before the total changes; if this fails the method
                    // returns with the filament still marked on and the row still open, so a later
                    // stop can try again.
                    var updateLogResult = _dbContext.ExecuteNonQuery(updateLogSql, updateLogParams);
                    if (!updateLogResult.IsSuccess)
                    {
                        _logger.Error(updateLogResult.Exception, "更新流水记录失败：{Message} | Failed to update usage log: {Message}", updateLogResult.Message);
                        return false;
                    }

                    // 4. 增量更新统计表 | 4. Incrementally update statistics table
                    var updateStatsSql = @"
                        UPDATE RaySourceFilamentLifetimeStatistics 
                        SET TotalLifeSeconds = TotalLifeSeconds + @DurationSeconds, LastUpdateTime = @LastUpdateTime 
                        WHERE SourceType = @SourceType AND SerialNumber = @SerialNumber";

                    var statsParams = new Dictionary<string, object>
                    {
                        ["DurationSeconds"] = duration,
                        ["LastUpdateTime"] = endTimeStr,
                        ["SourceType"] = _sourceType,
                        ["SerialNumber"] = _serialNumber
                    };

                    // Adds this session's seconds to the running total; a failure is only logged
                    // and the method still returns true, since RecalculateTotalLifeSeconds at the
                    // next Initialize rebuilds the total from the closed log rows.
                    var updateStatsResult = _dbContext.ExecuteNonQuery(updateStatsSql, statsParams);
                    if (!updateStatsResult.IsSuccess)
                    {
                        _logger.Error(updateStatsResult.Exception, "更新统计记录失败：{Message} | Failed to update statistics: {Message}", updateStatsResult.Message);
                        // 即使统计更新失败，流水记录已经关闭，数据可恢复 | Even if stats update fails, the usage log is closed, data is recoverable
                        _logger.Warn("统计表更新失败但流水记录已关闭，可通过重算恢复 | Statistics update failed but usage log closed, recoverable via recalculation");
                    }

                    // Cleared once the log row is closed, whatever the result of the statistics
                    // update.
                    _filamentStartTime = null;

                    // 获取更新后的累计时间 | Get updated total life time
                    double currentTotalSeconds = 0;
                    var queryTotalSql = @"
                        SELECT TotalLifeSeconds FROM RaySourceFilamentLifetimeStatistics 
                        WHERE SourceType = @SourceType AND SerialNumber = @SerialNumber";

                    var queryTotalParams = new Dictionary<string, object>
                    {
                        ["SourceType"] = _sourceType,
                        ["SerialNumber"] = _serialNumber
                    };

                    // Read back only for the log message; a failed read logs 0 as the total and
                    // does not change the return value.
                    var (queryTotalResult, value) = _dbContext.ExecuteScalar<double>(queryTotalSql, queryTotalParams);
                    if (queryTotalResult.IsSuccess)
                    {
                        currentTotalSeconds = value;
                    }

                    _logger.Info("灯丝使用结束，SourceType={SourceType}，SerialNumber={SerialNumber}，DurationSeconds={DurationSeconds}，TotalLifeSeconds={TotalLifeSeconds} | Filament usage stopped, SourceType={SourceType}, SerialNumber={SerialNumber}, DurationSeconds={DurationSeconds}, TotalLifeSeconds={TotalLifeSeconds}",
                        _sourceType, _serialNumber, duration, currentTotalSeconds);
                    return true;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "停止灯丝使用记录异常，SourceType={SourceType}，SerialNumber={SerialNumber} | Exception stopping filament usage recording, SourceType={SourceType}, SerialNumber={SerialNumber}", _sourceType, _serialNumber);
                    return false;
                }
            }
        }

        /// <summary>
        /// 获取累计使用秒数
        /// Get total life seconds
        /// </summary>
        public double GetTotalLifeSeconds()
        {
            // Returns 0 before Initialize, the same value as a source with no recorded use.
            if (!IsInitialized)
            {
                _logger.Warn("服务未初始化，返回默认值 0 | Service not initialized, returning default value 0");
                return 0;
            }

            try
            {
                var sql = @"
                    SELECT COALESCE(TotalLifeSeconds, 0) FROM RaySourceFilamentLifetimeStatistics 
                    WHERE SourceType = @SourceType AND SerialNumber = @SerialNumber";

                var parameters = new Dictionary<string, object>
                {
                    ["SourceType"] = _sourceType,
                    ["SerialNumber"] = _serialNumber
                };

                // Any failed query or exception also returns 0, so callers cannot tell an error
                // from an unused source by the result alone.
                var (result, seconds) = _dbContext.ExecuteScalar<double>(sql, parameters);
                if (!result.IsSuccess)
                {
                    _logger.Error(result.Exception, "查询累计使用秒数失败，{Message} | Failed to query total life seconds, {Message}", result.Message);
                    return 0;
                }

                return seconds;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "查询累计使用秒数异常，SourceType={SourceType}，SerialNumber={SerialNumber} | Exception querying total life seconds, SourceType={SourceType}, SerialNumber={SerialNumber}", _sourceType, _serialNumber);
                return 0;
            }
        }

        /// <summary>
        /// 获取当前累计使用秒数
        /// Get current total life seconds
        /// </summary>
        public double GetCurrentTotalLifeSeconds()
        {
            // The stored total covers closed sessions only, so the elapsed time of the open
            // session is added on top. Example: 7200 s stored plus a session on for 600 s gives
            // 7800 s.
            double totalSeconds = GetTotalLifeSeconds();

            if (_filamentStartTime.HasValue)
            {
                double currentSeconds = (DateTime.UtcNow - _filamentStartTime.Value).TotalSeconds;
                totalSeconds += currentSeconds;
            }

            return totalSeconds;
        }

        /// <summary>
        /// 获取阈值秒数
        /// Get threshold seconds
        /// </summary>
        public double GetThresholdSeconds()
        {
            return _thresholdSeconds;
        }

        /// <summary>
        /// 获取寿命百分比
        /// Get lifetime percentage
        /// </summary>
        public double GetLifetimePercentage()
        {
            // A threshold of zero or less, including before Initialize, reports 100%, which avoids
            // dividing by zero and also triggers the warning.
            if (_thresholdSeconds <= 0)
                return 100;

            double currentSeconds = GetCurrentTotalLifeSeconds();
            // Capped at 100. Example: 3,240,000 s used of a 3,600,000 s threshold gives 90%.
            return Math.Min((currentSeconds / _thresholdSeconds) * 100, 100);
        }

        /// <summary>
        /// 是否应该显示寿命警告
        /// Should show lifetime warning
        /// </summary>
        public bool ShouldShowLifetimeWarning()
        {
            // The warning starts at 90% inclusive and stays on once the percentage reaches its cap
            // of 100.
            return GetLifetimePercentage() >= 90;
        }

        #endregion
    }

}
