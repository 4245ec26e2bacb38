/*
 * Carries one geometry apply request as seven read-only doubles, two Z targets and five actual
 * readings, fixed at construction and published to subscribers through a Prism PubSubEvent typed
 * on this data class.
 */
using Prism.Events;

namespace MELVANOR.Hardware.MotionControl.Abstractions.Events;

/// <summary>
/// 几何量应用请求数据 | Geometry apply request data
/// </summary>
public class GeometryApplyRequestData
{
    public double SourceZTarget { get; }
    public double DetectorZTarget { get; }
    public double StageXActual { get; }
    public double StageYActual { get; }
    public double DetSwingActual { get; }
    public double StageRotActual { get; }
    public double FixtureRotActual { get; }

    /// <summary>
    /// All seven parameters are doubles assigned in declaration order, so swapping two arguments at
    /// a call site still compiles.
    /// </summary>
    public GeometryApplyRequestData(
        double sourceZTarget,
        double detectorZTarget,
        double stageXActual,
        double stageYActual,
        double detSwingActual,
        double stageRotActual,
        double fixtureRotActual)
    {
        SourceZTarget = sourceZTarget;
        DetectorZTarget = detectorZTarget;
        StageXActual = stageXActual;
        StageYActual = stageYActual;
        DetSwingActual = detSwingActual;
        StageRotActual = stageRotActual;
        FixtureRotActual = fixtureRotActual;
    }
}

/// <summary>
/// 几何量应用请求事件 | Geometry apply request event
/// </summary>
public class GeometryApplyRequestEvent : PubSubEvent<GeometryApplyRequestData> { }
