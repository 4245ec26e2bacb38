using Prism.Events;

namespace MELVANOR.Hardware.MotionControl.Abstractions.Events;

/// <summary>
/// 摇杆激活状态变更事件 | Joystick active state changed event
/// </summary>
public class JoystickActiveEvent : PubSubEvent<bool> { }
