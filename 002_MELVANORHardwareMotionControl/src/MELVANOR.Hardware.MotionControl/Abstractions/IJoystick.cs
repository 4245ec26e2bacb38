namespace MELVANOR.Hardware.MotionControl.Abstractions;

/// <summary>
/// 摇杆接口
/// </summary>
public interface IJoystick
{
    /// <summary>摇杆是否处于激活状态</summary>
    bool IsJoystickActive { get; }

    /// <summary>轮询更新状态</summary>
    void UpdateStatus();
}
