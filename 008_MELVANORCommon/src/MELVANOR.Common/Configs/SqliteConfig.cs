namespace MELVANOR.Common.Configs
{
    /// <summary>
    /// SQLite数据库配置
    /// </summary>
    public class SqliteConfig
    {
        /// <summary>
        /// 数据库文件路径
        /// 默认值: {ApplicationData}/Files/Data/MELVANOR.db
        /// </summary>
        public string DbFilePath { get; set; } = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "Files",
            "Data",
            "MELVANOR.db");

        /// <summary>
        /// 连接超时时间 (秒)
        /// 默认值: 30秒
        /// </summary>
        public int ConnectionTimeout { get; set; } = 30;

        /// <summary>
        /// 数据库文件不存在时是否自动创建
        /// 默认值: true
        /// </summary>
        public bool CreateIfNotExists { get; set; } = true;

        /// <summary>
        /// 是否启用WAL模式 (Write-Ahead Logging)
        /// WAL模式提供更好的并发性能
        /// 默认值: true
        /// </summary>
        public bool EnableWalMode { get; set; } = true;

        /// <summary>
        /// 是否记录SQL语句到日志
        /// 开发环境可以启用,方便调试
        /// 默认值: false (避免日志过大)
        /// </summary>
        public bool EnableSqlLogging { get; set; } = false;

        /// <summary>
        /// 获取完整连接字符串
        /// </summary>
        /// <returns>SQLite连接字符串</returns>
        public string GetConnectionString()
        {
            var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = this.DbFilePath,
                Cache = Microsoft.Data.Sqlite.SqliteCacheMode.Default,
                DefaultTimeout = this.ConnectionTimeout
            };

            return builder.ToString();
        }
    }
}
