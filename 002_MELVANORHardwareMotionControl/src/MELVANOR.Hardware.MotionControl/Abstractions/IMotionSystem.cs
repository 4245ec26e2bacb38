using MELVANOR.Hardware.MotionControl.Abstractions.Enums;

namespace MELVANOR.Hardware.MotionControl.Abstractions;

/// <summary>
/// 运动控制系统接口
/// </summary>
public interface IMotionSystem
{
    /// <summary>获取线性轴</summary>
    ILinearAxis GetLinearAxis(AxisId axisId);

    /// <summary>获取旋转轴</summary>
    IRotaryAxis GetRotaryAxis(RotaryAxisId axisId);

    /// <summary>安全门</summary>
    ISafetyDoor SafetyDoor { get; }

    /// <summary>摇杆</summary>
    IJoystick Joystick { get; }

    /// <summary>轴复位</summary>
    IAxisReset AxisReset { get; }

    /// <summary>所有线性轴（只读）</summary>
    IReadOnlyDictionary<AxisId, ILinearAxis> LinearAxes { get; }

    /// <summary>所有旋转轴（只读）</summary>
    IReadOnlyDictionary<RotaryAxisId, IRotaryAxis> RotaryAxes { get; }

    /// <summary>轮询所有装置状态</summary>
    void UpdateAllStatus();
}
