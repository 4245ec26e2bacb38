/*
 * Backs an X-ray source control panel by mirroring device state into bindable properties and
 * turning user commands into calls on IRaySourceService. Device state arrives through five Prism
 * event aggregator events, all handled on the UI thread: status changes, status data, errors,
 * operation results and variable connection. Whether the sliders and the on/off buttons are
 * enabled depends on the status, variable connection, interlock, service initialization and an
 * in-progress flag, so each setter that affects these re-raises CanExecuteChanged. The expected
 * order of calls is construction (which subscribes and reads the current status), then
 * AutoInitializeAsync when the page loads, then Dispose when the view closes, which disconnects
 * and unsubscribes.
 */
using System;
using System.Timers;
using System.Windows;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using MELVANOR.Common.Localization.Interfaces;
using MELVANOR.Common.Logging.Interfaces;
using MELVANOR.Hardware.RaySource.Abstractions.Enums;
using MELVANOR.Hardware.RaySource.Abstractions.Events;
using MELVANOR.Hardware.RaySource.Config;
using MELVANOR.Hardware.RaySource.Services;
using MELVANOR.Hardware.RaySource.Views;
using MELVANOR.Common.Helpers;

namespace MELVANOR.Hardware.RaySource.ViewModels
{
    /// <summary>
    /// 射线源操作视图模型 | X-Ray Source Operate View Model
    /// 负责射线源控制界面的业务逻辑 | Handles business logic for ray source control interface
    /// </summary>
    public class RaySourceOperateViewModel : BindableBase, IDisposable
    {
        #region 字段 | Fields

        /// <summary>
        /// Only path to the hardware: every command, status read and disconnect in this class goes
        /// through this service.
        /// </summary>
        private readonly IRaySourceService _raySourceService;
        private readonly IEventAggregator _eventAggregator;
        private readonly RaySourceConfig _config;
        private readonly ILoggerService _logger;
        private readonly ILocalizationService _localizationService;
        /// <summary>
        /// Holds at most one open configuration window; it is cleared by the window's Closed
        /// handler and again in Dispose.
        /// </summary>
        private RaySourceConfigWindow? _configWindow;

        #endregion

        #region 属性 | Properties

        #region 设备状态 | Device Status

