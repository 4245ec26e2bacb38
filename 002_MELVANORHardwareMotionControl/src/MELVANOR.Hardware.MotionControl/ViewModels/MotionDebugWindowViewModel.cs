using System;
using System.ComponentModel;
using System.Windows;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using MELVANOR.Common.Localization;
using MELVANOR.Hardware.MotionControl.Abstractions;
using MELVANOR.Hardware.MotionControl.Abstractions.Enums;
using MELVANOR.Hardware.MotionControl.Abstractions.Events;
using MELVANOR.Hardware.MotionControl.Config;
using MELVANOR.Hardware.MotionControl.Services;
using MELVANOR.Hardware.Plc.Abstractions;

namespace MELVANOR.Hardware.MotionControl.ViewModels;

/// <summary>
/// 电机调试窗口视图模型 — 调试用的轴运动操作界面 | Motion debug window view-model — debug axis motion operation interface
/// </summary>
public class MotionDebugWindowViewModel : BindableBase
{
    private readonly IMotionControlService _motionControlService;
    private readonly MotionControlConfig _config;
    private readonly IPlcService _plcService;
    private readonly IEventAggregator _eventAggregator;
    private readonly IMotionSystem _motionSystem;

    /// <summary>
    /// PLC 是否已连接（供 XAML 绑定）| Whether PLC is connected (for XAML binding)
    /// </summary>
    public bool IsPlcConnected => _plcService.IsConnected;

    private bool _plcNotConnectedShown = false;

    private double _speedPercent = 100.0;
    private System.Windows.Visibility _stageRotationVisibility;
    private System.Windows.Visibility _fixtureRotationVisibility;

