/*
 * Builds the motion system from configuration. Each linear and rotary axis present in the config
 * becomes a PLC-backed axis wired to its own fixed set of signal names, and the safety door,
 * joystick and reset helpers are always created. Every part shares the one signal service passed
 * in, so writes from any axis go through the same queue and all reads come from the same source.
 * Callers look axes up by id or through the read-only dictionaries, and UpdateAllStatus refreshes
 * every part's cached state in one pass.
 */
using System;
using System.Collections.Generic;
using MELVANOR.Hardware.MotionControl.Abstractions;
using MELVANOR.Hardware.MotionControl.Abstractions.Enums;
using MELVANOR.Hardware.MotionControl.Config;
using MELVANOR.Hardware.Plc.Abstractions;

namespace MELVANOR.Hardware.MotionControl.Implementations
{
    /// <summary>
    /// IMotionSystem 的 PLC 实现 — 从配置创建轴并桥接到 PLC 信号
    /// PLC implementation of IMotionSystem — creates axes from configuration and bridges to PLC signals
    /// </summary>
    public class PlcMotionSystem : IMotionSystem
    {
        /// <summary>
        /// Holds only the axes the config listed, so it contains between zero and four linear axes;
        /// the rotary dictionary holds between zero and three.
        /// </summary>
        private readonly Dictionary<AxisId, ILinearAxis> _linearAxes = new();
        private readonly Dictionary<RotaryAxisId, IRotaryAxis> _rotaryAxes = new();
        private readonly ISafetyDoor _safetyDoor;
        private readonly IJoystick _joystick;
        private readonly IAxisReset _axisReset;

        public PlcMotionSystem(MotionControlConfig config, ISignalDataService signalService)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (signalService == null) throw new ArgumentNullException(nameof(signalService));

            // An axis left out of the config is simply not created and no error is raised here.
            // The gap shows later as a KeyNotFoundException from GetLinearAxis.
            if (config.LinearAxes.TryGetValue(AxisId.SourceZ, out var srcZ))
                _linearAxes[AxisId.SourceZ] = new PlcLinearAxis(AxisId.SourceZ, srcZ.Min, srcZ.Max, srcZ.Origin, signalService,
                    "MC_SourceZ_Pos", "MC_SourceZ_Target", "MC_SourceZ_Speed",
                    "MC_SourceZ_JogPos", "MC_SourceZ_JogNeg", "MC_SourceZ_Home", "MC_SourceZ_Stop");

            if (config.LinearAxes.TryGetValue(AxisId.DetectorZ, out var detZ))
                _linearAxes[AxisId.DetectorZ] = new PlcLinearAxis(AxisId.DetectorZ, detZ.Min, detZ.Max, detZ.Origin, signalService,
                    "MC_DetZ_Pos", "MC_DetZ_Target", "MC_DetZ_Speed",
                    "MC_DetZ_JogPos", "MC_DetZ_JogNeg", "MC_DetZ_Home", "MC_DetZ_Stop");

            if (config.LinearAxes.TryGetValue(AxisId.StageX, out var stageX))
                _linearAxes[AxisId.StageX] = new PlcLinearAxis(AxisId.StageX, stageX.Min, stageX.Max, stageX.Origin, signalService,
                    "MC_StageX_Pos", "MC_StageX_Target", "MC_StageX_Speed",
                    "MC_StageX_JogPos", "MC_StageX_JogNeg", "MC_StageX_Home", "MC_StageX_Stop");

            if (config.LinearAxes.TryGetValue(AxisId.StageY, out var stageY))
                _linearAxes[AxisId.StageY] = new PlcLinearAxis(AxisId.StageY, stageY.Min, stageY.Max, stageY.Origin, signalService,
                    "MC_StageY_Pos", "MC_StageY_Target", "MC_StageY_Speed",
                    "MC_StageY_JogPos", "MC_StageY_JogNeg", "MC_StageY_Home", "MC_StageY_Stop");

            if (config.RotaryAxes.TryGetValue(RotaryAxisId.DetectorSwing, out var detSwing))
                _rotaryAxes[RotaryAxisId.DetectorSwing] = new PlcRotaryAxis(RotaryAxisId.DetectorSwing, detSwing.Min, detSwing.Max, detSwing.Enabled, signalService,
                    "MC_DetSwing_Angle", "MC_DetSwing_Target", "MC_DetSwing_Speed",
                    "MC_DetSwing_JogPos", "MC_DetSwing_JogNeg", "MC_DetSwing_Home", "MC_DetSwing_Stop");

            if (config.RotaryAxes.TryGetValue(RotaryAxisId.StageRotation, out var stageRot))
                _rotaryAxes[RotaryAxisId.StageRotation] = new PlcRotaryAxis(RotaryAxisId.StageRotation, stageRot.Min, stageRot.Max, stageRot.Enabled, signalService,
                    "MC_StageRot_Angle", "MC_StageRot_Target", "MC_StageRot_Speed",
                    "MC_StageRot_JogPos", "MC_StageRot_JogNeg", "MC_StageRot_Home", "MC_StageRot_Stop");

            if (config.RotaryAxes.TryGetValue(RotaryAxisId.FixtureRotation, out var fixRot))
                _rotaryAxes[RotaryAxisId.FixtureRotation] = new PlcRotaryAxis(RotaryAxisId.FixtureRotation, fixRot.Min, fixRot.Max, fixRot.Enabled, signalService,
                    "MC_FixRot_Angle", "MC_FixRot_Target", "MC_FixRot_Speed",
                    "MC_FixRot_JogPos", "MC_FixRot_JogNeg", "MC_FixRot_Home", "MC_FixRot_Stop");

            // These three are built whatever the config holds, so SafetyDoor, Joystick and
            // AxisReset are never null after construction.
            _safetyDoor = new PlcSafetyDoor(signalService);
            _joystick = new PlcJoystick(signalService);
            _axisReset = new PlcAxisReset(signalService);
        }

        public ISafetyDoor SafetyDoor => _safetyDoor;
        public IJoystick Joystick => _joystick;
        public IAxisReset AxisReset => _axisReset;
        public IReadOnlyDictionary<AxisId, ILinearAxis> LinearAxes => _linearAxes;
        public IReadOnlyDictionary<RotaryAxisId, IRotaryAxis> RotaryAxes => _rotaryAxes;

        public ILinearAxis GetLinearAxis(AxisId axisId)
        {
            // This throws rather than returning null, so callers that may face a missing axis
            // should check LinearAxes first.
            if (_linearAxes.TryGetValue(axisId, out var axis))
                return axis;
            throw new KeyNotFoundException($"未找到直线轴 {axisId} | Linear axis {axisId} not found");
        }

        public IRotaryAxis GetRotaryAxis(RotaryAxisId axisId)
        {
            if (_rotaryAxes.TryGetValue(axisId, out var axis))
                return axis;
            throw new KeyNotFoundException($"未找到旋转轴 {axisId} | Rotary axis {axisId} not found");
        }

        /// <summary>
        /// Each part reads its signals in turn: linear axes first, then rotary axes, then the door,
        /// joystick and reset bit. Within each group, dictionary enumeration decides the order.
        /// </summary>
        public void UpdateAllStatus()
        {
            foreach (var axis in _linearAxes.Values)
                axis.UpdateStatus();

            foreach (var axis in _rotaryAxes.Values)
                axis.UpdateStatus();

            _safetyDoor.UpdateStatus();
            _joystick.UpdateStatus();
            _axisReset.UpdateStatus();
        }
    }
}