        /// <summary>
        /// Starts as Unavailable so both buttons are disabled; the constructor immediately
        /// overwrites it with the service's current status.
        /// </summary>
        private RaySourceStatus _raySourceStatus = RaySourceStatus.Unavailable;
        /// <summary>射线源状态 | X-Ray Source Status (3 states)</summary>
        public RaySourceStatus RaySourceStatus
        {
            get => _raySourceStatus;
            set
            {
                // SetProperty returns true only on a real change, so the computed StatusText and
                // IsSlidersEnabled are raised by hand and the buttons are re-evaluated only on
                // actual transitions. If the setter runs before the commands exist, the ?. skips
                // the call instead of throwing.
                if (SetProperty(ref _raySourceStatus, value))
                {
                    RaisePropertyChanged(nameof(StatusText));
                    RaisePropertyChanged(nameof(IsSlidersEnabled));
                    TurnOnCommand?.RaiseCanExecuteChanged();
                    TurnOffCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>状态文本 | Status Text</summary>
        public string StatusText => RaySourceStatus switch
        {
            RaySourceStatus.Unavailable => _localizationService.GetString("RaySource_StatusUnavailable") ?? "",
            RaySourceStatus.Closed => _localizationService.GetString("RaySource_StatusClosed"),
            RaySourceStatus.Opened => _localizationService.GetString("RaySource_StatusOpened"),
            _ => _localizationService.GetString("RaySource_StatusUnavailable")
        };

        /// <summary>滑块是否可用 | Whether sliders are enabled</summary>
        public bool IsSlidersEnabled => _raySourceService.IsInitialized && _isVariablesConnected;

        /// <summary>
        /// Read directly by IsSlidersEnabled and both CanExecute methods; writes go through the
        /// property so the dependent notifications fire.
        /// </summary>
        private bool _isVariablesConnected = false;
        /// <summary>变量是否已连接| Whether variables are connected</summary>
        public bool IsVariablesConnected
        {
            get => _isVariablesConnected;
            private set
            {
                // The connection state gates the sliders and both buttons, so all three are
                // refreshed.
                if (SetProperty(ref _isVariablesConnected, value))
                {
                    RaisePropertyChanged(nameof(IsSlidersEnabled));
                    TurnOnCommand?.RaiseCanExecuteChanged();
                    TurnOffCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Defaults to false, so turn-on stays disabled until a status update reports the
        /// interlock.
        /// </summary>
        private bool _isInterlockActive;
        /// <summary>X光机联锁正常 | X-ray interlock normal</summary>
        public bool IsInterlockActive
        {
            get => _isInterlockActive;
            private set
            {
                if (SetProperty(ref _isInterlockActive, value))
                {
                    // The interlock gates only turn-on, so only that command is re-evaluated;
                    // turn-off stays possible whatever the interlock reports.
                    TurnOnCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Set on the first call to AutoInitializeAsync, so its body runs at most once per
        /// instance, even if that run failed.
        /// </summary>
        private bool _autoInitialized = false;

        #endregion

        #region 电压控制 | Voltage Control

        /// <summary>
        /// Copied from the config in the constructor; the class does not write it again.
        /// </summary>
        private double _voltageMin;
        /// <summary>电压范围最小值 | Voltage range minimum</summary>
        public double VoltageMin
        {
            get => _voltageMin;
            set => SetProperty(ref _voltageMin, value);
        }

        private double _voltageMax;
        /// <summary>电压范围最大值 | Voltage range maximum</summary>
        public double VoltageMax
        {
            get => _voltageMax;
            set => SetProperty(ref _voltageMax, value);
        }

        private double _voltageValue;
        /// <summary>电压值 | Voltage value</summary>
        public double VoltageValue
        {
            get => _voltageValue;
            // Rounds to a whole number before storing, e.g. 80.4 stores 80 and 80.6 stores 81;
            // Math.Round's default to-even rule turns 80.5 into 80.
            set => SetProperty(ref _voltageValue, Math.Round(value, 0));
        }

        /// <summary>
        /// Written only from device status data in OnStatusUpdated.
        /// </summary>
        private double _voltageActual;
        /// <summary>实时电压 | Actual Voltage</summary>
        public double VoltageActual
        {
            get => _voltageActual;
            // Does not raise VoltageActualText, so any writer must raise it too, as
            // OnStatusUpdated does.
            set => SetProperty(ref _voltageActual, value);
        }

        /// <summary>实时电压文本 | Actual Voltage Text</summary>
        public string VoltageActualText => string.Format(
            _localizationService.GetString("RaySource_ActualValueLabel"),
            VoltageActual.ToString("F1"));

        #endregion

        #region 电流控制 | Current Control

        private double _currentMin;
        /// <summary>电流范围最小值 | Current range minimum</summary>
        public double CurrentMin
        {
            get => _currentMin;
            set => SetProperty(ref _currentMin, value);
        }

        /// <summary>
        /// Copied from the config in the constructor, like the voltage range.
        /// </summary>
        private double _currentMax;
        /// <summary>电流范围最大值 | Current range maximum</summary>
        public double CurrentMax
        {
            get => _currentMax;
            set => SetProperty(ref _currentMax, value);
        }

        private double _currentValue;
        /// <summary>电流值 | Current value</summary>
        public double CurrentValue
        {
            get => _currentValue;
            // Same whole-number rounding as VoltageValue, e.g. 250.7 stores 251.
            set => SetProperty(ref _currentValue, Math.Round(value, 0));
        }

        private double _currentActual;
        /// <summary>实时电流 | Actual Current</summary>
        public double CurrentActual
        {
            get => _currentActual;
            // Does not raise CurrentActualText; the caller raises it after a change.
            set => SetProperty(ref _currentActual, value);
        }

        /// <summary>实时电流文本 | Actual Current Text</summary>
        public string CurrentActualText => string.Format(
            _localizationService.GetString("RaySource_ActualValueLabel"),
            CurrentActual.ToString("F1"));

        #endregion

        #region 命令 | Commands

        /// <summary>开启射线命令 | Turn On Command</summary>
        public DelegateCommand TurnOnCommand { get; }

        /// <summary>关闭射线命令 | Turn Off Command</summary>
        public DelegateCommand TurnOffCommand { get; }

        /// <summary>应用电压命令 | Apply Voltage Command</summary>
        public DelegateCommand ApplyVoltageCommand { get; }

        /// <summary>应用电流命令 | Apply Current Command</summary>
        public DelegateCommand ApplyCurrentCommand { get; }

        /// <summary>设置按钮命令（打开外部高级程序）| Settings Command</summary>
        public DelegateCommand SettingsCommand { get; }

        /// <summary>配置按钮命令（打开配置界面）| Config Command</summary>
        public DelegateCommand ConfigCommand { get; }

        #endregion

        /// <summary>是否正在从设备状态更新（防止循环触发应用命令）| Whether updating from device status</summary>
        public bool IsUpdatingFromDevice { get; private set; } = false;

        /// <summary>
        /// Makes Dispose a no-op after its first complete run.
        /// </summary>
        private bool _isDisposed = false;
        /// <summary>
        /// Set around TurnOn/TurnOff so both CanExecute methods return false during the call; it is
        /// cleared in finally so an exception cannot leave both buttons disabled.
        /// </summary>
        private bool _isOperating = false; // 操作锁：防止用户连续点击 | Operation lock to prevent rapid user clicks

        #endregion

        #region 构造函数 | Constructor

        /// <summary>
        /// 构造函数 | Constructor
        /// </summary>
        public RaySourceOperateViewModel(
            IRaySourceService raySourceService,
            IEventAggregator eventAggregator,
            RaySourceConfig config,
            ILoggerService logger,
            ILocalizationService localizationService)
        {
            // Null arguments throw at construction rather than failing later inside a handler.
            _raySourceService = raySourceService ?? throw new ArgumentNullException(nameof(raySourceService));
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // The stored logger is the one returned by ForModule, so every message from this class
            // goes through it.
            _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForModule("RaySource.ViewModel");
            _localizationService = localizationService ?? throw new ArgumentNullException(nameof(localizationService));

            _logger.Info("射线源操作视图模型已创建 | X-ray source operate view model created");

            // 初始化电压和电流范围 | Initialize voltage and current ranges
            VoltageMin = _config.MinVoltage;
            // ApplyVoltage and ApplyCurrent validate against _config directly, not against these
            // bound range properties.
            VoltageMax = _config.MaxVoltage;
            CurrentMin = _config.MinCurrent;
            CurrentMax = _config.MaxCurrent;

            // 初始化滑块值为最小值 | Initialize slider values to minimum
            VoltageValue = _config.MinVoltage;
            // Sliders start at the minimum; OnStatusUpdated later replaces them with the values
            // the device reports as set.
            CurrentValue = _config.MinCurrent;

            // 初始化命令 | Initialize commands
            TurnOnCommand = new DelegateCommand(ExecuteTurnOn, CanExecuteTurnOn);
            // The commands are created before SubscribeEvents and UpdateStatusFromService so that
            // setters raising CanExecuteChanged find them. ApplyVoltage and ApplyCurrent have no
            // CanExecute and guard themselves with IsSlidersEnabled instead.
            TurnOffCommand = new DelegateCommand(ExecuteTurnOff, CanExecuteTurnOff);
            ApplyVoltageCommand = new DelegateCommand(ApplyVoltage);
            ApplyCurrentCommand = new DelegateCommand(ApplyCurrent);
            SettingsCommand = new DelegateCommand(ExecuteSettings, CanExecuteSettings);
            ConfigCommand = new DelegateCommand(ExecuteConfig);

            // 订阅事件 | Subscribe to events
            SubscribeEvents();

            // 初始化状态 | Initialize status
            UpdateStatusFromService();
        }

        #endregion

        #region 事件订阅 | Event Subscription

        /// <summary>
        /// Every subscription uses ThreadOption.UIThread so the handlers can set bound properties
        /// and show message boxes; Dispose unsubscribes these same five handlers.
        /// </summary>
        private void SubscribeEvents()
        {
            _eventAggregator.GetEvent<RaySourceStatusChangedEvent>().Subscribe(OnRaySourceStatusChanged, ThreadOption.UIThread);
            _eventAggregator.GetEvent<StatusUpdatedEvent>().Subscribe(OnStatusUpdated, ThreadOption.UIThread);
            _eventAggregator.GetEvent<ErrorOccurredEvent>().Subscribe(OnErrorOccurred, ThreadOption.UIThread);
            _eventAggregator.GetEvent<OperationResultEvent>().Subscribe(OnOperationResult, ThreadOption.UIThread);
            _eventAggregator.GetEvent<VariablesConnectedEvent>().Subscribe(OnVariablesConnectedChanged, ThreadOption.UIThread);
        }

        /// <summary>
        /// Applies a pushed status and logs connection transitions. IsSlidersEnabled is raised
        /// again even when the status did not change.
        /// </summary>
        private void OnRaySourceStatusChanged(RaySourceStatus newStatus)
        {
            // Captured before assignment because the setter overwrites the field that the
            // transition checks compare against.
            var oldStatus = RaySourceStatus;
            RaySourceStatus = newStatus;
            RaisePropertyChanged(nameof(IsSlidersEnabled));

            if (oldStatus == RaySourceStatus.Unavailable && (newStatus == RaySourceStatus.Opened || newStatus == RaySourceStatus.Closed))
            {
                _logger.Info("射线源连接已建立 | Ray Source Connected");
            }

            // Opened or Closed going to Unavailable clears the variable connection, which disables
            // the sliders and both buttons until a VariablesConnectedEvent with true arrives.
            if (newStatus == RaySourceStatus.Unavailable && (oldStatus == RaySourceStatus.Opened || oldStatus == RaySourceStatus.Closed))
            {
                IsVariablesConnected = false;
                _logger.Warn("ViewModel 检测到连接丢失（状态变为 Unavailable）| ViewModel detected connection lost (status changed to Unavailable)");
            }
        }

        /// <summary>
        /// Copies device status data into the bound properties, re-reads the status from the
        /// service and takes the interlock flag. It is also called directly by
        /// RefreshStatusFromDevice.
        /// </summary>
        private void OnStatusUpdated(SystemStatusData? statusData)
        {
            // A null payload leaves every property unchanged.
            if (statusData == null) return;

            // 标记正在从设备更新，防止触发应用命令
            IsUpdatingFromDevice = true;
            // try/finally ensures IsUpdatingFromDevice is reset even if a property update throws.
            try
            {
                // 更新实时电压和电流
                if (Math.Abs(statusData.ActualVoltage - VoltageActual) > 0.01)
                {
                    // Updates only when the change exceeds 0.01, e.g. 80.004 against 80.0 is
                    // ignored; the text is raised by hand because the setter does not raise it.
                    VoltageActual = statusData.ActualVoltage;
                    RaisePropertyChanged(nameof(VoltageActualText));
                }

                if (Math.Abs(statusData.ActualCurrent - CurrentActual) > 0.01)
                {
                    CurrentActual = statusData.ActualCurrent;
                    RaisePropertyChanged(nameof(CurrentActualText));
                }

                // 更新设定值（显示设备当前设定的值，而不是用户输入的值）
                // 只有在设备返回有效值时才更新
                if (statusData.SetVoltage >= _config.MinVoltage && Math.Abs(statusData.SetVoltage - VoltageValue) > 0.5)
                {
                    // A set value is taken only if it is at least the configured minimum and
                    // differs by more than 0.5. For example, with the slider at 80, a reading of
                    // 80.4 is ignored and 81 moves the slider to 81; a reading of 0 below a
                    // minimum of 10 leaves the slider alone.
                    VoltageValue = Math.Round(statusData.SetVoltage, 0);
                }

                if (statusData.SetCurrent >= _config.MinCurrent && Math.Abs(statusData.SetCurrent - CurrentValue) > 0.5)
                {
                    // Same filter for current: readings below MinCurrent or within 0.5 of the
                    // slider are ignored.
                    CurrentValue = Math.Round(statusData.SetCurrent, 0);
                }

                // 更新状态
                RaySourceStatus = _raySourceService.CurrentStatus;

                // 联锁状态
                IsInterlockActive = statusData.IsInterlockActive;
            }
            finally
            {
                // The flag is true only while this method's body runs, so outside readers can tell
                // device-driven value changes from user edits.
                IsUpdatingFromDevice = false;
            }
        }

        private void OnErrorOccurred(string? errorMessage)
        {
            // Every error event opens a modal box, which blocks the UI thread until the user
            // dismisses it.
            MessageBox.Show(errorMessage, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void OnOperationResult(OperationResultData? resultData)
        {
            if (resultData == null) return;

            // Only failures are shown; successful results are dropped silently.
            if (!resultData.IsSuccess)
            {
                MessageBox.Show(resultData.Message, "操作失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Only a true connection state allows the UI to control the device; a true value also
        /// triggers an immediate device read.
        /// </summary>
        private void OnVariablesConnectedChanged(bool isConnected)
        {
            // 更新 ViewModel 的连接状态：只有这个状态为 true 时界面才能控制设备
            IsVariablesConnected = isConnected;

            _logger.Info("收到变量连接状态变更: {IsConnected} | Received variables connection state change: {IsConnected}", isConnected);

            if (isConnected)
            {
                _logger.Info("变量已连接，主动读取最新状态 | Variables Connected, actively reading latest status");
                // Reads the device right away so set values, actual values and interlock are
                // current as soon as the controls become enabled.
                RefreshStatusFromDevice();
            }
        }

        #endregion

        #region 命令执行 | Command Execution

        /// <summary>
        /// Sends the turn-on command. RaySourceStatus is not changed here; the buttons follow when
        /// a status event or status update arrives.
        /// </summary>
        private void ExecuteTurnOn()
        {
            _isOperating = true;
            // Re-raised immediately so both buttons show disabled while the service call runs.
            TurnOnCommand.RaiseCanExecuteChanged();
            TurnOffCommand.RaiseCanExecuteChanged();
            try
            {
                _logger.Info("用户请求开启射线 | User requested to turn on X-ray");

                var result = _raySourceService.TurnOn();
                if (result.Success)
                {
                    _logger.Info("射线开启指令发送成功 | X-ray turned on successfully");
                }
                else
                {
                    _logger.Warn("射线开启指令发送失败: {Error} | X-ray turn on failed: {Error}", result.ErrorMessage);
                    // A failed result is both logged and shown to the user, with the service's
                    // error message.
                    MessageBox.Show(result.ErrorMessage, "开启失败", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and shown rather than propagated out of the command.
                _logger.Error(ex, "开启射线源异常: {Message} | Exception turning on X-ray: {Message}", ex.Message);
                MessageBox.Show("开启射线源异常: " + ex.Message, "异常", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isOperating = false;
                TurnOnCommand.RaiseCanExecuteChanged();
                TurnOffCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// All five conditions must hold, e.g. Closed, interlock true, variables connected, service
        /// initialized and no operation in progress enables it; any one false disables it.
        /// </summary>
        private bool CanExecuteTurnOn()
        {
            return !_isOperating && _isVariablesConnected
                && IsInterlockActive
                && RaySourceStatus == RaySourceStatus.Closed
                && _raySourceService.IsInitialized;
        }

        /// <summary>
        /// Mirrors ExecuteTurnOn with TurnOff, including the operation lock and the error dialogs.
        /// </summary>
        private void ExecuteTurnOff()
        {
            _isOperating = true;
            TurnOnCommand.RaiseCanExecuteChanged();
            TurnOffCommand.RaiseCanExecuteChanged();
            try
            {
                _logger.Info("用户请求关闭射线 | User requested to turn off X-ray");

                var result = _raySourceService.TurnOff();
                if (result.Success)
                {
                    _logger.Info("射线关闭指令发送成功 | X-ray turned off successfully");
                }
                else
                {
                    _logger.Warn("射线关闭指令发送失败: {Error} | X-ray turn off failed: {Error}", result.ErrorMessage);
                    MessageBox.Show(result.ErrorMessage, "关闭失败", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "关闭射线源异常: {Message} | Exception turning off X-ray: {Message}", ex.Message);
                MessageBox.Show("关闭射线源异常: " + ex.Message, "异常", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isOperating = false;
                TurnOnCommand.RaiseCanExecuteChanged();
                TurnOffCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// No interlock check here, so turn-off stays enabled while Opened even when the interlock
        /// reports false.
        /// </summary>
        private bool CanExecuteTurnOff()
        {
            return !_isOperating && _isVariablesConnected
                && RaySourceStatus == RaySourceStatus.Opened
                && _raySourceService.IsInitialized;
        }

        /// <summary>
        /// Starts or brings forward the external program named by AdvanceExePath; a failure is
        /// logged and shown as a warning.
        /// </summary>
        private void ExecuteSettings()
        {
            var exePath = _config.AdvanceExePath;

            _logger.Info("用户点击高级按钮，目标程序: {ExePath} | User clicked advance button, target program: {ExePath}", exePath);

            // The result reports success, whether a new process was started and an error message.
            var result = ProcessHelper.StartOrActivate(exePath, true);

            if (result.Success)
            {
                var action = result.IsNewlyStarted ? "已启动 | started" : "已激活 | activated";
                _logger.Info("外部程序{Action} | External program {Action}", action, action);
            }
            else
            {
                _logger.Warn("外部程序操作失败: {Error} | External program operation failed: {Error}", result.ErrorMessage);
                // Falls back to a fixed caption if the localized string comes back null.
                MessageBox.Show(result.ErrorMessage, _localizationService.GetString("RaySource_Warning") ?? "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private bool CanExecuteSettings()
        {
            // Never changes, so SettingsCommand never needs RaiseCanExecuteChanged.
            return true; // "高级参数"按钮始终可用，不受射线状态影响
        }

        /// <summary>
        /// Opens the configuration window as a modeless single instance.
        /// </summary>
        private void ExecuteConfig()
        {
            _logger.Info("用户点击配置按钮 | User clicked config button");

            // 单例窗口：如果已打开，激活并前置
            if (_configWindow != null && _configWindow.IsLoaded)
            {
                // A second click brings the existing window forward instead of opening another.
                _configWindow.Activate();
                return;
            }

            // 创建并显示配置窗口（非独占，允许同时操作主界面）
            _configWindow = new RaySourceConfigWindow
            {
                Owner = System.Windows.Application.Current.MainWindow,
                ShowInTaskbar = false
            };
            // Clearing the field on Closed lets the next click create a fresh window; Show returns
            // at once, so the main window stays usable.
            _configWindow.Closed += (s, e) => _configWindow = null;
            _configWindow.Show();
        }

        /// <summary>
        /// Sends the slider voltage to the device after checking it against the configured range.
        /// </summary>
        private void ApplyVoltage()
        {
            // Read before the guard; the value is already rounded by the VoltageValue setter.
            var voltageValue = (float)VoltageValue;

            // When the sliders are disabled the call returns silently, without logging.
            if (!IsSlidersEnabled) return;

            // 验证电压值范围
            if (voltageValue < _config.MinVoltage || voltageValue > _config.MaxVoltage)
            {
                // An out-of-range value is logged and not sent, e.g. 200 with a maximum of 160;
                // the slider keeps the rejected value.
                _logger.Warn("电压值超出范围: {Voltage}kV，忽略提交 | Voltage out of range: {Voltage}kV, ignoring apply",
                    voltageValue);
            }
            else
            {
                try
                {
                    _logger.Debug("用户确认电压值: {Voltage}kV | User confirmed voltage: {Voltage}kV", voltageValue);

                    // On failure the slider is reset to the actual value only if that is at least
                    // the minimum; the setter rounds it, e.g. 79.6 becomes 80, while an actual of
                    // 0 below a minimum of 10 leaves the slider unchanged.
                    var result = _raySourceService.SetVoltage(voltageValue);
                    if (!result.Success)
                    {
                        _logger.Warn("电压设置失败: {Error} | Voltage setting failed: {Error}", result.ErrorMessage);
                        // 设置失败，重置滑块为实时值
                        if (VoltageActual >= _config.MinVoltage)
                            VoltageValue = VoltageActual;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "设置电压异常: {Message} | Exception setting voltage: {Message}", ex.Message);
                    // An exception is logged, shown in a dialog and triggers the same conditional
                    // reset to the actual value.
                    MessageBox.Show("设置电压异常: " + ex.Message, "异常", MessageBoxButton.OK, MessageBoxImage.Error);
                    // 异常时重置滑块为实时值
                    if (VoltageActual >= _config.MinVoltage)
                        VoltageValue = VoltageActual;
                }
            }
        }

        /// <summary>
        /// Same flow as ApplyVoltage for current, checked against MinCurrent and MaxCurrent.
        /// </summary>
        private void ApplyCurrent()
        {
            var currentValue = (float)CurrentValue;

            if (!IsSlidersEnabled) return;

            // 验证电流值范围
            if (currentValue < _config.MinCurrent || currentValue > _config.MaxCurrent)
            {
                _logger.Warn("电流值超出范围: {Current}μA，忽略提交 | Current out of range: {Current}μA, ignoring apply",
                    currentValue);
            }
            else
            {
                try
                {
                    _logger.Debug("用户确认电流值: {Current}μA | User confirmed current: {Current}μA", currentValue);

                    // On a failed result or an exception, CurrentValue falls back to CurrentActual
                    // only when CurrentActual is at least MinCurrent.
                    var result = _raySourceService.SetCurrent(currentValue);
                    if (!result.Success)
                    {
                        _logger.Warn("电流设置失败: {Error} | Current setting failed: {Error}", result.ErrorMessage);
                        // 设置失败，重置滑块为实时值
                        if (CurrentActual >= _config.MinCurrent)
                            CurrentValue = CurrentActual;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "设置电流异常: {Message} | Exception setting current: {Message}", ex.Message);
                    MessageBox.Show("设置电流异常: " + ex.Message, "异常", MessageBoxButton.OK, MessageBoxImage.Error);
                    // 异常时重置滑块为实时值
                    if (CurrentActual >= _config.MinCurrent)
                        CurrentValue = CurrentActual;
                }
            }
        }

        #endregion

        #region 辅助方法 | Helper Methods

        /// <summary>
        /// Pulls the service's status once; later changes arrive through the subscribed events.
        /// </summary>
        private void UpdateStatusFromService()
        {
            RaySourceStatus = _raySourceService.CurrentStatus;
        }

        /// <summary>
        /// Reads the system status synchronously and routes it through OnStatusUpdated; failures
        /// and exceptions are only logged, never shown.
        /// </summary>
        private void RefreshStatusFromDevice()
        {
            try
            {
                var result = _raySourceService.ReadSystemStatus();
                // Data is applied only when the read succeeded and Data is a SystemStatusData;
                // anything else goes to the warning branch.
                if (result.Success && result.Data is SystemStatusData statusData)
                {
                    OnStatusUpdated(statusData);
                    _logger.Info("已从设备刷新最新状态 | Refreshed latest status from device");
                }
                else
                {
                    _logger.Warn("读取设备状态失败: {Error} | Failed to read device status: {Error}", result.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "刷新设备状态异常: {Message} | Exception refreshing device status: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// 自动初始化：页面加载时自动初始化并连接设备。
        /// </summary>
        public async System.Threading.Tasks.Task AutoInitializeAsync()
        {
            // The flag is set before the await, so a second call made while the first is awaiting
            // returns immediately.
            if (_autoInitialized) return;
            _autoInitialized = true;

            // Skips initialization only when the service is initialized and the variables are
            // connected; either one missing runs the full sequence.
            if (_raySourceService.IsInitialized && _isVariablesConnected)
            {
                _logger.Info("射线源已初始化且变量已连接，跳过自动初始化 | Ray source already initialized and variables connected, skipping auto-init");
                return;
            }

            _logger.Info("开始自动初始化流程 | Starting auto-initialization sequence");

            // 初始化并连接设备
            var result = await _raySourceService.InitializeAndConnectAsync();
            // Success does not set IsVariablesConnected; that changes only when a
            // VariablesConnectedEvent arrives.
            if (result.Success)
            {
                _logger.Info("自动初始化命令已发送，等待设备确认 | Auto-initialization command sent, waiting for device confirmation");
            }
            else
            {
                _logger.Warn("自动初始化流程失败: {Error} | Auto-initialization sequence failed: {Error}", result.ErrorMessage);
            }
        }

        #endregion

        #region IDisposable 实现 | IDisposable Implementation

        /// <summary>
        /// 释放资源 | Dispose resources
        /// 窗口关闭时断开设备连接并取消事件订阅
        /// </summary>
        public void Dispose()
        {
            // Disconnects the device if initialized, closes the configuration window and
            // unsubscribes all five handlers.
            if (!_isDisposed)
            {
                // 关闭设备连接
                if (_raySourceService.IsInitialized)
                {
                    _logger.Info("界面关闭，执行断开操作 | View closing, executing disconnect");
                    // Wait blocks the calling thread for up to 5 seconds. On timeout it returns
                    // false without cancelling the disconnect and Dispose carries on; an exception
                    // from Disconnect comes out of Wait as an AggregateException and is logged
                    // here.
                    try
                    {
                        // 在后台线程执行断开操作，5秒超时
                        System.Threading.Tasks.Task.Run(() => _raySourceService.Disconnect())
                            .Wait(TimeSpan.FromSeconds(5));
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn("断开射线源异常: {Message} | Disconnect exception: {Message}", ex.Message);
                    }
                }

                // 关闭配置窗口（如果已打开）
                if (_configWindow != null && _configWindow.IsLoaded)
                {
                    // Close also fires the window's Closed handler, which clears the field too.
                    _configWindow.Close();
                    _configWindow = null;
                }

                // 取消事件订阅 | Unsubscribe events
                _eventAggregator.GetEvent<RaySourceStatusChangedEvent>().Unsubscribe(OnRaySourceStatusChanged);
                // Unsubscribe matches the same method delegates that were passed to Subscribe.
                _eventAggregator.GetEvent<StatusUpdatedEvent>().Unsubscribe(OnStatusUpdated);
                _eventAggregator.GetEvent<ErrorOccurredEvent>().Unsubscribe(OnErrorOccurred);
                _eventAggregator.GetEvent<OperationResultEvent>().Unsubscribe(OnOperationResult);
                _eventAggregator.GetEvent<VariablesConnectedEvent>().Unsubscribe(OnVariablesConnectedChanged);

                // Set only after every step above, so a later call does nothing.
                _isDisposed = true;
            }
        }

        #endregion
    }
}
