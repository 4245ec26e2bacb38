using Prism.Events;

namespace MELVANOR.Hardware.MotionControl.Abstractions.Events;

/// <summary>
/// 联锁状态变更事件 | Interlock changed event
/// </summary>
public class DoorInterlockChangedEvent : PubSubEvent<bool> { }
