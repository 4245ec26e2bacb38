using System.Runtime.CompilerServices;
using MELVANOR.Hardware.PLC.Abstractions;
using MELVANOR.Hardware.PLC.Configs;
using MELVANOR.Hardware.PLC.Helpers;
using MELVANOR.Hardware.PLC.Models;

namespace MELVANOR.Hardware.PLC.ViewModels
{
    /// <summary>
    /// 测试程序日志级别枚举
    /// </summary>
    public enum TestBenchLogLevel
    {
        /// <summary>
        /// 信息级别 - 一般运行信息
        /// </summary>
        INFO,
        /// <summary>
        /// 警告级别 - 警告信息，不影响运行
        /// </summary>
        WARN,
        /// <summary>
        /// 错误级别 - 错误信息，可能需要处理
        /// </summary>
        ERROR
    }
}
