using System;
using System.Collections.Generic;
using System.Windows;
using MELVANOR.Common.Controls;
using MELVANOR.Common.Localization;
using MELVANOR.Common.Logging.Interfaces;
using Prism.Commands;
using MELVANOR.Hardware.MotionControl.Abstractions;
using MELVANOR.Hardware.MotionControl.Abstractions.Enums;
using MELVANOR.Hardware.MotionControl.Abstractions.Events;
using MELVANOR.Hardware.MotionControl.Config;
using MELVANOR.Hardware.MotionControl.Services;
using MELVANOR.Hardware.Plc.Abstractions;
using Prism.Events;
using Prism.Mvvm;

namespace MELVANOR.Hardware.MotionControl.ViewModels
{
    /// <summary>
    /// View model for the axis control page.
    /// Subscribes to GeometryUpdatedEvent and AxisStatusChangedEvent for real-time position display.
    /// Provides joystick output handlers with axis switching logic (dual-joystick and single-joystick mode).
    /// Provides confirm/cancel methods for target position input.
    /// Provides save/restore/step operations.
    /// Provides SZDZ linkage PLC communication.
    /// Provides swap mouse buttons toggle.
    /// </summary>
    public class AxisControlViewModel : BindableBase
    {
        private readonly IMotionControlService _motionControlService;
        private readonly IMotionSystem _motionSystem;
        private readonly IEventAggregator _eventAggregator;
        private readonly MotionControlConfig _config;
        private readonly IPlcService _plcService;
        private readonly ILoggerService _logger;

        // Axis jog state tracking (keyed by axis)
        private readonly Dictionary<AxisId, bool> _linearJogActive = new Dictionary<AxisId, bool>();
        private readonly Dictionary<RotaryAxisId, bool> _rotaryJogActive = new Dictionary<RotaryAxisId, bool>();

        // Editing state flags (keyed by property name)
        private readonly Dictionary<string, bool> _editingFlags = new Dictionary<string, bool>();

        // Saved positions for restore
        private SavedPositions _savedPositions;

        /// <summary>
        /// Constructor.
        /// Subscribes to all relevant events and initializes view properties.
        /// </summary>
        /// <param name="motionControlService">The motion control service.</param>
        /// <param name="motionSystem">The motion system facade.</param>
        /// <param name="eventAggregator">The event aggregator.</param>
        /// <param name="config">The motion control configuration.</param>
        /// <param name="plcService">The PLC service for connection status.</param>
        /// <param name="logger">The logger service instance.</param>
        public AxisControlViewModel(
            IMotionControlService motionControlService,
            IMotionSystem motionSystem,
            IEventAggregator eventAggregator,
            MotionControlConfig config,
            IPlcService plcService,
            ILoggerService logger)
        {
            _motionControlService = motionControlService ?? throw new ArgumentNullException(nameof(motionControlService));
            _motionSystem = motionSystem ?? throw new ArgumentNullException(nameof(motionSystem));
_eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _plcService = plcService ?? throw new ArgumentNullException(nameof(plcService));
            _logger = (logger ?? throw new ArgumentNullException(nameof(logger)))
                .ForModule<AxisControlViewModel>();

            // Subscribe to PLC connection changes
            _plcService.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(IPlcService.IsConnected))
                    OnPlcConnectionChanged();
            };

            // Compute rotation axis visibility from config
            DetectorSwingVisibility = _config.RotaryAxes.ContainsKey(RotaryAxisId.DetectorSwing) &&
                _config.RotaryAxes[RotaryAxisId.DetectorSwing].Enabled
                ? Visibility.Visible : Visibility.Collapsed;

            StageRotationVisibility = _config.RotaryAxes.ContainsKey(RotaryAxisId.StageRotation) &&
                _config.RotaryAxes[RotaryAxisId.StageRotation].Enabled
                ? Visibility.Visible : Visibility.Collapsed;

            FixtureRotationVisibility = _config.RotaryAxes.ContainsKey(RotaryAxisId.FixtureRotation) &&
                _config.RotaryAxes[RotaryAxisId.FixtureRotation].Enabled
                ? Visibility.Visible : Visibility.Collapsed;

            // Initialize commands
            ToggleEnableCommand = new DelegateCommand(
                ExecuteToggleEnable,
                () => IsPlcConnected);
            // This command has no CanExecute predicate, because swapping buttons is frontend-only
            // and works without a PLC connection.
            ToggleSwapMouseButtonsCommand = new DelegateCommand(ExecuteToggleSwapMouseButtons);
            SavePositionsCommand = new DelegateCommand(
                ExecuteSavePositions,
                () => IsPlcConnected);
            // Restore needs both a saved snapshot and a PLC connection. Save raises
            // CanExecuteChanged on it for that reason.
            RestorePositionsCommand = new DelegateCommand(
                ExecuteRestorePositions,
                () => _savedPositions != null && IsPlcConnected);

            SZDZLockCommand = new DelegateCommand(
                () => SafeRun(() => ExecuteSZDZLock()),
                () => IsPlcConnected);

            // Initialize axis jog state
            foreach (AxisId axis in Enum.GetValues(typeof(AxisId)))
            {
                _linearJogActive[axis] = false;
            }
            foreach (RotaryAxisId axis in Enum.GetValues(typeof(RotaryAxisId)))
            {
                _rotaryJogActive[axis] = false;
            }

            // Initialize PLC connection status
            _isPlcConnected = _plcService.IsConnected;

            // Subscribe to events
            _eventAggregator.GetEvent<GeometryUpdatedEvent>()
                .Subscribe(OnGeometryUpdated, ThreadOption.UIThread);

            _eventAggregator.GetEvent<AxisStatusChangedEvent>()
                .Subscribe(OnAxisStatusChanged, ThreadOption.UIThread);

            _eventAggregator.GetEvent<JoystickActiveEvent>()
                .Subscribe(OnJoystickActiveChanged, ThreadOption.UIThread);

