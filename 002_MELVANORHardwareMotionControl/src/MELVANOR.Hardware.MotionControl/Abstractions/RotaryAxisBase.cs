/*
 * Gives rotary axes a shared base: id, angle range and an enabled flag are fixed at construction,
 * ActualAngle and Status are settable only from derived classes, and all commands and the status
 * refresh are abstract, with ValidateTarget as the common inclusive range check.
 */
using MELVANOR.Hardware.MotionControl.Abstractions.Enums;

namespace MELVANOR.Hardware.MotionControl.Abstractions;

/// <summary>
/// 旋转轴抽象基类 | Rotary Axis Base Class
/// </summary>
public abstract class RotaryAxisBase : IRotaryAxis
{
    protected readonly RotaryAxisId _axisId;
    /// <summary>
    /// _minAngle and _maxAngle bound ValidateTarget inclusively: with -180 and 180, a target of 180
    /// passes, 180.5 fails, and NaN fails.
    /// </summary>
    protected readonly double _minAngle;
    protected readonly double _maxAngle;
    /// <summary>
    /// Readonly, so enabling or disabling an axis means building a new instance.
    /// </summary>
    protected readonly bool _enabled;

    protected RotaryAxisBase(RotaryAxisId axisId, double minAngle, double maxAngle, bool enabled)
    {
        _axisId = axisId;
        _minAngle = minAngle;
        _maxAngle = maxAngle;
        _enabled = enabled;
    }

    /// <inheritdoc/>
    public RotaryAxisId Id => _axisId;

    /// <inheritdoc/>
    public double ActualAngle { get; protected set; }

    /// <inheritdoc/>
    public AxisStatus Status { get; protected set; } = AxisStatus.Idle;

    /// <inheritdoc/>
    public bool Enabled => _enabled;

    /// <summary>
    /// 验证目标角度是否在允许范围内 | Validate if target angle is within allowed range
    /// </summary>
    public bool ValidateTarget(double targetAngle) => targetAngle >= _minAngle && targetAngle <= _maxAngle;

    /// <inheritdoc/>
    public abstract MotionResult MoveToTarget(double targetAngle, double? speed = null);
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
