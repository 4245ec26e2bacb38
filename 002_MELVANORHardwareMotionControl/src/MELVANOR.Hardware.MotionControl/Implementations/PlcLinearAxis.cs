/*
 * Drives one linear axis through named PLC signals. Every command is only queued as a write on the
 * signal service, and the axis learns its progress only when UpdateStatus reads back position and
 * limit signals. MoveToTarget and Home record a target and enter Moving or Homing. A later
 * UpdateStatus returns the axis to Idle once the read position is within 0.01 of that target, and
 * sets Alarm whenever either limit reads true, so UpdateStatus must be polled for status to change
 * after a command.
 */
using System;
using MELVANOR.Hardware.MotionControl.Abstractions;
using MELVANOR.Hardware.MotionControl.Abstractions.Enums;
using MELVANOR.Hardware.Plc.Abstractions;

namespace MELVANOR.Hardware.MotionControl.Implementations
{
    /// <summary>
    /// 直线轴的 PLC 实现
    /// PLC implementation of a linear axis
    /// </summary>
    public class PlcLinearAxis : LinearAxisBase
    {
        private readonly ISignalDataService _signalService;
        private readonly string _readSignal;
        private readonly string _writeSignal;
        private readonly string _speedSignal;
        private readonly string _jogPosSignal;
        private readonly string _jogNegSignal;
        private readonly string _homeSignal;
        private readonly string _stopSignal;
        private readonly string _limitPosSignal;
        private readonly string _limitNegSignal;

        // 到位判定容差 | Tolerance within which a move or homing counts as done
        private const double InPositionTolerance = 0.01;

        // 当前运动的终点（回零为 0）| End point of the current move (0 when homing)
        private double _target;

        public PlcLinearAxis(
            AxisId axisId,
            double min,
            double max,
            double origin,
            ISignalDataService signalService,
            string readSignal,
            string writeSignal,
            string speedSignal,
            string jogPosSignal,
            string jogNegSignal,
            string homeSignal,
            string stopSignal)
            : base(axisId, min, max, origin)
        {
            _signalService = signalService ?? throw new ArgumentNullException(nameof(signalService));
            _readSignal = readSignal;
            _writeSignal = writeSignal;
            _speedSignal = speedSignal;
            _jogPosSignal = jogPosSignal;
            _jogNegSignal = jogNegSignal;
            _homeSignal = homeSignal;
            _stopSignal = stopSignal;
            // Limit signal names are built from the axis id's text rather than passed in, so an id
            // that renders as X reads MC_X_LimitPos.
            _limitPosSignal = $"MC_{axisId}_LimitPos";
            _limitNegSignal = $"MC_{axisId}_LimitNeg";
        }

        public override MotionResult MoveToTarget(double target, double? speed = null)
        {
            if (!ValidateTarget(target))
                return MotionResult.Fail($"目标位置 {target} 超出范围 [{_min}, {_max}]");

            // Only Moving blocks a new move, after the range check; an axis in Homing or Alarm
            // accepts one.
            if (Status == AxisStatus.Moving)
                return MotionResult.Fail($"轴 {_axisId} 正在运动中，拒绝重复命令");

            // Speed is queued before the target. Without a speed, the PLC keeps the last value on
            // this signal, which may be one written by SetJogSpeed, since both use the same
            // signal.
            if (speed.HasValue)
                _signalService.EnqueueWrite(_speedSignal, (float)speed.Value);

            _signalService.EnqueueWrite(_writeSignal, (float)target);
            _target = target;
            Status = AxisStatus.Moving;
            return MotionResult.Ok();
        }

        public override MotionResult JogStart(bool positive)
        {
            if (Status == AxisStatus.Homing)
                return MotionResult.Fail($"轴 {_axisId} 正在回零，拒绝 Jog 命令");

            var signal = positive ? _jogPosSignal : _jogNegSignal;
            _signalService.EnqueueWrite(signal, true);
            return MotionResult.Ok();
        }

        public override MotionResult JogStop()
        {
            // Both directions are cleared, so stopping works without knowing which jog was
            // started.
            _signalService.EnqueueWrite(_jogPosSignal, false);
            _signalService.EnqueueWrite(_jogNegSignal, false);
            return MotionResult.Ok();
        }

        public override MotionResult Home()
        {
            _signalService.EnqueueWrite(_homeSignal, true);
            _target = 0;
            Status = AxisStatus.Homing;
            return MotionResult.Ok();
        }

        public override MotionResult Stop()
        {
            _signalService.EnqueueWrite(_stopSignal, true);
            // Status becomes Idle as soon as the stop is queued, not when the PLC confirms it.
            Status = AxisStatus.Idle;
            return MotionResult.Ok();
        }

        public override MotionResult SetJogSpeed(double speedPercent)
        {
            _signalService.EnqueueWrite(_speedSignal, (float)speedPercent);
            return MotionResult.Ok();
        }

        public override void UpdateStatus()
        {
            ActualPosition = _signalService.GetValueByName<float>(_readSignal);
            // Arrival example: with target 50, a read of 49.995 differs by 0.005 and gives Idle,
            // while 49.98 stays Moving.
            if (Status is AxisStatus.Moving or AxisStatus.Homing && Math.Abs(ActualPosition - _target) <= InPositionTolerance)
                Status = AxisStatus.Idle;

            // If a limit read throws, the flag keeps its previous value.
            try { PositiveLimitHit = _signalService.GetValueByName<bool>(_limitPosSignal); }
            catch { /* 限位信号可能不可用 | Limit signal may not be available */ }

            try { NegativeLimitHit = _signalService.GetValueByName<bool>(_limitNegSignal); }
            catch { /* 限位信号可能不可用 | Limit signal may not be available */ }

            // This runs after the arrival check and on every poll, so a hit limit overrides the
            // Idle just set and forces Alarm even on an idle axis.
            if (PositiveLimitHit || NegativeLimitHit)
                Status = AxisStatus.Alarm;
        }
    }
}
