using Prism.Events;

namespace MELVANOR.Hardware.MotionControl.Abstractions.Events;

/// <summary>
/// 几何参数数据 | Geometry data
/// </summary>
public record GeometryData(double FOD, double FDD, double Magnification);

/// <summary>
/// 几何参数更新事件 | Geometry parameters updated event
/// </summary>
public class GeometryUpdatedEvent : PubSubEvent<GeometryData> { }
