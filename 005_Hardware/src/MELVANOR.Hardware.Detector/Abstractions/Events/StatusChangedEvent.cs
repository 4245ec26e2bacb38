using Prism.Events;
using MELVANOR.Hardware.Detector.Abstractions.Enums;

namespace MELVANOR.Hardware.Detector.Abstractions.Events
{
    /// <summary>
    /// 探测器状态改变事件
    /// Detector status changed event
    /// </summary>
    public class StatusChangedEvent : PubSubEvent<DetectorStatus>
    {
    }
}
