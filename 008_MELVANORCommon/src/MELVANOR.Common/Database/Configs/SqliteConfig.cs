/*
 * Holds SQLite connection settings, each with a default, and turns them into a connection string.
 * Only DbFilePath and ConnectionTimeout reach the connection string. CreateIfNotExists,
 * EnableWalMode and EnableSqlLogging are stored as values but are not used by GetConnectionString.
 */
using Microsoft.Data.Sqlite;
using System;
using System.IO;

namespace MELVANOR.Common.Database.Configs
{
    /// <summary>
    /// SQLite数据库配置实体
    /// </summary>
    public class SqliteConfig
    {
        /// <summary>
        /// 数据库文件路径
        /// </summary>
        public string DbFilePath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Files", "Data",
        "MELVANOR.db"
        );

        /// <summary>
        /// 数据库连接超时时间（秒）
        /// </summary>
        public int ConnectionTimeout { get; set; } = 30;

        /// <summary>
        /// 是否自动创建数据库（文件不存在时）
        /// </summary>
        public bool CreateIfNotExists { get; set; } = true;

        /// <summary>
        /// 是否开启WAL模式（提升并发性能）
        /// </summary>
        public bool EnableWalMode { get; set; } = true;

        /// <summary>
        /// 是否开启SQL执行日志
        /// </summary>
        public bool EnableSqlLogging { get; set; } = false;

        /// <summary>
        /// 获取完整的SQLite连接字符串
        /// </summary>
        /// <returns></returns>
        public string GetConnectionString()
        {
            // DefaultTimeout is in seconds, so the default produces a 30-second timeout, and
            // DataSource takes the file path as given.
            var connectionStringBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = DbFilePath,
                Cache = SqliteCacheMode.Default,
                DefaultTimeout = ConnectionTimeout
            };

            // The builder formats and quotes the key/value pairs, so a path containing spaces or
            // semicolons stays a single value.
            return connectionStringBuilder.ToString();
        }
    }
}
