using Prism.Events;

namespace MELVANOR.Hardware.RaySource.Abstractions.Events
{
    /// <summary>
    /// 发生错误事件（PubSubEvent<string> - 传递错误消息）
    /// Error occurred event (PubSubEvent<string> - passes error message)
    /// </summary>
    public class ErrorOccurredEvent : PubSubEvent<string>
    {
    }
}