            // Initialize with current position
            try
            {
                StageXPosition = _motionSystem.GetLinearAxis(AxisId.StageX).ActualPosition;
                StageYPosition = _motionSystem.GetLinearAxis(AxisId.StageY).ActualPosition;
                SourceZPosition = _motionSystem.GetLinearAxis(AxisId.SourceZ).ActualPosition;
                DetectorZPosition = _motionSystem.GetLinearAxis(AxisId.DetectorZ).ActualPosition;
                DetectorSwingAngle = _motionSystem.GetRotaryAxis(RotaryAxisId.DetectorSwing).ActualAngle;
                StageRotationAngle = _motionSystem.GetRotaryAxis(RotaryAxisId.StageRotation).ActualAngle;
                FixtureRotationAngle = _motionSystem.GetRotaryAxis(RotaryAxisId.FixtureRotation).ActualAngle;
            }
            catch
            {
                // Ignore initialization errors
            }
        }

        #region Joystick Properties

        private double _dualJoystickOutputX;
        /// <summary>
        /// X-axis output from the dual joystick (-1 to +1).
        /// </summary>
        public double DualJoystickOutputX
        {
            get => _dualJoystickOutputX;
            // HandleDualJoystickOutput runs only when the value actually changes. Resending the
            // same output does not resend the jog speed.
            set { if (SetProperty(ref _dualJoystickOutputX, value)) HandleDualJoystickOutput(); }
        }

        private double _dualJoystickOutputY;
        /// <summary>
        /// Y-axis output from the dual joystick (-1 to +1).
        /// </summary>
        public double DualJoystickOutputY
        {
            get => _dualJoystickOutputY;
            set
            {
                if (SetProperty(ref _dualJoystickOutputY, value))
                {
                    HandleDualJoystickOutput();
                }
            }
        }

        private MouseButtonType _dualJoystickActiveButton;
        /// <summary>
        /// Currently active mouse button on the dual joystick.
        /// </summary>
        public MouseButtonType DualJoystickActiveButton
        {
            get => _dualJoystickActiveButton;
            set
            {
                // The old value must be read before SetProperty overwrites the field. It lets the
                // stop fire only on the transition from a pressed button to None.
                var oldValue = _dualJoystickActiveButton;
                if (SetProperty(ref _dualJoystickActiveButton, value))
                {
                    // When button is released, stop all jog axes on this joystick
                    if (value == MouseButtonType.None && oldValue != MouseButtonType.None)
                    {
                        StopDualJoystickAxes();
                    }
                }
            }
        }

        private double _singleJoystickOutputY;
        /// <summary>
        /// Y-axis output from the single joystick (-1 to +1).
        /// </summary>
        public double SingleJoystickOutputY
        {
            get => _singleJoystickOutputY;
            set
            {
                if (SetProperty(ref _singleJoystickOutputY, value))
                {
                    HandleSingleJoystickOutput();
                }
            }
        }

        private MouseButtonType _singleJoystickActiveButton;
        /// <summary>
        /// Currently active mouse button on the single joystick.
        /// </summary>
        public MouseButtonType SingleJoystickActiveButton
        {
            get => _singleJoystickActiveButton;
            set
            {
                // As with the dual joystick, the old value must be captured before SetProperty.
                // The stop fires only when a held button is released.
                var oldValue = _singleJoystickActiveButton;
                if (SetProperty(ref _singleJoystickActiveButton, value))
                {
                    if (value == MouseButtonType.None && oldValue != MouseButtonType.None)
                    {
                        StopSingleJoystickAxes();
                    }
                }
            }
        }

        #endregion

        #region Position Properties

        private double _stageXPosition;
        /// <summary>
        /// Current StageX position display value.
        /// </summary>
        public double StageXPosition
        {
            get => _stageXPosition;
            set => SetProperty(ref _stageXPosition, value);
        }

        private double _stageYPosition;
        /// <summary>
        /// Current StageY position display value.
        /// </summary>
        public double StageYPosition
        {
            get => _stageYPosition;
            set => SetProperty(ref _stageYPosition, value);
        }

        private double _sourceZPosition;
        /// <summary>
        /// Current SourceZ position display value.
        /// </summary>
        public double SourceZPosition
        {
            get => _sourceZPosition;
            set => SetProperty(ref _sourceZPosition, value);
        }

        private double _detectorZPosition;
        /// <summary>
        /// Current DetectorZ position display value.
        /// </summary>
        public double DetectorZPosition
        {
            get => _detectorZPosition;
            set => SetProperty(ref _detectorZPosition, value);
        }

        private double _detectorSwingAngle;
        /// <summary>
        /// Current DetectorSwing angle display value.
        /// </summary>
        public double DetectorSwingAngle
        {
            get => _detectorSwingAngle;
            set => SetProperty(ref _detectorSwingAngle, value);
        }

        private double _stageRotationAngle;
        /// <summary>
        /// Current StageRotation angle display value.
        /// </summary>
        public double StageRotationAngle
        {
            get => _stageRotationAngle;
            set => SetProperty(ref _stageRotationAngle, value);
        }

        private double _fixtureRotationAngle;
        /// <summary>
        /// Current FixtureRotation angle display value.
        /// </summary>
        public double FixtureRotationAngle
        {
            get => _fixtureRotationAngle;
            set => SetProperty(ref _fixtureRotationAngle, value);
        }

        #endregion

        #region Visibility Properties

        private Visibility _detectorSwingVisibility;
        /// <summary>
        /// Visibility of the DetectorSwing rotation controls.
        /// </summary>
        public Visibility DetectorSwingVisibility
        {
            get => _detectorSwingVisibility;
            private set => SetProperty(ref _detectorSwingVisibility, value);
        }

        private Visibility _stageRotationVisibility;
        /// <summary>
        /// Visibility of the StageRotation controls.
        /// </summary>
        public Visibility StageRotationVisibility
        {
            get => _stageRotationVisibility;
            private set => SetProperty(ref _stageRotationVisibility, value);
        }

        private Visibility _fixtureRotationVisibility;
        /// <summary>
        /// Visibility of the FixtureRotation controls.
        /// </summary>
        public Visibility FixtureRotationVisibility
        {
            get => _fixtureRotationVisibility;
            private set => SetProperty(ref _fixtureRotationVisibility, value);
        }

        #endregion

        #region Other Properties

        private double _safetyHeight;
        /// <summary>
        /// Detector safety height limit value (input box + confirm button).
        /// </summary>
        public double SafetyHeight
        {
            get => _safetyHeight;
            set => SetProperty(ref _safetyHeight, value);
        }

        private double _calibrationValue;
        /// <summary>
        /// Calibration auto-calculated value (input box + confirm button).
        /// </summary>
        public double CalibrationValue
        {
            get => _calibrationValue;
            set => SetProperty(ref _calibrationValue, value);
        }

        private bool _isJoystickEnabled = true;
        /// <summary>
        /// Whether the joystick is enabled (controlled by enable toggle button).
        /// </summary>
        public bool IsJoystickEnabled
        {
            get => _isJoystickEnabled;
            set => SetProperty(ref _isJoystickEnabled, value);
        }

        private bool _swapMouseButtons;
        /// <summary>
        /// Whether left/right mouse button functions are swapped.
        /// </summary>
        public bool SwapMouseButtons
        {
            get => _swapMouseButtons;
            set => SetProperty(ref _swapMouseButtons, value);
        }

        private bool _isPlcConnected;
        /// <summary>
        /// Whether the PLC is connected.
        /// </summary>
        public bool IsPlcConnected
        {
            get => _isPlcConnected;
            set => SetProperty(ref _isPlcConnected, value);
        }

        private bool _isJoystickActive;
        /// <summary>
        /// Whether the physical joystick is active.
        /// </summary>
        public bool IsJoystickActive
        {
            get => _isJoystickActive;
            set => SetProperty(ref _isJoystickActive, value);
        }

        private string _errorMessage;
        /// <summary>
        /// Error message from the last failed operation (null if no error).
        /// </summary>
        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        private bool _szdzLock;
        /// <summary>
        /// Source-Detector Z-axis linkage lock state.
        /// </summary>
        public bool SZDZLock
        {
            get => _szdzLock;
            set => SetProperty(ref _szdzLock, value);
        }

        /// <summary>
        /// Whether there are saved positions available for restore.
        /// </summary>
        public bool HasSavedPositions => _savedPositions != null;

        #endregion

        #region Commands

        /// <summary>
        /// Gets the toggle enable command.
        /// Toggles the IsJoystickEnabled state.
        /// </summary>
        public DelegateCommand ToggleEnableCommand { get; }

        /// <summary>
        /// Gets the toggle swap mouse buttons command.
        /// Toggles the SwapMouseButtons state.
        /// </summary>
        public DelegateCommand ToggleSwapMouseButtonsCommand { get; }

        /// <summary>
        /// Gets the save positions command.
        /// Records the currently displayed axis values for a later restore.
        /// </summary>
        public DelegateCommand SavePositionsCommand { get; }

        /// <summary>
        /// Gets the restore positions command.
        /// Restores previously saved position values by restoring all interface values
        /// to their saved state and sending move commands to PLC.
        /// </summary>
        public DelegateCommand RestorePositionsCommand { get; }

        /// <summary>
        /// Gets the SZDZ lock command.
        /// Toggles source-detector Z-axis linkage and sends to PLC.
        /// </summary>
        public DelegateCommand SZDZLockCommand { get; }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Handles the joystick active event from the physical joystick.
        /// Updates <see cref="IsJoystickActive"/>.
        /// </summary>
        /// <param name="isActive">Whether the joystick is physically active.</param>
        private void OnJoystickActiveChanged(bool isActive)
        {
            IsJoystickActive = isActive;
            _logger.Debug("实体摇杆状态更新：{IsActive} | Physical joystick status updated: {IsActive}", isActive);
        }

        /// <summary>
        /// Handles the GeometryUpdatedEvent to update all position properties
        /// from the underlying hardware axes, skipping properties being edited.
        /// </summary>
        /// <param name="data">The geometry update data.</param>
        private void OnGeometryUpdated(GeometryData data)
        {
            // Properties the user is editing are skipped so incoming positions do not overwrite
            // the typed value.
            try
            {
                if (!IsEditing(nameof(StageXPosition)))
                    StageXPosition = _motionSystem.GetLinearAxis(AxisId.StageX).ActualPosition;
                if (!IsEditing(nameof(StageYPosition)))
                    StageYPosition = _motionSystem.GetLinearAxis(AxisId.StageY).ActualPosition;
                if (!IsEditing(nameof(SourceZPosition)))
                    SourceZPosition = _motionSystem.GetLinearAxis(AxisId.SourceZ).ActualPosition;
                if (!IsEditing(nameof(DetectorZPosition)))
                    DetectorZPosition = _motionSystem.GetLinearAxis(AxisId.DetectorZ).ActualPosition;
                if (!IsEditing(nameof(DetectorSwingAngle)))
                    DetectorSwingAngle = _motionSystem.GetRotaryAxis(RotaryAxisId.DetectorSwing).ActualAngle;
                if (!IsEditing(nameof(StageRotationAngle)))
                    StageRotationAngle = _motionSystem.GetRotaryAxis(RotaryAxisId.StageRotation).ActualAngle;
                if (!IsEditing(nameof(FixtureRotationAngle)))
                    FixtureRotationAngle = _motionSystem.GetRotaryAxis(RotaryAxisId.FixtureRotation).ActualAngle;
            }
            catch
            {
                // Position queries may fail if PLC disconnects between event fire and handler execution
            }
        }

        /// <summary>
        /// Handles the AxisStatusChangedEvent to update the position property of the changed linear axis.
        /// </summary>
        /// <param name="data">The axis status changed data.</param>
        private void OnAxisStatusChanged(AxisStatusChangedData data)
        {
            try
            {
                // Only linear axes are refreshed here. Rotary angles update only through
                // GeometryUpdatedEvent.
                switch (data.AxisId)
                {
                    case AxisId.StageX:
                        if (!IsEditing(nameof(StageXPosition)))
                            StageXPosition = _motionSystem.GetLinearAxis(AxisId.StageX).ActualPosition;
                        break;
                    case AxisId.StageY:
                        if (!IsEditing(nameof(StageYPosition)))
                            StageYPosition = _motionSystem.GetLinearAxis(AxisId.StageY).ActualPosition;
                        break;
                    case AxisId.SourceZ:
                        if (!IsEditing(nameof(SourceZPosition)))
                            SourceZPosition = _motionSystem.GetLinearAxis(AxisId.SourceZ).ActualPosition;
                        break;
                    case AxisId.DetectorZ:
                        if (!IsEditing(nameof(DetectorZPosition)))
                            DetectorZPosition = _motionSystem.GetLinearAxis(AxisId.DetectorZ).ActualPosition;
                        break;
                }
            }
            catch
            {
                // Position queries may fail if PLC disconnects between event fire and handler execution
            }
        }

        #endregion

        #region Shared Helpers

        /// <summary>
        /// Checks whether a property is currently being edited by the user.
        /// When editing, the event-driven position updates should not overwrite the displayed value.
        /// </summary>
        private bool IsEditing(string propertyName)
        {
            // A name that was never registered counts as not editing.
            return _editingFlags.TryGetValue(propertyName, out var editing) && editing;
        }

        /// <summary>
        /// Safely executes an action, catching exceptions and setting <see cref="ErrorMessage"/>.
        /// </summary>
        private void SafeRun(Action action)
        {
            // Every exception is caught, logged and shown through ErrorMessage, and none is
            // rethrown. A later success does not clear ErrorMessage.
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "运动控制操作异常：{Message} | Motion control operation error: {Message}", ex.Message);
                ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Raises CanExecuteChanged on the commands.
        /// Called when the PLC connection status changes.
        /// </summary>
        private void RaiseCommandCanExecuteChanged()
        {
            // All command predicates depend on IsPlcConnected. The swap command has no predicate,
            // so raising it changes nothing.
            ToggleEnableCommand.RaiseCanExecuteChanged();
            ToggleSwapMouseButtonsCommand.RaiseCanExecuteChanged();
            SavePositionsCommand.RaiseCanExecuteChanged();
            RestorePositionsCommand.RaiseCanExecuteChanged();
            SZDZLockCommand.RaiseCanExecuteChanged();
        }

        #endregion

        #region PLC Connection Handling

        /// <summary>
        /// Handles PLC connection status changes.
        /// When disconnected, marks all jog states stopped and disables motion control.
        /// When reconnected, clears the error message.
        /// </summary>
        private void OnPlcConnectionChanged()
        {
            IsPlcConnected = _plcService.IsConnected;
            RaiseCommandCanExecuteChanged();

            // On disconnect only the local jog flags are reset; no JogStop is sent from here.
            // Resetting them means the next non-zero joystick output goes through the start path
            // again, rather than just a speed update.
            if (!_plcService.IsConnected)
            {
                // Stop all linear axis jog motions
                foreach (var axisId in new List<AxisId>(_linearJogActive.Keys))
                {
                    if (_linearJogActive[axisId])
                    {
                        _linearJogActive[axisId] = false;
                        _logger.Debug("PLC 断开，直线轴 Jog 已标记停止：{AxisId} | PLC disconnected, linear axis jog marked stopped: {AxisId}", axisId);
                    }
                }

                // Stop all rotary axis jog motions
                foreach (var axisId in new List<RotaryAxisId>(_rotaryJogActive.Keys))
                {
                    if (_rotaryJogActive[axisId])
                    {
                        _rotaryJogActive[axisId] = false;
                        _logger.Debug("PLC 断开，旋转轴 Jog 已标记停止：{AxisId} | PLC disconnected, rotary axis jog marked stopped: {AxisId}", axisId);
                    }
                }

                // Disable motion control
                IsJoystickEnabled = false;
                ErrorMessage = LocalizationHelper.Get("MC_PlcNotConnected");
                _logger.Warn("PLC 连接断开，已停止所有 Jog 并禁用运动控制 | PLC disconnected, all jog stopped and motion control disabled");
            }
            else
            {
                // Clear the error message
                ErrorMessage = null;
                _logger.Info("PLC 连接已恢复 | PLC connection restored");
            }
        }

        #endregion

        #region Command Implementations

        /// <summary>
        /// Toggles the joystick enable state and notifies the PLC; reverts on failure.
        /// </summary>
        private void ExecuteToggleEnable()
        {
            // The new state is applied first and then sent to the PLC. On a failed result or an
            // exception it is flipped back, so the displayed state matches what the PLC accepted.
            IsJoystickEnabled = !IsJoystickEnabled;
            _logger.Info("摇杆使能状态切换：{Enabled} | Joystick enable toggled: {Enabled}", IsJoystickEnabled);

            // Notify PLC of the enable state change
            try
            {
                var result = _motionControlService.SetVirtualJoystickEnable(IsJoystickEnabled);
                if (!result.Success)
                {
                    IsJoystickEnabled = !IsJoystickEnabled; // Revert on failure
                    MessageBox.Show(result.ErrorMessage, LocalizationHelper.Get("MC_Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                IsJoystickEnabled = !IsJoystickEnabled; // Revert on exception
                MessageBox.Show(ex.Message, LocalizationHelper.Get("MC_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Toggles the swap mouse buttons state.
        /// Does not require PLC — pure frontend logic.
        /// </summary>
        private void ExecuteToggleSwapMouseButtons()
        {
            SwapMouseButtons = !SwapMouseButtons;
            _logger.Info("摇杆左右键功能交换：{Enabled} | Joystick button swap toggled: {Enabled}", SwapMouseButtons);
        }

        /// <summary>
        /// Saves current StageX, StageY, SourceZ, DetectorZ, DetectorSwing,
        /// StageRotation, FixtureRotation values as saved positions.
        /// Does not send to PLC — uses Restore to recover.
        /// </summary>
        private void ExecuteSavePositions()
        {
            // This captures the displayed values, not the hardware positions. A field being edited
            // or just stepped is saved at its shown target.
            _savedPositions = new SavedPositions
            {
                StageX = StageXPosition,
                StageY = StageYPosition,
                SourceZ = SourceZPosition,
                DetectorZ = DetectorZPosition,
                DetectorSwing = DetectorSwingAngle,
                StageRotation = StageRotationAngle,
                FixtureRotation = FixtureRotationAngle
            };
            // The restore predicate checks _savedPositions, so it must be re-evaluated once a
            // snapshot exists.
            RestorePositionsCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(HasSavedPositions));
            _logger.Info("轴位置已保存 | Axis positions saved");
        }

        /// <summary>
        /// Restores previously saved position values to the interface.
        /// Updates all position properties and sends move commands to PLC for each axis.
        /// </summary>
        private void ExecuteRestorePositions()
        {
            // The command's CanExecute already requires saved positions, but the method can still
            // be called directly.
            if (_savedPositions == null) return;

            // The display is set to the saved targets first. Since no editing flags are set, the
            // next position event replaces them with actual positions.
            StageXPosition = _savedPositions.StageX;
            StageYPosition = _savedPositions.StageY;
            SourceZPosition = _savedPositions.SourceZ;
            DetectorZPosition = _savedPositions.DetectorZ;
            DetectorSwingAngle = _savedPositions.DetectorSwing;
            StageRotationAngle = _savedPositions.StageRotation;
            FixtureRotationAngle = _savedPositions.FixtureRotation;

            // All seven moves run inside one SafeRun. If one throws, the remaining axes are not
            // commanded. The rotary axes are commanded whether or not their controls are visible.
            SafeRun(() =>
            {
                _motionControlService.MoveToTarget(AxisId.StageX, _savedPositions.StageX);
                _motionControlService.MoveToTarget(AxisId.StageY, _savedPositions.StageY);
                _motionControlService.MoveToTarget(AxisId.SourceZ, _savedPositions.SourceZ);
                _motionControlService.MoveToTarget(AxisId.DetectorZ, _savedPositions.DetectorZ);

                _motionControlService.MoveRotaryToTarget(RotaryAxisId.DetectorSwing, _savedPositions.DetectorSwing);
                _motionControlService.MoveRotaryToTarget(RotaryAxisId.StageRotation, _savedPositions.StageRotation);
                _motionControlService.MoveRotaryToTarget(RotaryAxisId.FixtureRotation, _savedPositions.FixtureRotation);
            });

            _logger.Info("轴位置已恢复并发送移动命令 | Axis positions restored and move commands sent");
        }

        /// <summary>
        /// Toggles source-detector Z-axis linkage and notifies PLC.
        /// </summary>
        private void ExecuteSZDZLock()
        {
            try
            {
                // Same toggle-then-send-then-revert pattern as the enable toggle. This method
                // handles its own exceptions and shows a dialog, so the SafeRun around it only
                // catches what escapes those handlers.
                SZDZLock = !SZDZLock;
                var result = _motionControlService.SetSourceDetectorZLinkage(SZDZLock);
                if (!result.Success)
                {
                    SZDZLock = !SZDZLock; // Revert on failure
                    MessageBox.Show(result.ErrorMessage, LocalizationHelper.Get("MC_Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                SZDZLock = !SZDZLock; // Revert on exception
                MessageBox.Show(ex.Message, LocalizationHelper.Get("MC_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        /// <summary>
        /// Sends the current SZDZ linkage state to PLC and returns the result.
        /// </summary>
        public MotionResult SetSZDZLinkageToPlc()
        {
            // Sends the current lock state without toggling it and without reverting on failure.
            // The caller gets the result to handle.
            return _motionControlService.SetSourceDetectorZLinkage(SZDZLock);
        }

        /// <summary>
        /// Gets the logger service.
        /// </summary>
        public ILoggerService Logger => _logger;

        #region Joystick Output Handlers


        /// <summary>
        /// Handles dual joystick output to control axes based on active button.
        /// Left button: StageX (X output) + StageY (Y output).
        /// Right button: DetectorSwing (X output) + StageRotation or FixtureRotation (Y output).
        /// </summary>
        private void HandleDualJoystickOutput()
        {
            // Only Left and Right drive axes. With no button held, output changes are ignored; the
            // release itself triggers the stop.
            switch (DualJoystickActiveButton)
            {
                case MouseButtonType.Left:
                    UpdateLinearJog(AxisId.StageX, DualJoystickOutputX);
                    UpdateLinearJog(AxisId.StageY, DualJoystickOutputY);
                    break;

                case MouseButtonType.Right:
                    // DetectorSwing is jogged on the right button whether or not it is enabled in
                    // config.
                    UpdateRotaryJog(RotaryAxisId.DetectorSwing, DualJoystickOutputX);

                    // Right button: Y axis uses either StageRotation or FixtureRotation based on enabled config
                    var rotationAxisId = GetEnabledRotationAxisId();
                    if (rotationAxisId != null)
                    {
                        UpdateRotaryJog(rotationAxisId.Value, DualJoystickOutputY);
                    }
                    break;
            }
        }

        /// <summary>
        /// Handles single joystick output to control SourceZ/DetectorZ axes.
        /// Left button: SourceZ + DetectorZ (if lock) or SourceZ only.
        /// Right button: DetectorZ + SourceZ (if lock) or DetectorZ only.
        /// </summary>
        private void HandleSingleJoystickOutput()
        {
            switch (SingleJoystickActiveButton)
            {
                // With the lock on, either button drives both Z axes with the same output. The
                // button only decides which axis is commanded first.
                case MouseButtonType.Left:
                    UpdateLinearJog(AxisId.SourceZ, SingleJoystickOutputY);
                    // This reads the lock at the moment of each output change. Toggling the lock
                    // mid-jog does not stop an axis that is already jogging.
                    if (_szdzLock)
                    {
                        UpdateLinearJog(AxisId.DetectorZ, SingleJoystickOutputY);
                    }
                    break;

                case MouseButtonType.Right:
                    UpdateLinearJog(AxisId.DetectorZ, SingleJoystickOutputY);
                    if (_szdzLock)
                    {
                        UpdateLinearJog(AxisId.SourceZ, SingleJoystickOutputY);
                    }
                    break;
            }
        }

        /// <summary>
        /// Updates a linear axis jog based on joystick output value.
        /// Starts the jog on non-zero output, updates speed while jogging, stops on zero.
        /// </summary>
        /// <param name="axisId">The linear axis ID.</param>
        /// <param name="output">The joystick output value (-1 to +1).</param>
        private void UpdateLinearJog(AxisId axisId, double output)
        {
            // The check is exact, so any non-zero output starts or updates a jog. The speed is the
            // magnitude as a percentage, so -0.35 gives 35% in the negative direction and 0.01
            // gives 1%.
            if (output != 0)
            {
                double speedPercent = Math.Abs(output) * 100;
                bool positive = output > 0;

                // The start path sets the speed before JogStart, so the axis begins at the
                // requested rate. The active flag is set only after both calls return. If either
                // call throws, the flag stays false and the next non-zero output tries to start
                // the jog again.
                if (!_linearJogActive[axisId])
                {
                    // Start jog with new direction
                    SafeRun(() =>
                    {
                        _motionControlService.SetJogSpeed(axisId, speedPercent);
                        _motionControlService.JogStart(axisId, positive);
                        _linearJogActive[axisId] = true;
                        _logger.Debug("直线轴 Jog 启动：{AxisId}，方向={Direction}，速度={Speed}% | Linear axis jog started: {AxisId}, direction={Direction}, speed={Speed}%", axisId, positive ? "正向" : "反向", speedPercent);
                    });
                }
                else
                {
                    // Already jogging — update speed only
                    SafeRun(() =>
                    {
                        _motionControlService.SetJogSpeed(axisId, speedPercent);
                        _logger.Debug("直线轴 Jog 速度更新：{AxisId}，速度={Speed}% | Linear axis jog speed updated: {AxisId}, speed={Speed}%", axisId, speedPercent);
                    });
                }
            }
            else
            {
                // A stop is sent only if this view model thinks the axis is jogging. Repeated zero
                // outputs, or a release with no active jog, send nothing.
                if (_linearJogActive[axisId])
                {
                    SafeRun(() =>
                    {
                        _motionControlService.JogStop(axisId);
                        _linearJogActive[axisId] = false;
                        _logger.Debug("直线轴 Jog 停止：{AxisId} | Linear axis jog stopped: {AxisId}", axisId);
                    });
                }
            }
        }

        /// <summary>
        /// Updates a rotary axis jog based on joystick output value.
        /// Starts the jog on non-zero output, updates speed while jogging, stops on zero.
        /// </summary>
        /// <param name="axisId">The rotary axis ID.</param>
        /// <param name="output">The joystick output value (-1 to +1).</param>
        private void UpdateRotaryJog(RotaryAxisId axisId, double output)
        {
            if (output != 0)
            {
                double speedPercent = Math.Abs(output) * 100;
                bool positive = output > 0;

                // Same start/update/stop rules as the linear jog, but with separate flags and
                // service calls for rotary axes.
                if (!_rotaryJogActive[axisId])
                {
                    // Start jog with new direction
                    SafeRun(() =>
                    {
                        _motionControlService.SetJogRotarySpeed(axisId, speedPercent);
                        _motionControlService.JogRotaryStart(axisId, positive);
                        _rotaryJogActive[axisId] = true;
                        _logger.Debug("旋转轴 Jog 启动：{AxisId}，方向={Direction}，速度={Speed}% | Rotary axis jog started: {AxisId}, direction={Direction}, speed={Speed}%", axisId, positive ? "正向" : "反向", speedPercent);
                    });
                }
                else
                {
                    // Already jogging — update speed only
                    SafeRun(() =>
                    {
                        _motionControlService.SetJogRotarySpeed(axisId, speedPercent);
                        _logger.Debug("旋转轴 Jog 速度更新：{AxisId}，速度={Speed}% | Rotary axis jog speed updated: {AxisId}, speed={Speed}%", axisId, speedPercent);
                    });
                }
            }
            else
            {
                if (_rotaryJogActive[axisId])
                {
                    SafeRun(() =>
                    {
                        _motionControlService.JogRotaryStop(axisId);
                        _rotaryJogActive[axisId] = false;
                        _logger.Debug("旋转轴 Jog 停止：{AxisId} | Rotary axis jog stopped: {AxisId}", axisId);
                    });
                }
            }
        }

        /// <summary>
        /// Stops all axes associated with the dual joystick (when button released).
        /// </summary>
        private void StopDualJoystickAxes()
        {
            UpdateLinearJog(AxisId.StageX, 0);
            UpdateLinearJog(AxisId.StageY, 0);
            UpdateRotaryJog(RotaryAxisId.DetectorSwing, 0);

            // This uses the same axis choice as HandleDualJoystickOutput. Changing config between
            // start and release could leave the other rotation axis jogging.
            var rotationAxisId = GetEnabledRotationAxisId();
            if (rotationAxisId != null)
            {
                UpdateRotaryJog(rotationAxisId.Value, 0);
            }
        }

        /// <summary>
        /// Stops all axes associated with the single joystick (when button released).
        /// </summary>
        private void StopSingleJoystickAxes()
        {
            // Both Z axes are stopped on release regardless of the lock. An axis that is not
            // jogging gets no command.
            UpdateLinearJog(AxisId.SourceZ, 0);
            UpdateLinearJog(AxisId.DetectorZ, 0);
        }

        /// <summary>
        /// Gets the currently enabled rotation axis ID (StageRotation or FixtureRotation).
        /// Returns null if neither is enabled.
        /// </summary>
        private RotaryAxisId? GetEnabledRotationAxisId()
        {
            // StageRotation is checked first, so it takes priority when both are enabled. Null
            // means the right-button Y output drives nothing.
            if (_config.RotaryAxes.ContainsKey(RotaryAxisId.StageRotation) &&
                _config.RotaryAxes[RotaryAxisId.StageRotation].Enabled)
            {
                return RotaryAxisId.StageRotation;
            }

            if (_config.RotaryAxes.ContainsKey(RotaryAxisId.FixtureRotation) &&
                _config.RotaryAxes[RotaryAxisId.FixtureRotation].Enabled)
            {
                return RotaryAxisId.FixtureRotation;
            }

            return null;
        }

        #endregion

        #region Position Input and Cancel Methods

        /// <summary>
        /// Marks the given property as currently being edited by the user.
        /// While editing, event-driven position updates will not overwrite the displayed value.
        /// </summary>
        public void SetEditing(string propertyName, bool isEditing)
        {
            // Flags are keyed by property name. The name must match the nameof strings used in
            // OnGeometryUpdated, or the updates will not be suppressed.
            _editingFlags[propertyName] = isEditing;
        }

        /// <summary>
        /// Confirms manual position input — sends target coordinate to PLC.
        /// Clears the editing flag so event-driven updates can proceed again.
        /// If SZDZ lock is enabled and the property is SourceZ/DetectorZ, sends linkage move command instead.
        /// </summary>
        public void ConfirmPosition(string propertyName)
        {
            var value = GetPropertyValue(propertyName);
            SafeRun(() =>
            {
                MotionResult result;
                // With the lock on, a SourceZ or DetectorZ confirm becomes a linked move of both
                // axes. The other property names always use a single-axis move.
                if (SZDZLock && (propertyName == nameof(SourceZPosition) || propertyName == nameof(DetectorZPosition)))
                {
                    result = SendSourceDetectorZMoveCommand(value, propertyName);
                }
                else
                {
                    result = SendMoveCommand(propertyName, value);
                }

                if (result.Success)
                    _logger.Info("目标位置已发送：{Property}={Value} | Target position sent: {Property}={Value}", propertyName, value);
                else
                    _logger.Warn("目标位置发送失败：{Property}={Value}，原因={Reason} | Target position send failed: {Property}={Value}, reason={Reason}", propertyName, value, result.ErrorMessage);
            });
            _editingFlags[propertyName] = false;
        }

        /// <summary>
        /// Cancels manual position input — restores displayed value to actual hardware position.
        /// Does NOT send any command to motion system.
        /// </summary>
        public void CancelEditing(string propertyName)
        {
            // The flag is cleared before the actual value is read back, so later events are no
            // longer held off for this property.
            _editingFlags[propertyName] = false;
            RestoreActualValue(propertyName);
        }

        /// <summary>
        /// Steps a position value by the given delta, shows it as the expected target
        /// and sends the target coordinate to PLC.
        /// If SZDZ lock is enabled and the property is SourceZ/DetectorZ, sends linkage move command instead.
        /// </summary>
        public void StepPosition(string propertyName, double delta)
        {
            // The step is added to the displayed value, not the hardware position. Example: a
            // display of 12.5 with delta 0.5 targets 13.0. Repeated steps before the display
            // refreshes therefore accumulate on the expected target.
            var currentValue = GetPropertyValue(propertyName);
            var newValue = currentValue + delta;

            // Update display value (expected target) without changing actual position
            SetPropertyValue(propertyName, newValue);

            SafeRun(() =>
            {
                MotionResult result;
                if (SZDZLock && (propertyName == nameof(SourceZPosition) || propertyName == nameof(DetectorZPosition)))
                {
                    result = SendSourceDetectorZMoveCommand(newValue, propertyName);
                }
                else
                {
                    result = SendMoveCommand(propertyName, newValue);
                }

                if (!result.Success)
                    _logger.Warn("步进移动失败：{Property}，原因={Reason} | Step move failed: {Property}, reason={Reason}", propertyName, result.ErrorMessage);
            });
        }

        /// <summary>
        /// Sends a move command based on the property name.
        /// </summary>
        private MotionResult SendMoveCommand(string propertyName, double value)
        {
            switch (propertyName)
            {
                case nameof(StageXPosition):
                    return _motionControlService.MoveToTarget(AxisId.StageX, value);
                case nameof(StageYPosition):
                    return _motionControlService.MoveToTarget(AxisId.StageY, value);
                case nameof(SourceZPosition):
                    return _motionControlService.MoveToTarget(AxisId.SourceZ, value);
                case nameof(DetectorZPosition):
                    return _motionControlService.MoveToTarget(AxisId.DetectorZ, value);
                case nameof(DetectorSwingAngle):
                    return _motionControlService.MoveRotaryToTarget(RotaryAxisId.DetectorSwing, value);
                case nameof(StageRotationAngle):
                    return _motionControlService.MoveRotaryToTarget(RotaryAxisId.StageRotation, value);
                case nameof(FixtureRotationAngle):
                    return _motionControlService.MoveRotaryToTarget(RotaryAxisId.FixtureRotation, value);
                // Every name handled here must match a case in GetPropertyValue, SetPropertyValue
                // and RestoreActualValue. Otherwise the name reads as 0 and cannot be shown or
                // restored.
                default:
                    return MotionResult.Fail($"未知的属性名称：{propertyName} | Unknown property name: {propertyName}");
            }
        }

        /// <summary>
        /// Sends linked move command for SourceZ and DetectorZ axes.
        /// Fails when the linkage is not enabled in config, either axis is moving,
        /// or a target is out of its configured range.
        /// </summary>
        /// <param name="targetValue">Target position for the edited axis.</param>
        /// <param name="sourcePropertyName">
        /// Optional: the property name of the axis whose value changed (e.g., "DetectorZPosition" when
        /// DetectorZPosition was edited). Used to determine the delta direction.
        /// Otherwise SourceZ is treated as the driving axis.
        /// </param>
        private MotionResult SendSourceDetectorZMoveCommand(double targetValue, string sourcePropertyName = null)
        {
            // The config switch is checked first. With the UI lock on but linkage disabled in
            // config, every SourceZ/DetectorZ confirm or step fails here, and nothing falls back
            // to a single-axis move.
            if (!_config.SourceDetectorZLinkage.Enabled)
            {
                _logger.Warn("射线源与探测器Z轴联动未在配置中启用 | Source-Detector Z-axis linkage not enabled in config");
                return MotionResult.Fail("射线源与探测器Z轴联动未启用 | Source-Detector Z-axis linkage not enabled");
            }

            var sourceAxis = _motionSystem.GetLinearAxis(AxisId.SourceZ);
            var detectorAxis = _motionSystem.GetLinearAxis(AxisId.DetectorZ);

            // If either axis is moving, skip linkage command
            if (sourceAxis.Status == AxisStatus.Moving)
            {
                _logger.Warn("射线源Z轴正在运动中，拒绝联动移动命令 | Source Z-axis is moving, linkage move command rejected");
                return MotionResult.Fail("射线源Z轴正在运动中，无法联动移动 | Source Z-axis is moving, linkage move rejected");
            }
            if (detectorAxis.Status == AxisStatus.Moving)
            {
                _logger.Warn("探测器Z轴正在运动中，拒绝联动移动命令 | Detector Z-axis is moving, linkage move command rejected");
                return MotionResult.Fail("探测器Z轴正在运动中，无法联动移动 | Detector Z-axis is moving, linkage move rejected");
            }

            // Calculate target positions
            // Determine which axis changed and compute the new positions for both axes
            double currentSourcePos = sourceAxis.ActualPosition;
            double currentDetectorPos = detectorAxis.ActualPosition;

            double newSourceTarget;
            double newDetectorTarget;

            // The linked move shifts both Z axes by the same delta, measured from the actual
            // hardware positions rather than the displayed values. Example: SourceZ at 100 and
            // DetectorZ at 250, with DetectorZ edited to 260, give a delta of 10, so SourceZ
            // targets 110 and DetectorZ targets 260. Any property name other than
            // DetectorZPosition, including null, makes SourceZ the driving axis.
            if (sourcePropertyName == nameof(DetectorZPosition))
            {
                // User edited DetectorZ: compute SourceZ delta
                var detectorDelta = targetValue - currentDetectorPos;
                newDetectorTarget = targetValue;
                newSourceTarget = currentSourcePos + detectorDelta;
            }
            else
            {
                // User edited SourceZ (default path)
                var sourceDelta = targetValue - currentSourcePos;
                newSourceTarget = targetValue;
                newDetectorTarget = currentDetectorPos + sourceDelta; // Move detector by same delta
            }

            // Check limit boundaries
            if (_config.LinearAxes.TryGetValue(AxisId.SourceZ, out var sourceConfig) &&
                _config.LinearAxes.TryGetValue(AxisId.DetectorZ, out var detectorConfig))
            {
                var errors = new List<string>();
                if (newSourceTarget < sourceConfig.Min || newSourceTarget > sourceConfig.Max)
                {
                    errors.Add($"射线源Z轴目标位置 {newSourceTarget} 超出范围 [{sourceConfig.Min}, {sourceConfig.Max}] | " +
                              $"Source Z-axis target {newSourceTarget} out of range [{sourceConfig.Min}, {sourceConfig.Max}]");
                }
                if (newDetectorTarget < detectorConfig.Min || newDetectorTarget > detectorConfig.Max)
                {
                    errors.Add($"探测器Z轴目标位置 {newDetectorTarget} 超出范围 [{detectorConfig.Min}, {detectorConfig.Max}] | " +
                              $"Detector Z-axis target {newDetectorTarget} out of range [{detectorConfig.Min}, {detectorConfig.Max}]");
                }
                if (errors.Count > 0)
                {
                    var errorMsg = string.Join("; ", errors);
                    _logger.Warn("联动移动边界检查失败：{Errors} | Linkage move boundary check failed: {Errors}", errorMsg);
                    return MotionResult.Fail(errorMsg);
                }
            }
            else
            {
                _logger.Error(null, "未找到射线源Z或探测器Z轴配置 | Source Z or Detector Z axis config not found");
                return MotionResult.Fail("轴配置缺失 | Axis config missing");
            }

            // Send linked move command to PLC
            var sourceResult = sourceAxis.MoveToTarget(newSourceTarget, _config.DefaultVelocity);

            if (!sourceResult.Success)
            {
                _logger.Warn("射线源Z轴移动失败：{Reason} | Source Z-axis move failed: {Reason}", sourceResult.ErrorMessage);
                return sourceResult;
            }
            var detectorResult = detectorAxis.MoveToTarget(newDetectorTarget, _config.DefaultVelocity);
            if (!detectorResult.Success)
            {
                _logger.Warn("探测器Z轴移动失败：{Reason} | Detector Z-axis move failed: {Reason}", detectorResult.ErrorMessage);
                // Stop the source axis so it does not move alone (a new move is refused while it is moving)
                sourceAxis.Stop();
                return detectorResult;
            }

            _logger.Info("射线源与探测器Z轴联动移动成功 | Source-Detector Z-axis linkage move successful");
            return sourceResult;
        }

        /// <summary>
        /// Gets the current displayed value for a property.
        /// </summary>
        private double GetPropertyValue(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(StageXPosition): return StageXPosition;
                case nameof(StageYPosition): return StageYPosition;
                case nameof(SourceZPosition): return SourceZPosition;
                case nameof(DetectorZPosition): return DetectorZPosition;
                case nameof(DetectorSwingAngle): return DetectorSwingAngle;
                case nameof(StageRotationAngle): return StageRotationAngle;
                case nameof(FixtureRotationAngle): return FixtureRotationAngle;
                // An unknown name reads as 0. The move that follows is rejected by
                // SendMoveCommand's default case, so nothing moves.
                default: return 0;
            }
        }

        /// <summary>
        /// Sets the displayed value for a property (expected target).
        /// </summary>
        private void SetPropertyValue(string propertyName, double value)
        {
            switch (propertyName)
            {
                case nameof(StageXPosition): StageXPosition = value; break;
                case nameof(StageYPosition): StageYPosition = value; break;
                case nameof(SourceZPosition): SourceZPosition = value; break;
                case nameof(DetectorZPosition): DetectorZPosition = value; break;
                case nameof(DetectorSwingAngle): DetectorSwingAngle = value; break;
                case nameof(StageRotationAngle): StageRotationAngle = value; break;
                case nameof(FixtureRotationAngle): FixtureRotationAngle = value; break;
            }
        }

        /// <summary>
        /// Restores the displayed value to the actual hardware position for a property.
        /// </summary>
        private void RestoreActualValue(string propertyName)
        {
            // If the query fails, the display keeps the edited value until the next position
            // event.
            try
            {
                switch (propertyName)
                {
                    case nameof(StageXPosition):
                        StageXPosition = _motionSystem.GetLinearAxis(AxisId.StageX).ActualPosition; break;
                    case nameof(StageYPosition):
                        StageYPosition = _motionSystem.GetLinearAxis(AxisId.StageY).ActualPosition; break;
                    case nameof(SourceZPosition):
                        SourceZPosition = _motionSystem.GetLinearAxis(AxisId.SourceZ).ActualPosition; break;
                    case nameof(DetectorZPosition):
                        DetectorZPosition = _motionSystem.GetLinearAxis(AxisId.DetectorZ).ActualPosition; break;
                    case nameof(DetectorSwingAngle):
                        DetectorSwingAngle = _motionSystem.GetRotaryAxis(RotaryAxisId.DetectorSwing).ActualAngle; break;
                    case nameof(StageRotationAngle):
                        StageRotationAngle = _motionSystem.GetRotaryAxis(RotaryAxisId.StageRotation).ActualAngle; break;
                    case nameof(FixtureRotationAngle):
                        FixtureRotationAngle = _motionSystem.GetRotaryAxis(RotaryAxisId.FixtureRotation).ActualAngle; break;
                }
            }
            catch
            {
                // Position queries may fail if PLC disconnects between event fire and handler execution
            }
        }

        /// <summary>
        /// Confirms detector safety height limit value by logging it.
        /// </summary>
        public void ConfirmSafetyHeight()
        {
            // This only logs the value; nothing is sent to the PLC or persisted here.
            _logger.Info("探测器安全高度限定值已保存：{Value} | Detector safety height limit saved: {Value}", SafetyHeight);
        }

        /// <summary>
        /// Confirms calibration auto-calculated value by logging it.
        /// </summary>
        public void ConfirmCalibrationValue()
        {
            // This only logs the value; nothing is sent to the PLC or persisted here.
            _logger.Info("校准自动计算值已保存：{Value} | Calibration auto-calculated value saved: {Value}", CalibrationValue);
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// Holds saved position values for restore operation.
        /// </summary>
        private class SavedPositions
        {
            /// <summary>
            /// These are plain values captured at save time. They are not tied to the live axes.
            /// </summary>
            public double StageX { get; set; }
            public double StageY { get; set; }
            public double SourceZ { get; set; }
            public double DetectorZ { get; set; }
            public double DetectorSwing { get; set; }
            public double StageRotation { get; set; }
            public double FixtureRotation { get; set; }
        }

        #endregion
    }
}
