using Prism.Events;
using MELVANOR.Hardware.MotionControl.Abstractions.Enums;

namespace MELVANOR.Hardware.MotionControl.Abstractions.Events;

/// <summary>
/// 轴状态变更事件数据 | Axis status changed event data
/// </summary>
public record AxisStatusChangedData(AxisId AxisId, AxisStatus Status);

/// <summary>
/// 轴状态变更事件 | Axis status changed event
/// </summary>
public class AxisStatusChangedEvent : PubSubEvent<AxisStatusChangedData> { }
