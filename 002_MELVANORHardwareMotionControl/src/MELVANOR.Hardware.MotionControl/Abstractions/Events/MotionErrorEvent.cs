using Prism.Events;

namespace MELVANOR.Hardware.MotionControl.Abstractions.Events;

/// <summary>
/// 运动轴错误事件
/// </summary>
public class MotionErrorEvent : PubSubEvent<MotionErrorData>
{
}
