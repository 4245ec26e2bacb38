/*
 * Gives linear axes a shared base: id and travel range are fixed at construction, position, status
 * and limit flags are settable only from derived classes, and all commands and the status refresh
 * are abstract, with ValidateTarget as the common range check.
 */
using MELVANOR.Hardware.MotionControl.Abstractions.Enums;

namespace MELVANOR.Hardware.MotionControl.Abstractions;

/// <summary>
/// 直线轴抽象基类 | Linear Axis Base Class
/// </summary>
public abstract class LinearAxisBase : ILinearAxis
{
    protected readonly AxisId _axisId;
    /// <summary>
    /// _min and _max bound ValidateTarget inclusively: with 0 and 500, targets 0 and 500 pass,
    /// 500.1 fails, and NaN fails both comparisons.
    /// </summary>
    protected readonly double _min;
    protected readonly double _max;
    protected readonly double _origin;

    /// <summary>
    /// min and max are not checked against each other; if min exceeds max, ValidateTarget rejects
    /// every target.
    /// </summary>
    protected LinearAxisBase(AxisId axisId, double min, double max, double origin)
    {
        _axisId = axisId;
        _min = min;
        _max = max;
        _origin = origin;
    }

    /// <inheritdoc/>
    public AxisId Id => _axisId;

    /// <inheritdoc/>
    public double ActualPosition { get; protected set; }

    /// <inheritdoc/>
    public AxisStatus Status { get; protected set; } = AxisStatus.Idle;

    /// <inheritdoc/>
    public bool PositiveLimitHit { get; protected set; }

    /// <inheritdoc/>
    public bool NegativeLimitHit { get; protected set; }

    /// <summary>
    /// 验证目标坐标是否在运动范围内 | Validate if target coordinate is within motion range
    /// </summary>
    public bool ValidateTarget(double target) => target >= _min && target <= _max;

    /// <inheritdoc/>
    public abstract MotionResult MoveToTarget(double target, double? speed = null);
    /// <inheritdoc/>
    public abstract MotionResult JogStart(bool positive);
    /// <inheritdoc/>
    public abstract MotionResult JogStop();
    /// <inheritdoc/>
    public abstract MotionResult Home();
    /// <inheritdoc/>
    public abstract MotionResult Stop();
    /// <inheritdoc/>
    public abstract MotionResult SetJogSpeed(double speedPercent);
    /// <inheritdoc/>
    public abstract void UpdateStatus();
}
