namespace MELVANOR.Common.Configs
{
    /// <summary>
    /// Serilog日志框架配置
    /// </summary>
    public class SerilogConfig
    {
        /// <summary>
        /// 日志文件存储路径
        /// 默认值: {ApplicationData}/Files/Logs
        /// </summary>
        public string LogPath { get; set; } = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "Files",
            "Logs");

        /// <summary>
        /// 最小日志级别
        /// 可选值: Verbose, Debug, Info, Warning, Error, Fatal
        /// 默认值: Info
        /// </summary>
        public string MinimumLevel { get; set; } = "Info";

        /// <summary>
        /// 是否启用控制台日志输出
        /// 默认值: true (开发环境方便调试)
        /// </summary>
        public bool EnableConsole { get; set; } = true;

        /// <summary>
        /// 滚动间隔 (Day/Hour/Minute)
        /// 默认值: Day
        /// </summary>
        public string RollingInterval { get; set; } = "Day";

        /// <summary>
        /// 日志文件大小限制 (MB)
        /// 默认值: 100MB
        /// </summary>
        public long FileSizeLimitMB { get; set; } = 100;

        /// <summary>
        /// 保留的日志文件数量
        /// 默认值: 30个
        /// </summary>
        public int RetainedFileCountLimit { get; set; } = 30;
    }
}
