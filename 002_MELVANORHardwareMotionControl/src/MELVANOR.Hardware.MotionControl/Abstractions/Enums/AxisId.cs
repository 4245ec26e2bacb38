namespace MELVANOR.Hardware.MotionControl.Abstractions.Enums;

/// <summary>
/// 运动轴标识
/// </summary>
public enum AxisId
{
    /// <summary>源Z轴</summary>
    SourceZ = 0,

    /// <summary>探测器Z轴</summary>
    DetectorZ,

    /// <summary>台面X轴</summary>
    StageX,

    /// <summary>台面Y轴</summary>
    StageY
}
