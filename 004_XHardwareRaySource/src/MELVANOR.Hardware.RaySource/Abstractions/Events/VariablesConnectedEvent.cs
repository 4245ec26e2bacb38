using Prism.Events;

namespace MELVANOR.Hardware.RaySource.Abstractions.Events
{
    /// <summary>
    /// 变量连接事件（PubSubEvent<bool>）
    /// Variables connected event (PubSubEvent<bool>）
    /// </summary>
    public class VariablesConnectedEvent : PubSubEvent<bool>
    {
    }
}
