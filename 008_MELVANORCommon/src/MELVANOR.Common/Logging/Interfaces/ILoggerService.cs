/*
 * A logging contract with five levels and module-scoped children. Error and Fatal also take an
 * optional exception, and the arguments fill the message template's placeholders by position.
 */
namespace MELVANOR.Common.Logging.Interfaces
{
    /// <summary>
    /// 日志服务接口（Serilog风格的消息模板：{Name} 占位符按位置取参数）
    /// </summary>
    public interface ILoggerService
    {
        /// <summary>
        /// 返回带模块名的日志服务（日志中的 Module 属性）
        /// </summary>
        ILoggerService ForModule(string moduleName);

        /// <summary>
        /// 返回以类型名为模块名的日志服务
        /// </summary>
        ILoggerService ForModule<T>();

        void Debug(string messageTemplate, params object[] args);
        void Info(string messageTemplate, params object[] args);
        void Warn(string messageTemplate, params object[] args);
        /// <summary>
        /// The exception may be null for errors that have none.
        /// </summary>
        void Error(Exception? exception, string messageTemplate, params object[] args);
        void Fatal(Exception? exception, string messageTemplate, params object[] args);
    }
}
