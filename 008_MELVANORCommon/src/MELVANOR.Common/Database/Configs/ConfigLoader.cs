/*
 * Builds a SqliteConfig by starting from its defaults and replacing a setting only when the
 * matching "Sqlite:"-prefixed appSettings entry is present and parses. A missing, empty or
 * unparsable entry keeps the default, so bad values never throw here and the caller always gets a
 * complete config.
 */
using Microsoft.Data.Sqlite;
using System.Configuration;

namespace MELVANOR.Common.Database.Configs
{
    /// <summary>
    /// SQLite配置加载器（基于System.Configuration实现）
    /// </summary>
    public static class ConfigLoader
    {
        // 配置前缀（统一管理，避免硬编码）
        private const string KeyPrefix = "Sqlite:";

        /// <summary>
        /// 从App.config加载SQLite配置
        /// </summary>
        /// <returns>SqliteConfig 配置实例</returns>
        public static SqliteConfig LoadSqliteConfig()
        {
            var config = new SqliteConfig();

            // 读取数据库文件路径
            var dbPath = ConfigurationManager.AppSettings[$"{KeyPrefix}DbFilePath"];
            // A missing or empty path keeps the default location under the ApplicationData folder.
            if (!string.IsNullOrEmpty(dbPath))
                config.DbFilePath = dbPath;

            // 读取超时时间
            var timeout = ConfigurationManager.AppSettings[$"{KeyPrefix}ConnectionTimeout"];
            // Only positive whole numbers are taken: "60" sets 60, while "0", "-5" or "abc" keep
            // the default of 30.
            if (int.TryParse(timeout, out int timeoutValue) && timeoutValue > 0)
                config.ConnectionTimeout = timeoutValue;

            // 读取是否自动创建
            var createIfNot = ConfigurationManager.AppSettings[$"{KeyPrefix}CreateIfNotExists"];
            // bool.TryParse accepts "true" or "False" in any letter case, but "1" or "yes" fail
            // and keep the default.
            if (bool.TryParse(createIfNot, out bool createValue))
                config.CreateIfNotExists = createValue;

            // 读取WAL模式开关
            var walMode = ConfigurationManager.AppSettings[$"{KeyPrefix}EnableWalMode"];
            if (bool.TryParse(walMode, out bool walValue))
                config.EnableWalMode = walValue;

            // 读取SQL日志开关
            var sqlLog = ConfigurationManager.AppSettings[$"{KeyPrefix}EnableSqlLogging"];
            if (bool.TryParse(sqlLog, out bool logValue))
                config.EnableSqlLogging = logValue;

            return config;
        }
    }
}
