namespace MELVANOR.Hardware.MotionControl.Abstractions.Enums;

/// <summary>
/// 旋转轴标识
/// </summary>
public enum RotaryAxisId
{
    /// <summary>探测器转动</summary>
    DetectorSwing = 0,

    /// <summary>样品旋转</summary>
    StageRotation,

    /// <summary>载物盒旋转</summary>
    FixtureRotation
}
