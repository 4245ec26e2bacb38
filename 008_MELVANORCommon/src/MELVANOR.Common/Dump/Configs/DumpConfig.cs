/*
 * Crash-dump settings: the storage folder, scheduled dumps and their interval in minutes, a size
 * limit in megabytes, and the days to keep.
 */
namespace MELVANOR.Common.Dump.Configs
{
    /// <summary>
    /// 崩溃转储配置（App.config 的 Dump:* 项）
    /// </summary>
    public class DumpConfig
    {
        public string StoragePath { get; set; } = string.Empty;
        public bool EnableScheduledDump { get; set; }
        public int ScheduledIntervalMinutes { get; set; }
        public long MiniDumpSizeLimitMB { get; set; }
        public int RetentionDays { get; set; }
    }
}
