/*
 * Wraps a Serilog logger built from SerilogConfig: a rolling file sink plus an optional console
 * sink, both with templates that print a Module property. ForModule derives child services that
 * share the same sinks but stamp a module name on each event. Each log method forwards directly to
 * the matching Serilog call.
 */
using System.IO;
using MELVANOR.Common.Configs;
using MELVANOR.Common.Logging.Interfaces;
using Serilog;
using Serilog.Events;

namespace MELVANOR.Common.Logging.Implementations
{
    /// <summary>
    /// 基于Serilog的日志服务（按SerilogConfig配置文件/控制台输出）
    /// </summary>
    public class SerilogLoggerService : ILoggerService
    {
        private readonly ILogger _logger;

        /// <summary>
        /// 按配置创建根日志器
        /// </summary>
        public SerilogLoggerService(SerilogConfig config) : this(CreateLogger(config)) { }

        /// <summary>
        /// Private, so only the root constructor and ForModule can wrap an existing logger.
        /// </summary>
        private SerilogLoggerService(ILogger logger) => _logger = logger;

        /// <summary>
        /// Level names go through ParseLevel, which maps the info and warn aliases and falls back
        /// to Information for anything it cannot parse, including null.
        /// </summary>
        private static ILogger CreateLogger(SerilogConfig config)
        {
            // The file sink writes log-.txt under LogPath, and Serilog adds the period stamp to
            // the name. An unknown rolling interval name, matched case-insensitively, falls back
            // to daily. Files also roll at the size limit (10 MB becomes 10,485,760 bytes), and
            // shared lets several processes write to one file.
            var loggerConfig = new LoggerConfiguration()
                .MinimumLevel.Is(ParseLevel(config.MinimumLevel))
                .WriteTo.File(
                    Path.Combine(config.LogPath, "log-.txt"),
                    rollingInterval: Enum.TryParse<RollingInterval>(config.RollingInterval, true, out var interval) ? interval : RollingInterval.Day,
                    fileSizeLimitBytes: config.FileSizeLimitMB * 1024 * 1024,
                    retainedFileCountLimit: config.RetainedFileCountLimit,
                    rollOnFileSizeLimit: true,
                    shared: true,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] [{Module}] {Message:lj}{NewLine}{Exception}");
            if (config.EnableConsole)
                loggerConfig.WriteTo.Console(outputTemplate: "{Timestamp:HH:mm:ss} [{Level:u3}] [{Module}] {Message:lj}{NewLine}{Exception}");
            return loggerConfig.CreateLogger();
        }

        /// <summary>
        /// 配置中的级别名（Info/Warning等）转换为Serilog级别
        /// </summary>
        private static LogEventLevel ParseLevel(string level) => level?.ToLowerInvariant() switch
        {
            "info" or "information" => LogEventLevel.Information,
            "warn" or "warning" => LogEventLevel.Warning,
            _ => Enum.TryParse<LogEventLevel>(level, true, out var parsed) ? parsed : LogEventLevel.Information
        };

        /// <summary>
        /// The child keeps the sinks and the minimum level, and adds a Module property to every
        /// event it writes.
        /// </summary>
        public ILoggerService ForModule(string moduleName) => new SerilogLoggerService(_logger.ForContext("Module", moduleName));
        public ILoggerService ForModule<T>() => ForModule(typeof(T).Name);

        public void Debug(string messageTemplate, params object[] args) => _logger.Debug(messageTemplate, args);
        public void Info(string messageTemplate, params object[] args) => _logger.Information(messageTemplate, args);
        public void Warn(string messageTemplate, params object[] args) => _logger.Warning(messageTemplate, args);
        public void Error(Exception? exception, string messageTemplate, params object[] args) => _logger.Error(exception, messageTemplate, args);
        public void Fatal(Exception? exception, string messageTemplate, params object[] args) => _logger.Fatal(exception, messageTemplate, args);
    }
}
