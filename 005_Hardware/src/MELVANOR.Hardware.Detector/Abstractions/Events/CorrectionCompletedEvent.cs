using System;
using Prism.Events;
using MELVANOR.Hardware.Detector.Abstractions.Enums;

namespace MELVANOR.Hardware.Detector.Abstractions.Events
{
    /// <summary>
    /// 校正完成事件参数
    /// Correction completed event arguments
    /// </summary>
    public class CorrectionCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// 校正类型
        /// Correction type
        /// </summary>
        public CorrectionType Type { get; set; }

        /// <summary>
        /// 校正结果
        /// Correction result
        /// </summary>
        public DetectorResult Result { get; set; } = null!;

        /// <summary>
        /// 构造函数
        /// Constructor
        /// </summary>
        public CorrectionCompletedEventArgs(CorrectionType type, DetectorResult result)
        {
            // Neither argument is null-checked here, so a null result is handed on to every
            // subscriber. Both properties stay settable after construction.
            Type = type;
            Result = result;
        }
    }

    /// <summary>
    /// 校正完成事件
    /// Correction completed event
    /// </summary>
    public class CorrectionCompletedEvent : PubSubEvent<CorrectionCompletedEventArgs>
    {
    }
}
