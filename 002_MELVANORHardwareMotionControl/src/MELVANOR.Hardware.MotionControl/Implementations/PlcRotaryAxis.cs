/*
 * Drives one rotary axis by queuing writes to named PLC signals and reading its angle back from
 * one signal. Every command first checks that the axis is enabled, then queues its writes and sets
 * Status right away without waiting for the PLC. UpdateStatus has to be polled to refresh
 * ActualAngle and to return Moving or Homing to Idle once the angle is within tolerance of the
 * stored target. Jog commands never change Status.
 */
using MELVANOR.Hardware.MotionControl.Abstractions;
using MELVANOR.Hardware.MotionControl.Abstractions.Enums;
using MELVANOR.Hardware.Plc.Abstractions;

namespace MELVANOR.Hardware.MotionControl.Implementations;

/// <summary>
/// 基于 PLC 的旋转轴实现 | PLC-based Rotary Axis Implementation
/// </summary>
public class PlcRotaryAxis : RotaryAxisBase
{
    private readonly ISignalDataService _signalService;
    private readonly string _readSignal;    // 角位置读取信号 | Angle position read signal
    private readonly string _writeSignal;   // 角位置写入信号 | Angle position write signal
    private readonly string _speedSignal;   // 速度写入信号 | Speed write signal
    private readonly string _jogPosSignal;  // Jog正向信号 | Jog positive signal
    private readonly string _jogNegSignal;  // Jog反向信号 | Jog negative signal
    private readonly string _homeSignal;    // 回零信号 | Home signal
    private readonly string _stopSignal;    // 停止信号 | Stop signal
    /// <summary>
    /// An absolute difference in the same units as the angles; for example, with a target of 90 a
    /// reading of 89.995 differs by 0.005, so the axis is in position.
    /// </summary>
    private const double InPositionTolerance = 0.01;  // 到位判定容差 | Tolerance within which a move or homing counts as done
    /// <summary>
    /// Set by MoveToTarget and Home, and compared against the read angle in UpdateStatus.
    /// </summary>
    private double _targetAngle;            // 当前运动的终点（回零为 0）| End point of the current move (0 when homing)

    public PlcRotaryAxis(
        RotaryAxisId axisId,
        double minAngle,
        double maxAngle,
        bool enabled,
        ISignalDataService signalService,
        string readSignal,
        string writeSignal,
        string speedSignal,
        string jogPosSignal,
        string jogNegSignal,
        string homeSignal,
        string stopSignal)
        : base(axisId, minAngle, maxAngle, enabled)
    {
        // Only the service is null-checked; signal names are stored exactly as given.
        _signalService = signalService ?? throw new ArgumentNullException(nameof(signalService));
        _readSignal = readSignal;
        _writeSignal = writeSignal;
        _speedSignal = speedSignal;
        _jogPosSignal = jogPosSignal;
        _jogNegSignal = jogNegSignal;
        _homeSignal = homeSignal;
        _stopSignal = stopSignal;
    }

    /// <inheritdoc/>
    public override MotionResult MoveToTarget(double targetAngle, double? speed = null)
    {
        if (!_enabled) return MotionResult.Fail($"旋转轴 {_axisId} 已禁用，拒绝移动命令");
        if (!ValidateTarget(targetAngle)) return MotionResult.Fail($"目标角度 {targetAngle} 超出范围 [{_minAngle}, {_maxAngle}]");
        // Only Moving blocks a new move; a move issued while homing replaces the zero target and
        // sets Moving.
        if (Status == AxisStatus.Moving) return MotionResult.Fail($"旋转轴 {_axisId} 正在运动中，拒绝重复命令");

        // With no speed given, nothing is written to the speed signal, which SetJogSpeed also
        // writes.
        if (speed.HasValue)
            _signalService.EnqueueWrite(_speedSignal, (float)speed.Value);
        // Angles are narrowed to float, the same type UpdateStatus reads back.
        _signalService.EnqueueWrite(_writeSignal, (float)targetAngle);
        _targetAngle = targetAngle;
        Status = AxisStatus.Moving;
        return MotionResult.Ok();
    }

    /// <inheritdoc/>
    public override MotionResult JogStart(bool positive)
    {
        if (!_enabled) return MotionResult.Fail($"旋转轴 {_axisId} 已禁用，拒绝 Jog 命令");
        if (Status == AxisStatus.Homing) return MotionResult.Fail($"旋转轴 {_axisId} 正在回零，拒绝 Jog 命令");

        // Status is left unchanged, so UpdateStatus does not track a jog as motion.
        _signalService.EnqueueWrite(positive ? _jogPosSignal : _jogNegSignal, true);
        return MotionResult.Ok();
    }

    /// <inheritdoc/>
    public override MotionResult JogStop()
    {
        if (!_enabled) return MotionResult.Fail($"旋转轴 {_axisId} 已禁用，拒绝 Jog 停止命令");

        // Both directions are cleared, so the caller need not know which jog was started.
        _signalService.EnqueueWrite(_jogPosSignal, false);
        _signalService.EnqueueWrite(_jogNegSignal, false);
        return MotionResult.Ok();
    }

    /// <inheritdoc/>
    public override MotionResult Home()
    {
        if (!_enabled) return MotionResult.Fail($"旋转轴 {_axisId} 已禁用，拒绝回零命令");

        // With a target of 0, homing ends in UpdateStatus once the read angle is within 0.01 of
        // zero.
        _signalService.EnqueueWrite(_homeSignal, true);
        _targetAngle = 0;
        Status = AxisStatus.Homing;
        return MotionResult.Ok();
    }

    /// <inheritdoc/>
    public override MotionResult Stop()
    {
        if (!_enabled) return MotionResult.Fail($"旋转轴 {_axisId} 已禁用，拒绝停止命令");

        // Status becomes Idle at once, and the stop signal is written true but not reset here.
        _signalService.EnqueueWrite(_stopSignal, true);
        Status = AxisStatus.Idle;
        return MotionResult.Ok();
    }

    /// <inheritdoc/>
    public override MotionResult SetJogSpeed(double speedPercent)
    {
        if (!_enabled) return MotionResult.Fail($"旋转轴 {_axisId} 已禁用，拒绝设置 Jog 速度命令");

        _signalService.EnqueueWrite(_speedSignal, (float)speedPercent);
        return MotionResult.Ok();
    }

    /// <inheritdoc/>
    public override void UpdateStatus()
    {
        // A disabled axis keeps its last ActualAngle and Status.
        if (!_enabled) return;

        ActualAngle = _signalService.GetValueByName<float>(_readSignal);
        // For example, with a target of 45 and a reading of 44.992, the difference is 0.008, which
        // is within 0.01, so Status returns to Idle.
        if (Status is AxisStatus.Moving or AxisStatus.Homing && Math.Abs(ActualAngle - _targetAngle) <= InPositionTolerance)
            Status = AxisStatus.Idle;
    }
}
