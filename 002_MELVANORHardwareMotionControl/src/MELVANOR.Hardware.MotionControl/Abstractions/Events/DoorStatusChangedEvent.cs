using Prism.Events;
using MELVANOR.Hardware.MotionControl.Abstractions.Enums;

namespace MELVANOR.Hardware.MotionControl.Abstractions.Events;

/// <summary>
/// 门状态变更事件 | Door status changed event
/// </summary>
public class DoorStatusChangedEvent : PubSubEvent<DoorStatus> { }
