namespace MELVANOR.Hardware.MotionControl.Abstractions.Enums;

/// <summary>
/// 运动轴状态
/// </summary>
public enum AxisStatus
{
    /// <summary>静止</summary>
    Idle = 0,

    /// <summary>运行中</summary>
    Moving,

    /// <summary>回零中</summary>
    Homing,

    /// <summary>错误</summary>
    Error,

    /// <summary>报警</summary>
    Alarm
}
