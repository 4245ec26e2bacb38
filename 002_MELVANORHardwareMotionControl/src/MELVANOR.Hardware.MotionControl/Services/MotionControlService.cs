/*
 * Accepts motion, jog, door, switch and geometry commands, checks each against the current axis or
 * door state and the configuration, then forwards it to the axis, door or signal objects, logs the
 * outcome and returns a MotionResult. A timer-driven poll, active between StartPolling and
 * StopPolling, refreshes the motion system, publishes the current FOD/FDD/magnification on every
 * tick and publishes change events by comparing values snapshotted before the refresh with those
 * after it. The geometry methods combine GeometryCalculator with the configured geometry origins
 * and offsets to compute geometry forward from axis positions and inverse axis targets from a
 * requested FOD/FDD, showing message boxes on failure or for confirmation. The axis and door
 * objects of the motion system are shared state, read by the poll and commanded by the public
 * methods.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using Prism.Events;
using MELVANOR.Common.Localization;
using MELVANOR.Common.Logging.Interfaces;
using MELVANOR.Hardware.MotionControl.Abstractions;
using MELVANOR.Hardware.MotionControl.Abstractions.Enums;
using MELVANOR.Hardware.MotionControl.Abstractions.Events;
using MELVANOR.Hardware.MotionControl.Config;
using MELVANOR.Hardware.Plc.Abstractions;

namespace MELVANOR.Hardware.MotionControl.Services
{
    /// <summary>
    /// 运动控制服务实现 | Motion control service implementation
    /// </summary>
    public class MotionControlService : IMotionControlService
    {
        #region Private Fields | 私有字段

        /// <summary>
        /// Source of every axis, the safety door and the joystick; the poll refreshes it and the
        /// command methods read Status, Enabled and positions from it, so command checks see the
        /// values from the most recent refresh.
        /// </summary>
        private readonly IMotionSystem _motionSystem;
        private readonly GeometryCalculator _geometryCalculator;
        /// <summary>
        /// Provides the default velocity for moves and jog-speed scaling, the poll interval,
        /// per-axis Min/Max limits, the linkage gate and all geometry constants.
        /// </summary>
        private readonly MotionControlConfig _config;
        /// <summary>
        /// Every status, geometry, door, interlock and joystick notification leaves the service
        /// through events obtained from this aggregator.
        /// </summary>
        private readonly IEventAggregator _eventAggregator;
        private readonly ILoggerService _logger;
        /// <summary>
        /// Only its IsConnected flag is consulted, as the gate at the top of each poll tick.
        /// </summary>
        private readonly IPlcService _plcService;
        /// <summary>
        /// Used for the two switch writes, which address PLC signals by name rather than going
        /// through the motion system.
        /// </summary>
        private readonly ISignalDataService _signalService;

        /// <summary>
        /// Null whenever polling is stopped; StartPolling replaces it and StopPolling clears it.
        /// </summary>
        private Timer? _pollingTimer;

        #endregion

        #region Constructors | 构造函数

        /// <summary>
        /// 初始化 MotionControlService 实例 | Initialize service instance
        /// </summary>
        /// <param name="motionSystem">运动系统 | Motion system</param>
        /// <param name="geometryCalculator">几何计算器 | Geometry calculator</param>
        /// <param name="config">运动控制配置 | Motion control config</param>
        /// <param name="eventAggregator">事件聚合器 | Event aggregator</param>
        /// <param name="logger">日志服务 | Logger service</param>
        /// <param name="plcService">PLC 通信服务 | PLC communication service</param>
        /// <param name="signalService">信号数据服务 | Signal data service</param>
        /// <exception cref="ArgumentNullException">
        /// motionSystem、geometryCalculator、config、eventAggregator、logger、plcService 或 signalService 为 null
        /// </exception>
        public MotionControlService(
            IMotionSystem motionSystem,
            GeometryCalculator geometryCalculator,
            MotionControlConfig config,
            IEventAggregator eventAggregator,
            ILoggerService logger,
            IPlcService plcService,
            ISignalDataService signalService)
        {
            // Every dependency is mandatory; a null argument throws ArgumentNullException naming
            // the parameter, so a constructed instance never holds a null field.
            _motionSystem = motionSystem ?? throw new ArgumentNullException(nameof(motionSystem));
            _geometryCalculator = geometryCalculator ?? throw new ArgumentNullException(nameof(geometryCalculator));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            // The stored logger is the one returned by ForModule for this type, not the injected
            // instance itself.
            _logger = (logger ?? throw new ArgumentNullException(nameof(logger)))
                .ForModule<MotionControlService>();
            _plcService = plcService ?? throw new ArgumentNullException(nameof(plcService));
            _signalService = signalService ?? throw new ArgumentNullException(nameof(signalService));
        }

        #endregion


        /// <summary>
        /// 安全执行方法包装器 | Safe execution wrapper
        /// </summary>
        private MotionResult SafeExecute(Func<MotionResult> action, string operationName)
        {
            // Turns any exception thrown by the delegate into a failed MotionResult, so callers
            // receive a result instead of an exception.
            try
            {
                return action();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "{Operation} 执行异常 | {Operation} execution error: {Message}",
                    operationName, operationName, ex.Message);
                // The failure message carries the operation name and the exception message, for
                // example an operation named "Home" failing with "timeout" yields "Home 异常:
                // timeout".
                return MotionResult.Fail($"{operationName} 异常: {ex.Message}");
            }
        }
        #region Polling Implementation | 轮询实现

        /// <summary>
        /// Counts consecutive failed poll ticks and also advances on skipped ticks once throttling
        /// starts; a successful tick resets it to zero.
        /// </summary>
        private int _pollErrorCount = 0;

        /// <summary>启动动态轮询 | Start dynamic polling</summary>
        public void StartPolling()
        {
            // Disposing any existing timer first means calling StartPolling twice leaves only one
            // active timer instead of two ticking callbacks.
            _pollingTimer?.Dispose();
            // A due time of 0 makes the first tick run immediately; later ticks follow every
            // PollingInterval milliseconds on a thread-pool thread, so all poll events are
            // published from that thread.
            _pollingTimer = new Timer(OnPollingTick, null, 0, _config.PollingInterval);

            _logger.Info("轮询已启动，周期={Interval}ms | Polling started, interval={Interval}ms",
                _config.PollingInterval);
        }

        /// <summary>停止轮询 | Stop polling</summary>
        public void StopPolling()
        {
            _pollingTimer?.Dispose();
            _pollingTimer = null;

            _logger.Info("轮询已停止 | Polling stopped");
        }

        /// <summary>轮询回调：读取数据、更新数据层、推送事件 | Polling tick: read data, update data layer, push events</summary>
        private void OnPollingTick(object? state)
        {
            // While the PLC is disconnected ticks return before reading anything, without touching
            // the error counter and without publishing any event.
            if (!_plcService.IsConnected) return;
            // After four or more consecutive failures each tick increments the counter and only
            // proceeds when it reaches a multiple of 50; for example at count 4 the ticks raise it
            // to 5, 6, … 49 and return, and the tick that raises it to 50 runs a poll.
            if (_pollErrorCount > 3 && (++_pollErrorCount % 50) != 0) return;

            try
            {
                // 记录旧状态 | Record old status
                var oldLinearStatus = new Dictionary<AxisId, AxisStatus>();
                // Statuses are copied before UpdateAllStatus because the refresh overwrites them;
                // without this snapshot the comparisons below would compare new values with
                // themselves and never report a change.
                foreach (var kvp in _motionSystem.LinearAxes)
                    oldLinearStatus[kvp.Key] = kvp.Value.Status;

                var oldRotaryStatus = new Dictionary<RotaryAxisId, AxisStatus>();
                foreach (var kvp in _motionSystem.RotaryAxes)
                    oldRotaryStatus[kvp.Key] = kvp.Value.Status;

                // Door status, interlock and joystick flags are snapshotted for the same reason as
                // the axis statuses.
                var oldDoorStatus = _motionSystem.SafetyDoor.Status;
                var oldDoorInterlocked = _motionSystem.SafetyDoor.IsInterlocked;
                var oldJoystickActive = _motionSystem.Joystick.IsJoystickActive;

                // 批量读取 | Batch read
                _motionSystem.UpdateAllStatus();

                // 计算几何量 | Calculate geometry
                var geometry = GetCurrentGeometry();
                // Geometry is computed from the freshly refreshed positions and published on every
                // tick, whether or not anything changed, so subscribers receive a steady stream at
                // the poll rate.
                _eventAggregator.GetEvent<GeometryUpdatedEvent>().Publish(
                    new GeometryData(geometry.fod, geometry.fdd, geometry.magnification));

                // 比较直线轴状态变化 | Compare linear axis status changes
                foreach (var kvp in _motionSystem.LinearAxes)
                {
                    // An axis with no snapshot entry gives no event; an event fires only when a
                    // previously seen axis changes status between two consecutive ticks.
                    if (oldLinearStatus.TryGetValue(kvp.Key, out var oldStatus) && oldStatus != kvp.Value.Status)
                    {
                        _eventAggregator.GetEvent<AxisStatusChangedEvent>().Publish(
                            new AxisStatusChangedData(kvp.Key, kvp.Value.Status));

                        // Entering Error or Alarm additionally raises MotionErrorEvent and an
                        // error log; other transitions only raise AxisStatusChangedEvent.
                        if (kvp.Value.Status is AxisStatus.Error or AxisStatus.Alarm)
                        {
                            _eventAggregator.GetEvent<MotionErrorEvent>().Publish(
                                new MotionErrorData(kvp.Key, $"直线轴 {kvp.Key} 状态变为 {kvp.Value.Status} | Linear axis {kvp.Key} status changed to {kvp.Value.Status}"));

                            _logger.Error(null!, "直线轴 {AxisId} 状态变为 {Status} | Linear axis {AxisId} status changed to {Status}",
                                kvp.Key, kvp.Value.Status);
                        }
                    }
                }

                // 比较旋转轴状态变化 | Compare rotary axis status changes
                foreach (var kvp in _motionSystem.RotaryAxes)
                {
                    // Rotary axes publish no events here; a transition into Error or Alarm is only
                    // logged.
                    if (oldRotaryStatus.TryGetValue(kvp.Key, out var oldStatus) && oldStatus != kvp.Value.Status)
                    {
                        if (kvp.Value.Status is AxisStatus.Error or AxisStatus.Alarm)
                        {
                            _logger.Error(null!, "旋转轴 {AxisId} 状态变为 {Status} | Rotary axis {AxisId} status changed to {Status}",
                                kvp.Key, kvp.Value.Status);
                        }
                    }
                }

                // 比较门状态变化 | Compare door status change
                if (oldDoorStatus != _motionSystem.SafetyDoor.Status)
                {
                    // The event carries the new door status read after the refresh, not the
                    // snapshot value.
                    _eventAggregator.GetEvent<DoorStatusChangedEvent>().Publish(_motionSystem.SafetyDoor.Status);
                }

                // 比较门联锁状态变化 | Compare door interlock status change
                if (oldDoorInterlocked != _motionSystem.SafetyDoor.IsInterlocked)
                {
                    // Interlock changes are both published and logged, whichever direction they
                    // go.
                    _eventAggregator.GetEvent<DoorInterlockChangedEvent>().Publish(_motionSystem.SafetyDoor.IsInterlocked);

                    _logger.Info("门联锁状态变化：{IsInterlocked} | Door interlock status changed: {IsInterlocked}",
                        _motionSystem.SafetyDoor.IsInterlocked);
                }

                // 比较摇杆激活状态变化 | Compare joystick active status change
                if (oldJoystickActive != _motionSystem.Joystick.IsJoystickActive)
                {
                    // Publishes the new joystick-active flag whenever it flips, in either
                    // direction.
                    _eventAggregator.GetEvent<JoystickActiveEvent>().Publish(_motionSystem.Joystick.IsJoystickActive);

                    _logger.Info("实体摇杆状态变化：{IsJoystickActive} | Physical joystick status changed: {IsJoystickActive}",
                        _motionSystem.Joystick.IsJoystickActive);
                }

                // Reaching this point means the whole tick succeeded, which clears throttling so
                // the next tick runs normally.
                _pollErrorCount = 0;
            }
            catch (Exception ex)
            {
                // Any exception in the snapshot, refresh, geometry or publishing steps lands here
                // and counts as one consecutive failure; the remaining comparisons of that tick
                // are skipped.
                _pollErrorCount++;
                // Logs on the first failure of a run and when the count is a multiple of 50;
                // counts 2 and 3 run unthrottled but are not logged.
                if (_pollErrorCount == 1 || _pollErrorCount % 50 == 0)
                    _logger.Error(ex, "轮询异常（第{Count}次）| Polling error (#{Count}): {Message}", _pollErrorCount, _pollErrorCount, ex.Message);
            }
        }

        #endregion

        #region Linear Axis Operations | 直线轴操作

        /// <inheritdoc />
        public MotionResult MoveToTarget(AxisId axisId, double target, double? speed = null)
        {
            // The Moving check uses the status from the last poll refresh, not a fresh read from
            // the axis.
            var axis = _motionSystem.GetLinearAxis(axisId);

            // 防止重复发送 move-to 命令导致 PLC 命令计数器多次递增 | Prevent duplicate move commands
            if (axis.Status == AxisStatus.Moving)
            {
                _logger.Warn("直线轴 {AxisId} 正在运动中，拒绝移动命令 | Linear axis {AxisId} is moving, move command rejected", axisId);
                return MotionResult.Fail($"直线轴 {axisId} 正在运动中，拒绝重复命令 | Linear axis {axisId} is moving, duplicate command rejected");
            }

            // When no speed is given the configured DefaultVelocity is used; an explicit speed is
            // passed through unchanged, with no range check in this method.
            var result = axis.MoveToTarget(target, speed ?? _config.DefaultVelocity);

            if (result.Success)
            {
                _logger.Info("直线轴 {AxisId} 移动命令已发送，目标位置={Target}mm | Linear axis {AxisId} move command sent, target={Target}mm",
                    axisId, target);
            }
            else
            {
                _logger.Warn("直线轴 {AxisId} 移动命令被拒绝：{Reason} | Linear axis {AxisId} move command rejected: {Reason}",
                    axisId, result.ErrorMessage);
            }

            return result;
        }

        /// <inheritdoc />
        public MotionResult MoveRotaryToTarget(RotaryAxisId axisId, double targetAngle, double? speed = null)
        {
            // Both the Enabled check and the Moving check below must pass before a command reaches
            // the axis; a disabled axis is reported as disabled even if it is also moving.
            var axis = _motionSystem.GetRotaryAxis(axisId);

            if (!axis.Enabled)
            {
                _logger.Warn("旋转轴 {AxisId} 已禁用，拒绝移动命令 | Rotary axis {AxisId} is disabled, move command rejected", axisId);
                return MotionResult.Fail($"旋转轴 {axisId} 已禁用 | Rotary axis {axisId} is disabled");
            }

            // 防止重复发送 move-to 命令导致 PLC 命令计数器多次递增 | Prevent duplicate move commands
            if (axis.Status == AxisStatus.Moving)
            {
                _logger.Warn("旋转轴 {AxisId} 正在运动中，拒绝移动命令 | Rotary axis {AxisId} is moving, move command rejected", axisId);
                return MotionResult.Fail($"旋转轴 {axisId} 正在运动中，拒绝重复命令 | Rotary axis {axisId} is moving, duplicate command rejected");
            }

            // Rotary moves fall back to the same DefaultVelocity as linear moves when no speed is
            // given.
            var result = axis.MoveToTarget(targetAngle, speed ?? _config.DefaultVelocity);

            if (result.Success)
            {
                _logger.Info("旋转轴 {AxisId} 移动命令已发送，目标角度={TargetAngle}° | Rotary axis {AxisId} move command sent, target={TargetAngle}°",
                    axisId, targetAngle);
            }
            else
            {
                _logger.Warn("旋转轴 {AxisId} 移动命令被拒绝：{Reason} | Rotary axis {AxisId} move command rejected: {Reason}",
                    axisId, result.ErrorMessage);
            }

            return result;
        }

        #endregion

        #region Multi-Axis / Safety Operations | 多轴/安全操作

        /// <inheritdoc />
        public MotionResult MoveAllToTarget(Dictionary<AxisId, double> targets)
        {
            // 输入防御性检查 | Input defensive check
            if (targets == null || targets.Count == 0)
            {
                // A null or empty dictionary is refused before any axis is looked up, so nothing
                // is commanded.
                _logger.Warn("多轴联动目标为空，拒绝命令 | Multi-axis targets empty, command rejected");
                return MotionResult.Fail("多轴联动目标为空 | Multi-axis targets empty");
            }

            // 先检查所有轴可用性 | Check all axes availability
            var errors = new List<string>();

            // Every target is checked and every problem collected before any command is sent, so
            // the returned message lists all failing axes rather than only the first.
            foreach (var kvp in targets)
            {
                var axis = _motionSystem.GetLinearAxis(kvp.Key);

                // 运动中检查 | Moving check
                if (axis.Status == AxisStatus.Moving)
                {
                    errors.Add($"直线轴 {kvp.Key} 正在运动中 | Linear axis {kvp.Key} is moving");
                    continue;
                }

                // 边界检查 | Boundary check
                if (_config.LinearAxes.TryGetValue(kvp.Key, out var axisConfig))
                {
                    // Limits are inclusive, so a target equal to Min or Max passes; an axis with
                    // no entry in _config.LinearAxes skips the range check. Example: DetectorZ
                    // range [0, 800] with target 900 adds one error and no axis moves.
                    if (kvp.Value < axisConfig.Min || kvp.Value > axisConfig.Max)
                    {
                        errors.Add($"直线轴 {kvp.Key} 目标位置 {kvp.Value} 超出范围 [{axisConfig.Min}, {axisConfig.Max}] | " +
                                  $"Linear axis {kvp.Key} target {kvp.Value} out of range [{axisConfig.Min}, {axisConfig.Max}]");
                        continue;
                    }
                }
            }

            // Errors are joined with "; " into one message; returning here guarantees no axis was
            // commanded when any check failed.
            if (errors.Count > 0)
            {
                var errorMessage = string.Join("; ", errors);
                _logger.Warn("多轴联动边界检查失败：{Errors} | Multi-axis boundary check failed: {Errors}", errorMessage);
                return MotionResult.Fail(errorMessage);
            }

            // 全部通过后触发移动 | Trigger move after all checks pass
            var startedAxes = new List<ILinearAxis>();
            // Commands are sent only after every check has passed; no speed argument is given
            // here, so _config.DefaultVelocity is not applied to these moves.
            foreach (var kvp in targets)
            {
                var axis = _motionSystem.GetLinearAxis(kvp.Key);
                // Successes are tracked so that a later rejection can stop axes already started
                // instead of leaving some axes moving toward their targets while others stay put.
                var moveResult = axis.MoveToTarget(kvp.Value);
                if (moveResult.Success)
                    startedAxes.Add(axis);
                else
                    errors.Add($"直线轴 {kvp.Key} 移动命令被拒绝：{moveResult.ErrorMessage} | Linear axis {kvp.Key} move command rejected: {moveResult.ErrorMessage}");
            }

            if (errors.Count > 0)
            {
                // 联动不完整：停止已启动的轴，免得单轴移动 | Linkage incomplete: stop the axes already started so none moves alone
                startedAxes.ForEach(a => a.Stop());
                var moveErrorMessage = string.Join("; ", errors);
                _logger.Warn("多轴联动移动命令失败：{Errors} | Multi-axis move command failed: {Errors}", moveErrorMessage);
                return MotionResult.Fail(moveErrorMessage);
            }

            // On success the log reports how many axes were commanded, which equals the number of
            // entries in targets.
            _logger.Info("多轴联动移动命令已发送，轴数={Count} | Multi-axis move command sent, axis count={Count}",
                targets.Count);

            return MotionResult.Ok();
        }

        /// <inheritdoc />
        public MotionResult StopAll()
        {
            // Stop is sent to every axis even after one fails, so a single failing axis does not
            // keep the others moving; failures are collected and reported together.
            var errors = new List<string>();

            // All linear axes are stopped with no status check, including idle ones.
            foreach (var kvp in _motionSystem.LinearAxes)
            {
                var stopResult = kvp.Value.Stop();
                if (!stopResult.Success)
                    errors.Add($"直线轴 {kvp.Key} 停止失败：{stopResult.ErrorMessage} | Linear axis {kvp.Key} stop failed: {stopResult.ErrorMessage}");
            }

            // Disabled rotary axes are skipped and never counted as failures.
            foreach (var kvp in _motionSystem.RotaryAxes)
            {
                if (kvp.Value.Enabled)
                {
                    var stopResult = kvp.Value.Stop();
                    if (!stopResult.Success)
                        errors.Add($"旋转轴 {kvp.Key} 停止失败：{stopResult.ErrorMessage} | Rotary axis {kvp.Key} stop failed: {stopResult.ErrorMessage}");
                }
            }

            // A Fail result here means at least one stop was rejected, while the other axes still
            // received their stop commands.
            if (errors.Count > 0)
            {
                var stopErrorMessage = string.Join("; ", errors);
                _logger.Warn("全部停止命令失败：{Errors} | Stop all command failed: {Errors}", stopErrorMessage);
                return MotionResult.Fail(stopErrorMessage);
            }

            _logger.Info("全部停止命令已发送 | Stop all command sent");
            return MotionResult.Ok();
        }

        /// <inheritdoc />
        public MotionResult HomeAll()
        {
            // Uses the same collect-and-continue pattern as StopAll: home is sent to every linear
            // axis and every enabled rotary axis, and any failures are reported together.
            var errors = new List<string>();

            // No Moving or Homing check is made before sending home commands.
            foreach (var kvp in _motionSystem.LinearAxes)
            {
                var homeResult = kvp.Value.Home();
                if (!homeResult.Success)
                    errors.Add($"直线轴 {kvp.Key} 回零失败：{homeResult.ErrorMessage} | Linear axis {kvp.Key} home failed: {homeResult.ErrorMessage}");
            }

            // Disabled rotary axes are neither homed nor reported as failures.
            foreach (var kvp in _motionSystem.RotaryAxes)
            {
                if (kvp.Value.Enabled)
                {
                    var homeResult = kvp.Value.Home();
                    if (!homeResult.Success)
                        errors.Add($"旋转轴 {kvp.Key} 回零失败：{homeResult.ErrorMessage} | Rotary axis {kvp.Key} home failed: {homeResult.ErrorMessage}");
                }
            }

            if (errors.Count > 0)
            {
                var homeErrorMessage = string.Join("; ", errors);
                _logger.Warn("全部回零命令失败：{Errors} | Home all command failed: {Errors}", homeErrorMessage);
                return MotionResult.Fail(homeErrorMessage);
            }

            _logger.Info("全部回零命令已发送 | Home all command sent");
            return MotionResult.Ok();
        }

        #endregion

        #region Jog Operations | 微动操作

        /// <inheritdoc />
        public MotionResult JogStart(AxisId axisId, bool positive)
        {
            // Linear jog has no Enabled check, unlike rotary jog.
            var axis = _motionSystem.GetLinearAxis(axisId);

            // Only Homing blocks a jog; a Moving status does not, unlike MoveToTarget.
            if (axis.Status == AxisStatus.Homing)
            {
                _logger.Warn("直线轴 {AxisId} 正在回零，拒绝 Jog 命令 | Linear axis {AxisId} is homing, jog command rejected",
                    axisId);
                return MotionResult.Fail($"直线轴 {axisId} 正在回零，拒绝 Jog 命令 | Linear axis {axisId} is homing, jog rejected");
            }

            // The direction flag selects the positive or negative direction; the log below
            // translates it to text only for display.
            var result = axis.JogStart(positive);

            if (result.Success)
            {
                var directionStr = positive ? "正向 | positive" : "反向 | negative";
                _logger.Info("直线轴 {AxisId} Jog 启动，方向={Direction} | Linear axis {AxisId} jog started, direction={Direction}",
                    axisId, directionStr);
            }
            else
            {
                _logger.Warn("直线轴 {AxisId} Jog 启动被拒绝：{Reason} | Linear axis {AxisId} jog start rejected: {Reason}",
                    axisId, result.ErrorMessage);
            }

            return result;
        }

        /// <inheritdoc />
        public MotionResult JogStop(AxisId axisId)
        {
            // Jog stop performs no status check and logs only successes; a rejected stop is
            // returned to the caller without a log entry.
            var axis = _motionSystem.GetLinearAxis(axisId);
            // Whether a stop is accepted when no jog is running is up to the axis.
            var result = axis.JogStop();

            if (result.Success)
            {
                _logger.Info("直线轴 {AxisId} Jog 已停止 | Linear axis {AxisId} jog stopped", axisId);
            }

            return result;
        }

        /// <inheritdoc />
        public MotionResult JogRotaryStart(RotaryAxisId axisId, bool positive)
        {
            // Disabled is checked before Homing, so a disabled axis that is homing is reported as
            // disabled.
            var axis = _motionSystem.GetRotaryAxis(axisId);

            if (!axis.Enabled)
            {
                _logger.Warn("旋转轴 {AxisId} 已禁用，拒绝 Jog 命令 | Rotary axis {AxisId} is disabled, jog command rejected", axisId);
                return MotionResult.Fail($"旋转轴 {axisId} 已禁用 | Rotary axis {axisId} is disabled");
            }

            if (axis.Status == AxisStatus.Homing)
            {
                _logger.Warn("旋转轴 {AxisId} 正在回零，拒绝 Jog 命令 | Rotary axis {AxisId} is homing, jog command rejected",
                    axisId);
                return MotionResult.Fail($"旋转轴 {axisId} 正在回零，拒绝 Jog 命令 | Rotary axis {axisId} is homing, jog rejected");
            }

            var result = axis.JogStart(positive);

            if (result.Success)
            {
                var directionStr = positive ? "正向 | positive" : "反向 | negative";
                _logger.Info("旋转轴 {AxisId} Jog 启动，方向={Direction} | Rotary axis {AxisId} jog started, direction={Direction}",
                    axisId, directionStr);
            }
            else
            {
                _logger.Warn("旋转轴 {AxisId} Jog 启动被拒绝：{Reason} | Rotary axis {AxisId} jog start rejected: {Reason}",
                    axisId, result.ErrorMessage);
            }

            return result;
        }

        /// <inheritdoc />
        public MotionResult JogRotaryStop(RotaryAxisId axisId)
        {
            // Unlike JogStop for linear axes, a disabled rotary axis refuses jog stop as well.
            var axis = _motionSystem.GetRotaryAxis(axisId);

            if (!axis.Enabled)
            {
                _logger.Warn("旋转轴 {AxisId} 已禁用，拒绝 Jog 停止命令 | Rotary axis {AxisId} is disabled, jog stop rejected", axisId);
                return MotionResult.Fail($"旋转轴 {axisId} 已禁用 | Rotary axis {axisId} is disabled");
            }

            // Failures are returned without a log entry, as in JogStop.
            var result = axis.JogStop();

            if (result.Success)
            {
                _logger.Info("旋转轴 {AxisId} Jog 已停止 | Rotary axis {AxisId} jog stopped", axisId);
            }

            return result;
        }

        /// <inheritdoc />
        /// <summary>设置直线轴 Jog 速度 | Set linear axis jog speed</summary>
        /// <param name="axisId">直线轴ID | Linear axis ID</param>
        /// <param name="speedPercent">速度百分比(0-100) | Speed percent (0-100)</param>
        /// <returns>操作结果 | Operation result</returns>
        public MotionResult SetJogSpeed(AxisId axisId, double speedPercent)
        {
            // No Enabled or status check is made for linear axes before setting jog speed.
            var axis = _motionSystem.GetLinearAxis(axisId);
            // Converts the percentage to an absolute speed relative to DefaultVelocity: with
            // DefaultVelocity 20 and 25 percent the axis receives 5. There is no clamp, so 150
            // gives 30 and a negative percentage gives a negative speed.
            double actualSpeed = _config.DefaultVelocity * speedPercent / 100.0;

            var result = axis.SetJogSpeed(actualSpeed);

            if (result.Success)
            {
                _logger.Debug("直线轴 {AxisId} Jog 速度已设置，百分比={SpeedPercent}%，实际速度={ActualSpeed} | Linear axis {AxisId} jog speed set, percent={SpeedPercent}%, actual={ActualSpeed}",
                    axisId, speedPercent, actualSpeed);
            }
            else
            {
                _logger.Warn("直线轴 {AxisId} 设置 Jog 速度被拒绝：{Reason} | Linear axis {AxisId} set jog speed rejected: {Reason}",
                    axisId, result.ErrorMessage);
            }

            return result;
        }

        /// <inheritdoc />
        /// <summary>设置旋转轴 Jog 速度 | Set rotary axis jog speed</summary>
        /// <param name="axisId">旋转轴ID | Rotary axis ID</param>
        /// <param name="speedPercent">速度百分比(0-100) | Speed percent (0-100)</param>
        /// <returns>操作结果 | Operation result</returns>
        public MotionResult SetJogRotarySpeed(RotaryAxisId axisId, double speedPercent)
        {
            // The Enabled check happens before any speed is calculated or sent.
            var axis = _motionSystem.GetRotaryAxis(axisId);

            if (!axis.Enabled)
            {
                _logger.Warn("旋转轴 {AxisId} 已禁用，拒绝设置 Jog 速度命令 | Rotary axis {AxisId} is disabled, set jog speed rejected", axisId);
                return MotionResult.Fail($"旋转轴 {axisId} 已禁用 | Rotary axis {axisId} is disabled");
            }
            // Rotary jog speed is scaled from the same linear DefaultVelocity; 50 percent of a
            // DefaultVelocity of 20 sends 10.
            double actualSpeed = _config.DefaultVelocity * speedPercent / 100.0;

            var result = axis.SetJogSpeed(actualSpeed);

            if (result.Success)
            {
                _logger.Debug("旋转轴 {AxisId} Jog 速度已设置，百分比={SpeedPercent}%，实际速度={ActualSpeed} | Rotary axis {AxisId} jog speed set, percent={SpeedPercent}%, actual={ActualSpeed}",
                    axisId, speedPercent, actualSpeed);
            }
            else
            {
                _logger.Warn("旋转轴 {AxisId} 设置 Jog 速度被拒绝：{Reason} | Rotary axis {AxisId} set jog speed rejected: {Reason}",
                    axisId, result.ErrorMessage);
            }

            return result;
        }
        #endregion

        #region Switch Operations | 开关操作

        /// <summary>设置射线源与探测器Z轴联动开关 | Set source-detector Z-axis linkage switch</summary>
        public MotionResult SetSourceDetectorZLinkage(bool enabled)
        {
            try
            {
                // The configuration gate applies to both directions: while linkage is disabled in
                // config, even a request to turn it off is refused.
                var linkageConfig = _config.SourceDetectorZLinkage;

                // 检查联动是否在配置中启用 | Check if linkage enabled in config
                if (!linkageConfig.Enabled)
                {
                    _logger.Warn("射线源与探测器Z轴联动未在配置中启用 | Source-Detector Z-axis linkage not enabled in config");
                    return MotionResult.Fail("射线源与探测器Z轴联动未启用 | Source-Detector Z-axis linkage not enabled");
                }

                // 写入联动使能寄存器 | Write linkage enable register
                var result = _signalService.EnqueueWrite("MC_SourceDetZ_Linkage_Enable", enabled);

                // Success means EnqueueWrite returned true for the named signal; this method does
                // not read the signal back.
                if (result)
                {
                    _logger.Info("射线源与探测器Z轴联动已{Enabled} | Source-Detector Z-axis linkage {Enabled}",
                        enabled ? "启用 | enabled" : "禁用 | disabled");
                }
                else
                {
                    _logger.Warn("射线源与探测器Z轴联动使能写入失败 | Source-Detector Z-axis linkage enable write failed");
                }

                // A false return becomes a generic failure message that carries no further detail.
                return result ? MotionResult.Ok() : MotionResult.Fail("联动使能写入失败 | Linkage enable write failed");
            }
            catch (Exception ex)
            {
                // Exceptions from the config access or the write are converted into a failed
                // result, so callers always receive a MotionResult.
                _logger.Error(ex, "射线源与探测器Z轴联动设置异常: {Message} | Source-Detector Z-axis linkage setting error: {Message}",
                    ex.Message);
                return MotionResult.Fail($"联动设置异常: {ex.Message}");
            }
        }

        /// <summary>设置虚拟摇杆使能开关 | Set virtual joystick enable switch</summary>
        public MotionResult SetVirtualJoystickEnable(bool enabled)
        {

            try
            {
                // 写入虚拟摇杆使能寄存器 | Write virtual joystick enable register
                var result = _signalService.EnqueueWrite("MC_VirtualJoystick_Enable", enabled);

                // Unlike the linkage switch there is no configuration gate, so any request is
                // forwarded to the signal service.
                if (result)
                {
                    _logger.Info("虚拟摇杆已{Enabled} | Virtual joystick {Enabled}",
                        enabled ? "启用 | enabled" : "禁用 | disabled");
                }
                else
                {
                    _logger.Warn("虚拟摇杆使能写入失败 | Virtual joystick enable write failed");
                }
                return result ? MotionResult.Ok() : MotionResult.Fail("虚拟摇杆使能写入失败 | Virtual joystick enable write failed");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "虚拟摇杆使能设置异常: {Message} | Virtual joystick enable setting error: {Message}",
                    ex.Message);
                return MotionResult.Fail($"虚拟摇杆使能设置异常: {ex.Message}");
            }
        }

        #endregion

        #region Door Operations | 门操作

        /// <inheritdoc />
        public MotionResult OpenDoor()
        {
            // The door state checked here is the one from the last poll refresh.
            var door = _motionSystem.SafetyDoor;

            // 防误操作：联锁检查 | Anti-misoperation: interlock check
            if (door.IsInterlocked)
            {
                _logger.Warn("联锁信号有效，禁止开门 | Interlock active, door open blocked");
                return MotionResult.Fail("联锁信号有效，禁止开门 | Interlock active, door open blocked");
            }

            // Opening is refused while the interlock is active; closing and stopping have no such
            // guard.
            var result = door.Open();

            // On success Opening is published at once, so subscribers see the transition before
            // the next poll; the poll later publishes the actual door status when it differs from
            // its own snapshot.
            if (result.Success)
            {
                // 立即更新状态 | Update status immediately
                _eventAggregator.GetEvent<DoorStatusChangedEvent>().Publish(DoorStatus.Opening);

                _logger.Info("开门命令已发送 | Open door command sent");
            }
            else
            {
                _logger.Warn("开门命令被拒绝：{Reason} | Open door command rejected: {Reason}", result.ErrorMessage);
            }

            return result;
        }

        /// <inheritdoc />
        public MotionResult CloseDoor()
        {
            var door = _motionSystem.SafetyDoor;
            // Closing performs no interlock or status check and publishes Closing immediately on
            // success, mirroring OpenDoor.
            var result = door.Close();

            if (result.Success)
            {
                // 立即更新状态 | Update status immediately
                _eventAggregator.GetEvent<DoorStatusChangedEvent>().Publish(DoorStatus.Closing);

                _logger.Info("关门命令已发送 | Close door command sent");
            }
            else
            {
                _logger.Warn("关门命令被拒绝：{Reason} | Close door command rejected: {Reason}", result.ErrorMessage);
            }

            return result;
        }

        /// <inheritdoc />
        public MotionResult StopDoor()
        {
            var door = _motionSystem.SafetyDoor;
            // Stopping publishes no event; subscribers learn the resulting status only from the
            // next poll that sees a change, and failures are returned without a log entry.
            var result = door.Stop();

            if (result.Success)
            {
                _logger.Info("停止门命令已发送 | Stop door command sent");
            }

            return result;
        }

        #endregion

        #region Geometry Operations | 几何操作

        /// <inheritdoc />
        public (double fod, double fdd, double magnification) GetCurrentGeometry()
        {
            // Both Z axes are read from their last refreshed ActualPosition, so the result lags
            // the hardware by up to one poll interval.
            var sourceZAxis = _motionSystem.GetLinearAxis(AxisId.SourceZ);
            var detectorZAxis = _motionSystem.GetLinearAxis(AxisId.DetectorZ);

            // 计算绝对位置 | Calculate absolute positions
            var sourceZAbs = _geometryCalculator.CalcAbsolutePosition(
                sourceZAxis.ActualPosition,
                _config.Geometry.SourceZOrigin);

            // Each relative axis position is converted to an absolute coordinate using its own
            // configured origin before any distance is computed.
            var detectorZAbs = _geometryCalculator.CalcAbsolutePosition(
                detectorZAxis.ActualPosition,
                _config.Geometry.DetectorZOrigin);

            // 获取摆动角度 | Get swing angle
            var swingAxis = _motionSystem.GetRotaryAxis(RotaryAxisId.DetectorSwing);
            // The current detector swing angle enters both distance calculations, so the geometry
            // depends on the rotary axis as well as the two Z axes.
            var swingAngle = swingAxis.ActualAngle;

            // 计算 FDD 和 FOD | Calculate FDD and FOD
            var fdd = _geometryCalculator.CalcFDD(
                sourceZAbs,
                detectorZAbs,
                _config.Geometry.SwingPivotOffset,
                swingAngle,
                _config.Geometry.SwingRadius);

            // FOD additionally uses the stage rotation centre Z; both FDD and FOD must be computed
            // first because magnification is derived from them.
            var fod = _geometryCalculator.CalcFOD(
                sourceZAbs,
                _config.Geometry.StageRotationCenterZ,
                detectorZAbs,
                _config.Geometry.SwingPivotOffset,
                swingAngle,
                _config.Geometry.SwingRadius);

            // Returned as a tuple in the order FOD, FDD, magnification, the same order the poll
            // uses to build GeometryData.
            var magnification = _geometryCalculator.CalcMagnification(fdd, fod);

            return (fod, fdd, magnification);
        }

        /// <inheritdoc />
        public MotionResult ApplyGeometry(double targetFOD, double targetFDD)
        {
            // 获取当前摆动角度（不由操作者修改）| Get current swing angle (not operator-adjustable)
            var currentSwingAxis = _motionSystem.GetRotaryAxis(RotaryAxisId.DetectorSwing);
            // The swing angle is held at its current value, so only SourceZ and DetectorZ are
            // solved for.
            var currentSwingAngle = currentSwingAxis.ActualAngle;

            // 执行几何反算 | Calculate axis targets from desired geometry
            var (sourceZAbs, detectorZAbs, error) = _geometryCalculator.CalcAxisTargets(
                targetFOD,
                targetFDD,
                _config.Geometry.StageRotationCenterZ,
                _config.Geometry.SourceZOrigin,
                _config.Geometry.DetectorZOrigin,
                _config.Geometry.SwingPivotOffset,
                currentSwingAngle,
                _config.Geometry.SwingRadius);

            // 反算失败 | Inverse failed
            if (error != null)
            {
                // An error from the inverse calculation stops the process before any bounds check
                // or move; the user sees a modal warning and the caller gets the same error text.
                _logger.Warn("几何反算失败：{Reason} | Geometry inverse failed: {Reason}", error);

                // MessageBox.Show is modal and blocks the calling thread until the user closes the
                // dialog.
                MessageBox.Show(
                    LocalizationHelper.Get("MC_GeometryCalcFailed", error),
                    LocalizationHelper.Get("MC_Geometry_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return MotionResult.Fail(error);
            }

            // 边界检查 | Boundary check
            var sourceZConfig = _config.LinearAxes[AxisId.SourceZ];
            // Both Z axes must have entries in _config.LinearAxes; their Min and Max bound the
            // computed targets.
            var detectorZConfig = _config.LinearAxes[AxisId.DetectorZ];

            // SourceZ/DetectorZ 已为轴实际位置（几何原点减绝对位置），直接做范围检查
            // SourceZ/DetectorZ are now actual axis positions (originZ - absolutePosition), check range directly
            var boundaryResult = _geometryCalculator.ValidateTargets(
                sourceZAbs,
                detectorZAbs,
                sourceZConfig.Min,
                sourceZConfig.Max,
                detectorZConfig.Min,
                detectorZConfig.Max);

            // A boundary failure is shown to the user and the validator's own result is returned
            // unchanged to the caller.
            if (!boundaryResult.Success)
            {
                _logger.Warn("几何反算边界检查失败：{Reason} | Geometry inverse boundary check failed: {Reason}",
                    boundaryResult.ErrorMessage);

                MessageBox.Show(
                    LocalizationHelper.Get("MC_GeometryCalcFailed", boundaryResult.ErrorMessage),
                    LocalizationHelper.Get("MC_Geometry_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return boundaryResult;
            }

            // 显示确认对话框 | Show confirmation dialog
            var confirmMessage = LocalizationHelper.Get("MC_GeometryConfirm", targetFOD, targetFDD, currentSwingAngle, sourceZAbs, detectorZAbs);

            // The dialog lists the requested FOD and FDD, the held swing angle and both computed
            // axis targets; any answer other than OK, including closing the dialog, cancels
            // without moving.
            var confirmResult = MessageBox.Show(confirmMessage,
                LocalizationHelper.Get("MC_Geometry_Title"), MessageBoxButton.OKCancel, MessageBoxImage.Question);

            // Cancellation returns a failed result with a localized message, so callers cannot
            // tell it from an error by the Success flag alone.
            if (confirmResult != MessageBoxResult.OK)
            {
                _logger.Info("用户取消几何反算移动 | User cancelled geometry inverse move");
                return MotionResult.Fail(LocalizationHelper.Get("MC_GeometryCancelled"));
            }

            // 执行联动移动 | Execute multi-axis move
            var targets = new Dictionary<AxisId, double>
            {
                { AxisId.SourceZ, sourceZAbs },
                { AxisId.DetectorZ, detectorZAbs }
            };

            // MoveAllToTarget checks the range and Moving status again and stops a partially
            // started pair, so the two Z axes are commanded together or not at all.
            var moveResult = MoveAllToTarget(targets);

            if (moveResult.Success)
            {
                _logger.Info("几何反算移动命令已发送，目标 FOD={TargetFOD}mm, FDD={TargetFDD}mm, 摆动角度={SwingAngle}° | Geometry inverse move sent, target FOD={TargetFOD}mm, FDD={TargetFDD}mm, swing={SwingAngle}°",
                    targetFOD, targetFDD, currentSwingAngle);
            }

            return moveResult;
        }

        /// <inheritdoc />
        public MotionResult ApplyGeometryByMagnification(double targetFOD, double magnification)
        {
            // 从放大倍率计算 FDD | Calculate FDD from magnification
            var targetFDD = magnification * targetFOD;

            // FDD is derived as magnification times FOD; for example M = 2 with FOD = 150 mm gives
            // FDD = 300 mm, and the pair then follows the full ApplyGeometry path including its
            // dialogs.
            _logger.Info("由放大倍率计算 FDD：M={Magnification}, FOD={FOD}mm, FDD={FDD}mm | Calculate FDD from magnification: M={Magnification}, FOD={FOD}mm, FDD={FDD}mm",
                magnification, targetFOD, targetFDD);

            // Reuse existing ApplyGeometry implementation | 复用现有的几何反算实现
            return ApplyGeometry(targetFOD, targetFDD);
        }

        /// <inheritdoc />
        public (double sourceZAbs, double detectorZAbs, string? error) CalculateGeometryTargets(
            double targetFOD,
            double targetFDD)
        {
            // 获取当前摆动角度 | Get current swing angle
            var currentSwingAxis = _motionSystem.GetRotaryAxis(RotaryAxisId.DetectorSwing);
            // Repeats the inverse calculation and bounds checks of ApplyGeometry, holding the
            // current swing angle, but asks for no confirmation and moves nothing.
            var currentSwingAngle = currentSwingAxis.ActualAngle;

            // 执行几何反算 | Calculate axis targets from desired geometry
            var (sourceZAbs, detectorZAbs, error) = _geometryCalculator.CalcAxisTargets(
                targetFOD,
                targetFDD,
                _config.Geometry.StageRotationCenterZ,
                _config.Geometry.SourceZOrigin,
                _config.Geometry.DetectorZOrigin,
                _config.Geometry.SwingPivotOffset,
                currentSwingAngle,
                _config.Geometry.SwingRadius);

            // 反算失败 | Inverse failed
            if (error != null)
            {
                _logger.Warn("几何反算失败：{Reason} | Geometry inverse failed: {Reason}", error);

                MessageBox.Show(
                    LocalizationHelper.Get("MC_GeometryCalcFailed", error),
                    LocalizationHelper.Get("MC_Geometry_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                // On failure both targets are returned as 0, so callers must inspect the error
                // element rather than the numbers, since 0 may otherwise look like a valid target.
                return (0, 0, error);
            }

            // 边界检查 | Boundary check
            var sourceZConfig = _config.LinearAxes[AxisId.SourceZ];
            var detectorZConfig = _config.LinearAxes[AxisId.DetectorZ];

            // The same Min/Max limits as ApplyGeometry apply, so a pair accepted here passes the
            // same boundary check in ApplyGeometry when the inputs and swing angle are unchanged.
            var boundaryResult = _geometryCalculator.ValidateTargets(
                sourceZAbs,
                detectorZAbs,
                sourceZConfig.Min,
                sourceZConfig.Max,
                detectorZConfig.Min,
                detectorZConfig.Max);

            if (!boundaryResult.Success)
            {
                _logger.Warn("几何反算边界检查失败：{Reason} | Geometry inverse boundary check failed: {Reason}",
                    boundaryResult.ErrorMessage);

                MessageBox.Show(
                    LocalizationHelper.Get("MC_GeometryCalcFailed", boundaryResult.ErrorMessage),
                    LocalizationHelper.Get("MC_Geometry_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                // A boundary failure also returns zeros together with the validator's error
                // message.
                return (0, 0, boundaryResult.ErrorMessage);
            }

            _logger.Info("几何反算计算完成，SourceZ={SourceZ}, DetectorZ={DetectorZ} | Geometry inverse calculated, SourceZ={SourceZ}, DetectorZ={DetectorZ}",
                sourceZAbs, detectorZAbs);

            // A null error marks success; the two values are the computed SourceZ and DetectorZ
            // targets that MoveAllToTarget would receive.
            return (sourceZAbs, detectorZAbs, null);
        }

        #endregion
    }
}
