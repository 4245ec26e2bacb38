/*
 * Builds the logging, SQLite and dump settings objects from App.config appSettings, using keys of
 * the form "Section:Name". Each loader starts from a new instance that carries the class's own
 * defaults and overwrites one property at a time, only when its key is present and its text is
 * usable. The three methods share no state and can be called in any order, and each call reads the
 * settings again.
 */
using System.Configuration;
using MELVANOR.Common.Configs;
using MELVANOR.Common.Dump.Configs;

namespace MELVANOR.Common.Helpers
{
    /// <summary>
    /// 配置加载工具类
    /// </summary>
    public static class ConfigLoader
    {
        /// <summary>
        /// 加载Serilog配置
        /// </summary>
        /// <returns>Serilog配置实例</returns>
        public static SerilogConfig LoadSerilogConfig()
        {
            // Starting from a fresh instance means a missing, empty or unparsable key keeps the
            // default instead of leaving null or zero.
            var config = new SerilogConfig();

            // 从App.config读取Serilog配置
            var logPath = ConfigurationManager.AppSettings["Serilog:LogPath"];
            // Any non-empty string is copied unchanged, with no check that the path exists or is
            // valid.
            if (!string.IsNullOrEmpty(logPath))
                config.LogPath = logPath;

            var minimumLevel = ConfigurationManager.AppSettings["Serilog:MinimumLevel"];
            // The level text is not compared against any list of known levels here, so a
            // misspelled value is stored as written.
            if (!string.IsNullOrEmpty(minimumLevel))
                config.MinimumLevel = minimumLevel;

            var enableConsoleStr = ConfigurationManager.AppSettings["Serilog:EnableConsole"];
            // bool.TryParse accepts only "true" or "false", in any letter case; text such as "1"
            // or "yes" fails to parse, and the default stays.
            if (bool.TryParse(enableConsoleStr, out var enableConsole))
                config.EnableConsole = enableConsole;

            var rollingInterval = ConfigurationManager.AppSettings["Serilog:RollingInterval"];
            if (!string.IsNullOrEmpty(rollingInterval))
                config.RollingInterval = rollingInterval;

            var fileSizeLimitStr = ConfigurationManager.AppSettings["Serilog:FileSizeLimitMB"];
            // The limit must be a whole number, so "10.5" fails to parse and keeps the default;
            // negative numbers parse and are stored as they are.
            if (long.TryParse(fileSizeLimitStr, out var fileSizeLimit))
                config.FileSizeLimitMB = fileSizeLimit;

            var retainedCountStr = ConfigurationManager.AppSettings["Serilog:RetainedFileCountLimit"];
            if (int.TryParse(retainedCountStr, out var retainedCount))
                config.RetainedFileCountLimit = retainedCount;

            return config;
        }

        /// <summary>
        /// 加载SQLite配置
        /// </summary>
        /// <returns>SQLite配置实例</returns>
        public static SqliteConfig LoadSqliteConfig()
        {
            // A DbFilePath override replaces the ApplicationData-based default, and this method
            // does not create its folders.
            var config = new SqliteConfig();

            // 从App.config读取SQLite配置
            var dbFilePath = ConfigurationManager.AppSettings["Sqlite:DbFilePath"];
            if (!string.IsNullOrEmpty(dbFilePath))
                config.DbFilePath = dbFilePath;

            var connectionTimeoutStr = ConfigurationManager.AppSettings["Sqlite:ConnectionTimeout"];
            // The value is in seconds and becomes DefaultTimeout in GetConnectionString; zero or
            // negative numbers are not rejected here.
            if (int.TryParse(connectionTimeoutStr, out var connectionTimeout))
                config.ConnectionTimeout = connectionTimeout;

            var createIfNotExistsStr = ConfigurationManager.AppSettings["Sqlite:CreateIfNotExists"];
            if (bool.TryParse(createIfNotExistsStr, out var createIfNotExists))
                config.CreateIfNotExists = createIfNotExists;

            var enableWalModeStr = ConfigurationManager.AppSettings["Sqlite:EnableWalMode"];
            if (bool.TryParse(enableWalModeStr, out var enableWalMode))
                config.EnableWalMode = enableWalMode;

            var enableSqlLoggingStr = ConfigurationManager.AppSettings["Sqlite:EnableSqlLogging"];
            // A missing key leaves logging off, because the default is false.
            if (bool.TryParse(enableSqlLoggingStr, out var enableSqlLogging))
                config.EnableSqlLogging = enableSqlLogging;

            return config;
        }

        /// <summary>
        /// 加载Dump配置
        /// </summary>
        /// <returns>Dump配置实例</returns>
        public static DumpConfig LoadDumpConfig()
        {
            var config = new DumpConfig();

            // 从App.config读取Dump配置
            var storagePath = ConfigurationManager.AppSettings["Dump:StoragePath"];
            if (!string.IsNullOrEmpty(storagePath))
                config.StoragePath = storagePath;

            var enableScheduledDumpStr = ConfigurationManager.AppSettings["Dump:EnableScheduledDump"];
            if (bool.TryParse(enableScheduledDumpStr, out var enableScheduledDump))
                config.EnableScheduledDump = enableScheduledDump;

            var scheduledIntervalStr = ConfigurationManager.AppSettings["Dump:ScheduledIntervalMinutes"];
            // "15" sets 15 minutes, but "15m" fails to parse and keeps the default.
            if (int.TryParse(scheduledIntervalStr, out var scheduledInterval))
                config.ScheduledIntervalMinutes = scheduledInterval;

            var miniDumpSizeLimitStr = ConfigurationManager.AppSettings["Dump:MiniDumpSizeLimitMB"];
            if (long.TryParse(miniDumpSizeLimitStr, out var miniDumpSizeLimit))
                config.MiniDumpSizeLimitMB = miniDumpSizeLimit;

            var retentionDaysStr = ConfigurationManager.AppSettings["Dump:RetentionDays"];
            // Retention is a whole number of days, and any integer that parses is stored, with no
            // range check.
            if (int.TryParse(retentionDaysStr, out var retentionDays))
                config.RetentionDays = retentionDays;

            return config;
        }
    }
}
