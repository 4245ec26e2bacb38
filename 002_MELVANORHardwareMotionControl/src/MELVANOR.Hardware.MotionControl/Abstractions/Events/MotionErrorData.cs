using MELVANOR.Hardware.MotionControl.Abstractions.Enums;

namespace MELVANOR.Hardware.MotionControl.Abstractions.Events;

/// <summary>
/// 运动轴错误事件数据
/// </summary>
public record MotionErrorData(AxisId AxisId, string ErrorMessage);