    /// <summary>
    /// 安全执行：PLC 未连接时弹提示，silent=true 时跳过提示
    /// Safe execute: show warning when PLC not connected, skip when silent=true
    /// </summary>
    private void SafeRun(Action action, bool silent = false)
    {
        if (!_plcService.IsConnected)
        {
            if (!silent && !_plcNotConnectedShown)
            {
                // The flag is raised before the modal box and cleared after it closes. While the
                // box is open, further commands return without stacking a second warning. Once it
                // closes, the next disconnected call warns again.
                _plcNotConnectedShown = true;
                var msg = LocalizationHelper.Get("MC_PlcNotConnected");
                // An empty or missing localized message falls back to a fixed English text.
                MessageBox.Show(
                    string.IsNullOrEmpty(msg) ? "PLC not connected" : msg,
                    LocalizationHelper.Get("MC_DebugWindow_Title") ?? "Debug",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                _plcNotConnectedShown = false;
            }
            return;
        }

        try
        {
            action();
        }
        catch (Exception ex)
        {
            // Any exception from the action ends here and only reaches debug output, so a command
            // never throws into the UI.
            System.Diagnostics.Debug.WriteLine($"[MotionDebug] {ex.Message}");
        }
    }

    /// <summary>
    /// 速度百分比 0~100 | Speed percentage 0~100
    /// </summary>
    public double SpeedPercent
    {
        get => _speedPercent;
        set
        {
            SetProperty(ref _speedPercent, value);
            // ActualSpeed is derived from _speedPercent, so it must be refreshed here. For
            // example, DefaultVelocity 50 at SpeedPercent 40 gives 20.
            RaisePropertyChanged(nameof(ActualSpeed));
        }
    }

    /// <summary>
    /// 实际速度 = DefaultVelocity * SpeedPercent / 100 | Actual speed
    /// </summary>
    public double ActualSpeed => _config.DefaultVelocity * _speedPercent / 100.0;

    /// <summary>
    /// 样品台旋转列可见性 | Stage rotation column visibility
    /// </summary>
    public System.Windows.Visibility StageRotationVisibility
    {
        get => _stageRotationVisibility;
        private set => SetProperty(ref _stageRotationVisibility, value);
    }

    /// <summary>
    /// 夹具旋转列可见性 | Fixture rotation column visibility
    /// </summary>
    public System.Windows.Visibility FixtureRotationVisibility
    {
        get => _fixtureRotationVisibility;
        private set => SetProperty(ref _fixtureRotationVisibility, value);
    }

    /// <summary>
    /// Jog 正方向命令（参数：轴名称）| Jog plus command (param: axis name)
    /// </summary>
    public DelegateCommand<string> JogPlusCommand { get; }

    /// <summary>
    /// Jog 负方向命令 | Jog minus command
    /// </summary>
    public DelegateCommand<string> JogMinusCommand { get; }

    /// <summary>
    /// Jog 停止命令 | Jog stop command
    /// </summary>
    public DelegateCommand<string> JogStopCommand { get; }

    /// <summary>
    /// 回归零位命令 | Home axis command
    /// </summary>
    public DelegateCommand<string> HomeAxisCommand { get; }

    /// <summary>
    /// 恢复系统（错误恢复）命令 | Axis reset command
    /// </summary>
    public DelegateCommand AxisResetCommand { get; }

    /// <summary>
    /// 停门命令 | Stop door command
    /// </summary>
    public DelegateCommand StopDoorCommand { get; }

    /// <summary>
    /// 开门命令 | Open door command
    /// </summary>
    public DelegateCommand OpenDoorCommand { get; }

    /// <summary>
    /// 关门命令 | Close door command
    /// </summary>
    public DelegateCommand CloseDoorCommand { get; }

    /// <summary>
    /// 应用几何参数命令 | Apply geometry command
    /// </summary>
    public DelegateCommand ApplyGeometryCommand { get; }

    private double _targetFOD;

    /// <summary>
    /// 目标 FOD (mm) | Target FOD (mm)
    /// </summary>
    public double TargetFOD
    {
        get => _targetFOD;
        set => SetProperty(ref _targetFOD, value);
    }

    private double _targetFDD;

    /// <summary>
    /// 目标 FDD (mm) | Target FDD (mm)
    /// </summary>
    public double TargetFDD
    {
        get => _targetFDD;
        set => SetProperty(ref _targetFDD, value);
    }

    private void ExecuteApplyGeometry()
    {
        var (sourceZ, detectorZ, error) = _motionControlService.CalculateGeometryTargets(TargetFOD, TargetFDD);
        // A non-null error aborts the apply, and the returned Z targets are not used.
        if (error != null)
        {
            MessageBox.Show(
                LocalizationHelper.Get("MC_GeometryCalcFailed", error),
                LocalizationHelper.Get("MC_Geometry_Title"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 弹确认对话框（显示目标参数）| Show confirmation dialog with target values
        var currentStageX = _motionSystem.GetLinearAxis(AxisId.StageX).ActualPosition;
        var currentStageY = _motionSystem.GetLinearAxis(AxisId.StageY).ActualPosition;
        var swingAngle = _motionSystem.GetRotaryAxis(RotaryAxisId.DetectorSwing).ActualAngle;
        var stageAngle = _motionSystem.GetRotaryAxis(RotaryAxisId.StageRotation).ActualAngle;
        var fixtureAngle = _motionSystem.GetRotaryAxis(RotaryAxisId.FixtureRotation).ActualAngle;

        var confirmMsg = LocalizationHelper.Get("MC_GeometryFillConfirm",
            TargetFOD, TargetFDD,
            swingAngle, sourceZ, detectorZ);

        var confirmResult = MessageBox.Show(
            confirmMsg,
            LocalizationHelper.Get("MC_Geometry_Title"),
            MessageBoxButton.OKCancel, MessageBoxImage.Question);
        // Cancel or closing the dialog publishes nothing.
        if (confirmResult != MessageBoxResult.OK) return;

        // 发布几何应用请求事件 | Publish geometry apply request event
        _eventAggregator.GetEvent<GeometryApplyRequestEvent>()
            .Publish(new GeometryApplyRequestData(
                sourceZ, detectorZ, currentStageX, currentStageY,
                swingAngle, stageAngle, fixtureAngle));
    }

    /// <summary>
    /// 构造函数 | Constructor
    /// </summary>
    public MotionDebugWindowViewModel(
        IMotionControlService motionControlService,
        IMotionSystem motionSystem,
        MotionControlConfig config,
        IPlcService plcService,
        IEventAggregator eventAggregator)
    {
        _motionControlService = motionControlService ?? throw new ArgumentNullException(nameof(motionControlService));
        _motionSystem = motionSystem ?? throw new ArgumentNullException(nameof(motionSystem));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _plcService = plcService ?? throw new ArgumentNullException(nameof(plcService));
        _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));

        var cfg = _config;
        // Visible only when the axis has a config entry and that entry is Enabled; a missing entry
        // gives Collapsed. This is evaluated once, so later config changes do not update the
        // column.
        StageRotationVisibility = (cfg.RotaryAxes.ContainsKey(RotaryAxisId.StageRotation) &&
            cfg.RotaryAxes[RotaryAxisId.StageRotation].Enabled)
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

        FixtureRotationVisibility = (cfg.RotaryAxes.ContainsKey(RotaryAxisId.FixtureRotation) &&
            cfg.RotaryAxes[RotaryAxisId.FixtureRotation].Enabled)
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

        // Jog and home commands have no CanExecute predicate and stay enabled while the PLC is
        // disconnected. They rely on SafeRun to return early, with a warning.
        JogPlusCommand = new DelegateCommand<string>(name => SafeRun(() => ExecuteJogPlus(name)));
        JogMinusCommand = new DelegateCommand<string>(name => SafeRun(() => ExecuteJogMinus(name)));
        // Stop runs silently because it fires on button release. A stop that finds the PLC
        // disconnected simply does nothing, with no second prompt after the one from the jog
        // start.
        JogStopCommand = new DelegateCommand<string>(name => SafeRun(() => ExecuteJogStop(name), silent: true));
        // Door, geometry and reset commands are disabled through CanExecute when the PLC is
        // disconnected. SafeRun still checks again at run time in case the state changed.
        StopDoorCommand = new DelegateCommand(() => SafeRun(() => _motionControlService.StopDoor()), () => IsPlcConnected);
        OpenDoorCommand = new DelegateCommand(() => SafeRun(() => _motionControlService.OpenDoor()), () => IsPlcConnected);
        CloseDoorCommand = new DelegateCommand(() => SafeRun(() => _motionControlService.CloseDoor()), () => IsPlcConnected);
        // Running inside SafeRun means the geometry dialogs only appear while connected.
        // Exceptions from the calculation or the publish are also swallowed there.
        ApplyGeometryCommand = new DelegateCommand(() => SafeRun(ExecuteApplyGeometry), () => IsPlcConnected);

        HomeAxisCommand = new DelegateCommand<string>(name => SafeRun(() => ExecuteHomeAxis(name)));
        AxisResetCommand = new DelegateCommand(() => SafeRun(ExecuteAxisReset), () => IsPlcConnected);

        // 监听 PLC 连接状态变化，通知依赖 IsPlcConnected 的按钮刷新 CanExecute
        // Listen to PLC connection changes, refresh CanExecute of IsPlcConnected-dependent commands
        _plcService.PropertyChanged += (_, e) =>
        {
            // Only commands with an IsPlcConnected predicate need refreshing here, which is why
            // the jog and home commands are absent from this list.
            if (e.PropertyName == nameof(IPlcService.IsConnected))
            {
                RaisePropertyChanged(nameof(IsPlcConnected));
                StopDoorCommand.RaiseCanExecuteChanged();
                OpenDoorCommand.RaiseCanExecuteChanged();
                CloseDoorCommand.RaiseCanExecuteChanged();
                ApplyGeometryCommand.RaiseCanExecuteChanged();
                AxisResetCommand.RaiseCanExecuteChanged();
            }
        };
    }

    /// <summary>
    /// 执行 Jog 正方向 | Execute Jog plus direction
    /// </summary>
    private void ExecuteJogPlus(string axisName)
    {
        if (TryParseLinearAxis(axisName, out AxisId axisId))
        {
            _motionControlService.JogStart(axisId, true);
        }
        else if (TryParseRotaryAxis(axisName, out RotaryAxisId rotaryId))
        {
            _motionControlService.JogRotaryStart(rotaryId, true);
        }
    }

    /// <summary>
    /// 执行 Jog 负方向 | Execute Jog minus direction
    /// </summary>
    private void ExecuteJogMinus(string axisName)
    {
        if (TryParseLinearAxis(axisName, out AxisId axisId))
        {
            _motionControlService.JogStart(axisId, false);
        }
        else if (TryParseRotaryAxis(axisName, out RotaryAxisId rotaryId))
        {
            _motionControlService.JogRotaryStart(rotaryId, false);
        }
    }

    /// <summary>
    /// 执行 Jog 停止 | Execute Jog stop
    /// </summary>
    private void ExecuteJogStop(string axisName)
    {
        if (TryParseLinearAxis(axisName, out AxisId axisId))
        {
            _motionControlService.JogStop(axisId);
        }
        else if (TryParseRotaryAxis(axisName, out RotaryAxisId rotaryId))
        {
            _motionControlService.JogRotaryStop(rotaryId);
        }
    }

    /// <summary>
    /// 尝试解析直线轴名称 | Try parse linear axis name
    /// </summary>
    private static bool TryParseLinearAxis(string name, out AxisId id)
    {
        // Enum.TryParse also accepts numeric strings such as "7" that map to no member, and
        // IsDefined rejects those. A null or unknown name returns false. The linear enum is tried
        // first, so a name present in both enums is treated as linear. A name matching neither
        // leaves the jog and home methods doing nothing.
        return Enum.TryParse(name, out id) && Enum.IsDefined(typeof(AxisId), id);
    }

    /// <summary>
    /// 尝试解析旋转轴名称 | Try parse rotary axis name
    /// </summary>
    private static bool TryParseRotaryAxis(string name, out RotaryAxisId id)
    {
        return Enum.TryParse(name, out id) && Enum.IsDefined(typeof(RotaryAxisId), id);
    }

    /// <summary>
    /// 执行回归零位 | Execute home axis
    /// </summary>
    private void ExecuteHomeAxis(string axisName)
    {
        if (TryParseLinearAxis(axisName, out AxisId axisId))
        {
            _motionSystem.GetLinearAxis(axisId).Home();
        }
        else if (TryParseRotaryAxis(axisName, out RotaryAxisId rotaryId))
        {
            _motionSystem.GetRotaryAxis(rotaryId).Home();
        }
    }

    /// <summary>
    /// 执行"恢复系统"（错误恢复）| Execute axis reset (error recovery)
    /// </summary>
    private void ExecuteAxisReset()
    {
        _motionSystem.AxisReset.Reset();
    }
}
