using Prism.Events;

namespace MELVANOR.Hardware.Detector.Abstractions.Events
{
    /// <summary>
    /// 错误发生事件
    /// Error occurred event
    /// </summary>
    public class ErrorOccurredEvent : PubSubEvent<DetectorResult>
    {
    }
}
