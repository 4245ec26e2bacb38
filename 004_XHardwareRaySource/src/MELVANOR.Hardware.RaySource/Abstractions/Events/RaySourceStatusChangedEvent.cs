using Prism.Events;
using MELVANOR.Hardware.RaySource.Abstractions.Enums;

namespace MELVANOR.Hardware.RaySource.Abstractions.Events
{
    /// <summary>
    /// 射线源状态改变事件（PubSubEvent<RaySourceStatus>）
    /// RaySource status changed event (PubSubEvent<RaySourceStatus>)
    /// </summary>
    public class RaySourceStatusChangedEvent : PubSubEvent<RaySourceStatus>
    {
    }
}
