/*
 * Shows the motion panel's live axis positions, imaging geometry and safety-door state, and turns
 * operator-edited target values into motion-service calls. Actual values are read from the motion
 * system when the panel is built and again whenever Prism events report a geometry, axis or door
 * change; those handlers run on the UI thread. Target values come from the operator, from the
 * actual values, from the service's geometry calculation, or from a geometry apply-request event,
 * and only MOVE sends them to hardware. Hardware commands are enabled only while the PLC reports a
 * connection, and their exceptions are shown in a message box rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using MELVANOR.Common.Localization;
using MELVANOR.Hardware.MotionControl.Abstractions;
using MELVANOR.Hardware.MotionControl.Abstractions.Enums;
using MELVANOR.Hardware.MotionControl.Abstractions.Events;
using MELVANOR.Hardware.MotionControl.Config;
using MELVANOR.Hardware.MotionControl.Services;
using MELVANOR.Hardware.MotionControl.Views;
using MELVANOR.Hardware.Plc.Abstractions;

namespace MELVANOR.Hardware.MotionControl.ViewModels;

/// <summary>
/// Motion Control 主面板 ViewModel
/// </summary>
public class MotionControlViewModel : BindableBase
{
    private readonly IMotionControlService _motionControlService;
    private readonly IMotionSystem _motionSystem;
    private readonly IEventAggregator _eventAggregator;
    private readonly MotionControlConfig _config;
    private readonly IPlcService _plcService;
    /// <summary>
    /// Holds the single open debug window. It is cleared when that window closes so that the next
    /// open builds a new one.
    /// </summary>
    private Window _debugWindow;

    /// <summary>
    /// Each axis has an Actual value, read back from the motion system, and a Target value, edited
    /// by the operator or filled in by this class.
    /// </summary>
    private double _sourceZActual;
    private double _sourceZTarget;
    private double _detectorZActual;
    private double _detectorZTarget;
    private double _stageXActual;
    private double _stageXTarget;
    private double _stageYActual;
    private double _stageYTarget;
    private double _detSwingActual;
    private double _detSwingTarget;
    private double _stageRotActual;
    private double _stageRotTarget;
    private double _fixtureRotActual;
    private double _fixtureRotTarget;
    private double _fod;
    private double _fdd;
    private double _magnification;
    private double _targetFOD;
    private double _targetFDD;
    private double _targetMagnification;
    private DoorStatus _doorStatus;
    private bool _isInterlocked;
    private bool _isMoving;
    private Visibility _stageRotationVisibility;
    private Visibility _fixtureRotationVisibility;

    /// <summary>
    /// All five dependencies are required, and null throws ArgumentNullException. Axis visibility
    /// is fixed here from config and is never recomputed, so a config change takes effect only when
    /// a new instance is built.
    /// </summary>
    public MotionControlViewModel(
        IMotionControlService motionControlService,
        IMotionSystem motionSystem,
        IEventAggregator eventAggregator,
        MotionControlConfig config,
        IPlcService plcService)
    {
        _motionControlService = motionControlService ?? throw new ArgumentNullException(nameof(motionControlService));
        _motionSystem = motionSystem ?? throw new ArgumentNullException(nameof(motionSystem));
        _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _plcService = plcService ?? throw new ArgumentNullException(nameof(plcService));

        // The command enable state depends on the PLC connection. Each IsConnected change
        // therefore re-raises IsPlcConnected and asks every hardware command to re-query
        // CanExecute.
        _plcService.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(IPlcService.IsConnected))
            {
                RaisePropertyChanged(nameof(IsPlcConnected));
                RaiseCommandCanExecuteChanged();
            }
        };

        // ContainsKey runs first so that the indexer is never reached for a missing key. A missing
        // entry and an entry with Enabled false both give Collapsed, and the panel hides that
        // axis. ExecuteMove also skips it.
        StageRotationVisibility = _config.RotaryAxes.ContainsKey(RotaryAxisId.StageRotation)
                                  && _config.RotaryAxes[RotaryAxisId.StageRotation].Enabled
            ? Visibility.Visible
            : Visibility.Collapsed;
        FixtureRotationVisibility = _config.RotaryAxes.ContainsKey(RotaryAxisId.FixtureRotation)
                                    && _config.RotaryAxes[RotaryAxisId.FixtureRotation].Enabled
            ? Visibility.Visible
            : Visibility.Collapsed;

        // 初始化命令
        MoveCommand = new DelegateCommand(() => SafeRun(ExecuteMove), () => IsPlcConnected);
        // Stop, Home, door and geometry commands share the same PLC-connected gate. Each runs
        // through SafeRun, so a service exception becomes a warning dialog.
        StopCommand = new DelegateCommand(() => SafeRun(() => _motionControlService.StopAll()), () => IsPlcConnected);
        HomeCommand = new DelegateCommand(() => SafeRun(ExecuteHome), () => IsPlcConnected);
        OpenDoorCommand = new DelegateCommand(() => SafeRun(() => _motionControlService.OpenDoor()), () => IsPlcConnected);
        CloseDoorCommand = new DelegateCommand(() => SafeRun(() => _motionControlService.CloseDoor()), () => IsPlcConnected);
        ApplyGeometryCommand = new DelegateCommand(() => SafeRun(ExecuteApplyGeometry), () => IsPlcConnected);
        // These two commands touch only view-model state or a window, so they have no CanExecute
        // condition and stay usable while the PLC is disconnected.
        CopyActualToTargetCommand = new DelegateCommand(ExecuteCopyActualToTarget);
        OpenDebugWindowCommand = new DelegateCommand(ExecuteOpenDebugWindow);

        // 订阅事件
        _eventAggregator.GetEvent<GeometryUpdatedEvent>().Subscribe(OnGeometryUpdated, ThreadOption.UIThread);
        _eventAggregator.GetEvent<AxisStatusChangedEvent>().Subscribe(OnAxisStatusChanged, ThreadOption.UIThread);
        _eventAggregator.GetEvent<DoorStatusChangedEvent>().Subscribe(OnDoorStatusChanged, ThreadOption.UIThread);
        _eventAggregator.GetEvent<DoorInterlockChangedEvent>().Subscribe(OnDoorInterlockChanged, ThreadOption.UIThread);
        _eventAggregator.GetEvent<GeometryApplyRequestEvent>().Subscribe(OnGeometryApplyRequest, ThreadOption.UIThread);

        // 初始化实际位置
        try
        {
            // Any exception while reading the initial values is swallowed. Every value from the
            // one that failed onward keeps its default of zero, or the default door state.
            SourceZActual = _motionSystem.GetLinearAxis(AxisId.SourceZ).ActualPosition;
            DetectorZActual = _motionSystem.GetLinearAxis(AxisId.DetectorZ).ActualPosition;
            StageXActual = _motionSystem.GetLinearAxis(AxisId.StageX).ActualPosition;
            StageYActual = _motionSystem.GetLinearAxis(AxisId.StageY).ActualPosition;
            DetSwingActual = _motionSystem.GetRotaryAxis(RotaryAxisId.DetectorSwing).ActualAngle;
            StageRotActual = _motionSystem.GetRotaryAxis(RotaryAxisId.StageRotation).ActualAngle;
            FixtureRotActual = _motionSystem.GetRotaryAxis(RotaryAxisId.FixtureRotation).ActualAngle;
            DoorStatus = _motionSystem.SafetyDoor.Status;
            IsInterlocked = _motionSystem.SafetyDoor.IsInterlocked;
        }
        catch
        {
            // PLC 未连接时可能抛异常，忽略
        }
    }

    #region Properties

    /// <summary>
    /// 源Z 实际位置
    /// </summary>
    public double SourceZActual
    {
        get => _sourceZActual;
        // SetProperty raises PropertyChanged only when the new value differs from the stored one.
        // This holds for every simple property here.
        set => SetProperty(ref _sourceZActual, value);
    }

    /// <summary>
    /// 源Z 目标位置
    /// </summary>
    public double SourceZTarget
    {
        get => _sourceZTarget;
        set => SetProperty(ref _sourceZTarget, value);
    }

    /// <summary>
    /// 探测器Z 实际位置
    /// </summary>
    public double DetectorZActual
    {
        get => _detectorZActual;
        set => SetProperty(ref _detectorZActual, value);
    }

    /// <summary>
    /// 探测器Z 目标位置
    /// </summary>
    public double DetectorZTarget
    {
        get => _detectorZTarget;
        set => SetProperty(ref _detectorZTarget, value);
    }

    /// <summary>
    /// 载台X 实际位置
    /// </summary>
    public double StageXActual
    {
        get => _stageXActual;
        set => SetProperty(ref _stageXActual, value);
    }

    /// <summary>
    /// 载台X 目标位置
    /// </summary>
    public double StageXTarget
    {
        get => _stageXTarget;
        set => SetProperty(ref _stageXTarget, value);
    }

    /// <summary>
    /// 载台Y 实际位置
    /// </summary>
    public double StageYActual
    {
        get => _stageYActual;
        set => SetProperty(ref _stageYActual, value);
    }

    /// <summary>
    /// 载台Y 目标位置
    /// </summary>
    public double StageYTarget
    {
        get => _stageYTarget;
        set => SetProperty(ref _stageYTarget, value);
    }

    /// <summary>
    /// 探测器摆转 实际角度
    /// </summary>
    public double DetSwingActual
    {
        get => _detSwingActual;
        set => SetProperty(ref _detSwingActual, value);
    }

    /// <summary>
    /// 探测器摆转 目标角度
    /// </summary>
    public double DetSwingTarget
    {
        get => _detSwingTarget;
        set => SetProperty(ref _detSwingTarget, value);
    }

    /// <summary>
    /// 载台旋转 实际角度
    /// </summary>
    public double StageRotActual
    {
        get => _stageRotActual;
        set => SetProperty(ref _stageRotActual, value);
    }

    /// <summary>
    /// 载台旋转 目标角度
    /// </summary>
    public double StageRotTarget
    {
        get => _stageRotTarget;
        set => SetProperty(ref _stageRotTarget, value);
    }

    /// <summary>
    /// 夹具旋转 实际角度
    /// </summary>
    public double FixtureRotActual
    {
        get => _fixtureRotActual;
        set => SetProperty(ref _fixtureRotActual, value);
    }

    /// <summary>
    /// 夹具旋转 目标角度
    /// </summary>
    public double FixtureRotTarget
    {
        get => _fixtureRotTarget;
        set => SetProperty(ref _fixtureRotTarget, value);
    }

    /// <summary>
    /// FOD (Focus to Object Distance)
    /// </summary>
    public double FOD
    {
        get => _fod;
        // FOD, FDD and Magnification have private setters and change only when a
        // GeometryUpdatedEvent arrives.
        private set => SetProperty(ref _fod, value);
    }

    /// <summary>
    /// FDD (Focus to Detector Distance)
    /// </summary>
    public double FDD
    {
        get => _fdd;
        private set => SetProperty(ref _fdd, value);
    }

    /// <summary>
    /// 放大倍率
    /// </summary>
    public double Magnification
    {
        get => _magnification;
        private set => SetProperty(ref _magnification, value);
    }

    /// <summary>
    /// 目标 FOD
    /// </summary>
    public double TargetFOD
    {
        get => _targetFOD;
        // TargetFOD and TargetFDD are operator inputs to ExecuteApplyGeometry. TargetMagnification
        // is not read anywhere in this class.
        set => SetProperty(ref _targetFOD, value);
    }

    /// <summary>
    /// 目标 FDD
    /// </summary>
    public double TargetFDD
    {
        get => _targetFDD;
        set => SetProperty(ref _targetFDD, value);
    }

    /// <summary>
    /// 目标放大倍率
    /// </summary>
    public double TargetMagnification
    {
        get => _targetMagnification;
        set => SetProperty(ref _targetMagnification, value);
    }

    /// <summary>
    /// 舱门状态
    /// </summary>
    public DoorStatus DoorStatus
    {
        get => _doorStatus;
        private set => SetProperty(ref _doorStatus, value);
    }

    /// <summary>
    /// 是否已互锁
    /// </summary>
    public bool IsInterlocked
    {
        get => _isInterlocked;
        private set
        {
            // The two dependent properties are raised on every assignment, even when SetProperty
            // found the value unchanged.
            SetProperty(ref _isInterlocked, value);
            RaisePropertyChanged(nameof(IsNotInterlocked));
            RaisePropertyChanged(nameof(InterlockStatusText));
        }
    }

    /// <summary>
    /// 是否未互锁（用于按钮互斥）
    /// </summary>
    public bool IsNotInterlocked => !_isInterlocked;

    /// <summary>
    /// 互锁状态文本
    /// </summary>
    public string InterlockStatusText => _isInterlocked 
        ? LocalizationHelper.Get("MC_Interlocked") 
        : LocalizationHelper.Get("MC_NotInterlocked");

    /// <summary>
    /// 是否正在移动
    /// </summary>
    public bool IsMoving
    {
        get => _isMoving;
        // Set only by OnAxisStatusChanged, from the status of every linear and rotary axis.
        private set => SetProperty(ref _isMoving, value);
    }

    /// <summary>
    /// PLC 是否已连接（用于按钮 Enable 绑定）
    /// </summary>
    public bool IsPlcConnected => _plcService.IsConnected;

    /// <summary>
    /// Visible when the config enables the axis. The setter is private and is assigned only in the
    /// constructor.
    /// </summary>
    public Visibility StageRotationVisibility
    {
        get => _stageRotationVisibility;
        private set => SetProperty(ref _stageRotationVisibility, value);
    }

    public Visibility FixtureRotationVisibility
    {
        get => _fixtureRotationVisibility;
        private set => SetProperty(ref _fixtureRotationVisibility, value);
    }

    #endregion

    #region Commands

    /// <summary>
    /// The commands are created once in the constructor and never replaced, so bindings and
    /// RaiseCommandCanExecuteChanged always see the same instances.
    /// </summary>
    public DelegateCommand MoveCommand { get; }
    public DelegateCommand StopCommand { get; }
    public DelegateCommand HomeCommand { get; }
    public DelegateCommand OpenDoorCommand { get; }
    public DelegateCommand CloseDoorCommand { get; }
    public DelegateCommand ApplyGeometryCommand { get; }
    public DelegateCommand CopyActualToTargetCommand { get; }
    public DelegateCommand OpenDebugWindowCommand { get; }

    private void ExecuteMove()
    {
        var result = MessageBox.Show(LocalizationHelper.Get("MC_MoveConfirm"), LocalizationHelper.Get("MC_Move"), MessageBoxButton.OKCancel, MessageBoxImage.Question);
        // Closing or cancelling the dialog returns before any target is sent.
        if (result != MessageBoxResult.OK) return;
        // The four linear targets go to the service as a single batch, while each rotary axis gets
        // its own call.
        var linearTargets = new Dictionary<AxisId, double>
        {
            [AxisId.SourceZ] = SourceZTarget,
            [AxisId.DetectorZ] = DetectorZTarget,
            [AxisId.StageX] = StageXTarget,
            [AxisId.StageY] = StageYTarget
        };

        // The detector swing is always commanded. Stage and fixture rotation are commanded only
        // when their panel row is visible, which follows the config check made in the constructor.
        _motionControlService.MoveAllToTarget(linearTargets);
        _motionControlService.MoveRotaryToTarget(RotaryAxisId.DetectorSwing, DetSwingTarget);
        if (StageRotationVisibility == Visibility.Visible)
            _motionControlService.MoveRotaryToTarget(RotaryAxisId.StageRotation, StageRotTarget);
        if (FixtureRotationVisibility == Visibility.Visible)
            _motionControlService.MoveRotaryToTarget(RotaryAxisId.FixtureRotation, FixtureRotTarget);
    }

    private void ExecuteHome()
    {
        var result = MessageBox.Show(LocalizationHelper.Get("MC_HomeConfirm"), LocalizationHelper.Get("MC_Home"), MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (result != MessageBoxResult.OK) return;
        // Homing covers every axis through one service call after the operator confirms.
        _motionControlService.HomeAll();
    }

    /// <summary>
    /// 应用放大倍率/FOD/FDD：把「目标 FOD / 目标 FDD」的位置放到 Source Z / Detector Z 的「目标」里（不直接下发）。
    /// 操作员在同一页确认后点击 MOVE，才会执行联动动作。
    /// </summary>
    private void ExecuteApplyGeometry()
    {
        // The service converts the target FOD and FDD into Source Z and Detector Z positions. A
        // non-null warning means the input was rejected, and then no target field is touched.
        var (sourceZ, detectorZ, warning) = _motionControlService.CalculateGeometryTargets(TargetFOD, TargetFDD);
        if (warning != null)
        {
            // 输入异常属于"用户可恢复"场景：弹提示但不抛异常，避免再被外层 SafeRun 弹一遍"操作失败"
            MessageBox.Show(warning, LocalizationHelper.Get("MC_Geometry_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Only the two Z targets take the computed values. The operator still has to press MOVE to
        // drive them.
        SourceZTarget    = sourceZ;
        DetectorZTarget  = detectorZ;
        // 其它轴的目标同步实际（应用 geometry 不改它们）
        StageXTarget     = StageXActual;
        StageYTarget     = StageYActual;
        DetSwingTarget   = DetSwingActual;
        StageRotTarget   = StageRotActual;
        FixtureRotTarget = FixtureRotActual;
    }

    /// <summary>
    /// A MOVE made right after this copy commands every axis to its current position, so nothing
    /// moves. The operator can then edit single targets from there.
    /// </summary>
    private void ExecuteCopyActualToTarget()
    {
        SourceZTarget = SourceZActual;
        DetectorZTarget = DetectorZActual;
        StageXTarget = StageXActual;
        StageYTarget = StageYActual;
        DetSwingTarget = DetSwingActual;
        StageRotTarget = StageRotActual;
        FixtureRotTarget = FixtureRotActual;
    }

    private void ExecuteOpenDebugWindow()
    {
        // IsLoaded filters out a window that is no longer displayed. A live window is brought to
        // the front instead of opening a second one.
        if (_debugWindow != null && _debugWindow.IsLoaded)
        {
            _debugWindow.Activate();
            return;
        }

        // Owning the window to the main window keeps it above the application and closes it with
        // the main window. ShowInTaskbar still gives it its own taskbar entry.
        _debugWindow = new MotionDebugWindow
        {
            Owner = Application.Current.MainWindow,
            ShowInTaskbar = true
        };
        // Clearing the field on Closed lets the next call create a fresh window, because a closed
        // WPF window cannot be shown again.
        _debugWindow.Closed += (s, e) => _debugWindow = null;
        _debugWindow.Show();
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// The geometry values are copied straight from the event. All seven actual values and the door
    /// status are then re-read from the motion system.
    /// </summary>
    private void OnGeometryUpdated(GeometryData data)
    {
        FOD = data.FOD;
        FDD = data.FDD;
        Magnification = data.Magnification;

        // A failed read stops the refresh at that point. The earlier values keep their new
        // readings and the later ones keep their old readings, and the exception is swallowed.
        try
        {
            SourceZActual = _motionSystem.GetLinearAxis(AxisId.SourceZ).ActualPosition;
            DetectorZActual = _motionSystem.GetLinearAxis(AxisId.DetectorZ).ActualPosition;
            StageXActual = _motionSystem.GetLinearAxis(AxisId.StageX).ActualPosition;
            StageYActual = _motionSystem.GetLinearAxis(AxisId.StageY).ActualPosition;
            DetSwingActual = _motionSystem.GetRotaryAxis(RotaryAxisId.DetectorSwing).ActualAngle;
            StageRotActual = _motionSystem.GetRotaryAxis(RotaryAxisId.StageRotation).ActualAngle;
            FixtureRotActual = _motionSystem.GetRotaryAxis(RotaryAxisId.FixtureRotation).ActualAngle;
            DoorStatus = _motionSystem.SafetyDoor.Status;
        }
        catch
        {
            // 忽略
        }
    }

    private void OnAxisStatusChanged(AxisStatusChangedData data)
    {
        // 同步实际位置（单值更新，不要全量更新以免刷新 UI 全部数字导致抖动）
        UpdateLinearAxisActual(data.AxisId);
        // Only the axis named in the event is re-read among the linear axes. The three rotary
        // angles are always re-read, since the event data is used only to choose a linear axis.
        UpdateRotaryAxesActual();
        // After the door refresh, IsMoving becomes true if any linear or rotary axis is Moving or
        // Homing. For example, if only StageY is Homing, the result is true.
        UpdateDoorStatus();

        // 检查是否正在移动
        IsMoving = _motionSystem.LinearAxes.Values.Any(a => a.Status == AxisStatus.Moving || a.Status == AxisStatus.Homing) ||
                   _motionSystem.RotaryAxes.Values.Any(a => a.Status == AxisStatus.Moving || a.Status == AxisStatus.Homing);
    }

    private void OnDoorStatusChanged(DoorStatus status)
    {
        DoorStatus = status;
        // The event carries only the door status, so the interlock flag is read back from the
        // safety door object.
        IsInterlocked = _motionSystem.SafetyDoor.IsInterlocked;
    }

    private void OnDoorInterlockChanged(bool isInterlocked)
    {
        // Assigning the flag also refreshes IsNotInterlocked and InterlockStatusText through the
        // IsInterlocked setter.
        IsInterlocked = isInterlocked;
    }

    private void OnGeometryApplyRequest(GeometryApplyRequestData data)
    {
        // 来自放大倍率子页的"目标" → 把数值灌进主面板"目标"列，等用户再点 MOVE 才执行
        SourceZTarget    = data.SourceZTarget;
        // The two Z targets come from the request, and the remaining targets take the actual
        // values sent in the event data, not this panel's own actual values.
        DetectorZTarget  = data.DetectorZTarget;
        StageXTarget     = data.StageXActual;
        StageYTarget     = data.StageYActual;
        DetSwingTarget   = data.DetSwingActual;
        StageRotTarget   = data.StageRotActual;
        FixtureRotTarget = data.FixtureRotActual;
    }

    private void UpdateLinearAxisActual(AxisId axisId)
    {
        // An AxisId outside the four listed cases changes nothing.
        switch (axisId)
        {
            case AxisId.SourceZ:
                SourceZActual = _motionSystem.GetLinearAxis(AxisId.SourceZ).ActualPosition;
                break;
            case AxisId.DetectorZ:
                DetectorZActual = _motionSystem.GetLinearAxis(AxisId.DetectorZ).ActualPosition;
                break;
            case AxisId.StageX:
                StageXActual = _motionSystem.GetLinearAxis(AxisId.StageX).ActualPosition;
                break;
            case AxisId.StageY:
                StageYActual = _motionSystem.GetLinearAxis(AxisId.StageY).ActualPosition;
                break;
        }
    }

    /// <summary>
    /// Reads all three rotary angles, including stage and fixture rotation, even when they are
    /// hidden by config.
    /// </summary>
    private void UpdateRotaryAxesActual()
    {
        DetSwingActual = _motionSystem.GetRotaryAxis(RotaryAxisId.DetectorSwing).ActualAngle;
        StageRotActual = _motionSystem.GetRotaryAxis(RotaryAxisId.StageRotation).ActualAngle;
        FixtureRotActual = _motionSystem.GetRotaryAxis(RotaryAxisId.FixtureRotation).ActualAngle;
    }

    /// <summary>
    /// Updates both door fields from the same safety door object.
    /// </summary>
    private void UpdateDoorStatus()
    {
        DoorStatus = _motionSystem.SafetyDoor.Status;
        IsInterlocked = _motionSystem.SafetyDoor.IsInterlocked;
    }

    #endregion

    /// <summary>
    /// Catches every exception from the action and shows its message as a warning, so an exception
    /// is never rethrown to the command infrastructure.
    /// </summary>
    private void SafeRun(Action action)
    {
        try { action(); }
        catch (Exception ex)
        {
            // The inner catch drops any failure of the dialog itself, so SafeRun never throws.
            try { MessageBox.Show(ex.Message, "MotionControl", MessageBoxButton.OK, MessageBoxImage.Warning); } catch { }
        }
    }

    /// <summary>
    /// Called when the PLC connection changes. OpenDebugWindowCommand is left out, and
    /// CopyActualToTargetCommand is included even though it has no CanExecute condition.
    /// </summary>
    private void RaiseCommandCanExecuteChanged()
    {
        MoveCommand.RaiseCanExecuteChanged();
        StopCommand.RaiseCanExecuteChanged();
        HomeCommand.RaiseCanExecuteChanged();
        OpenDoorCommand.RaiseCanExecuteChanged();
        CloseDoorCommand.RaiseCanExecuteChanged();
        ApplyGeometryCommand.RaiseCanExecuteChanged();
        CopyActualToTargetCommand.RaiseCanExecuteChanged();
    }
}
