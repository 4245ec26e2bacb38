/*
 * Binds a WPF configuration screen to an X-ray ray-source service, exposing connection state, live
 * device status, filament lifetime and a set of device commands. State reaches the view two ways:
 * the service answers IsInitialized and IsConnected directly, and Prism events (status changes,
 * periodic status data, variable-connection changes) are handled on the UI thread and copied into
 * bindable properties. Connection-level commands and long-running device operations share one busy
 * flag, and every change to it or to connection and interlock state must be followed by re-raising
 * CanExecute so the buttons update. A 60-second dispatcher timer refreshes filament lifetime until
 * Dispose stops it and removes the event subscriptions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using MELVANOR.Common.GeneralForm.Views;
using MELVANOR.Common.Localization.Interfaces;
using MELVANOR.Common.Logging.Interfaces;
using MELVANOR.Hardware.RaySource.Abstractions;
using MELVANOR.Hardware.RaySource.Abstractions.Enums;
using MELVANOR.Hardware.RaySource.Abstractions.Events;
using MELVANOR.Hardware.RaySource.Config;
using MELVANOR.Hardware.RaySource.Services;

namespace MELVANOR.Hardware.RaySource.ViewModels
{
    /// <summary>
    /// 射线源配置界面视图模型
    /// ViewModel for RaySource configuration UI
    /// </summary>
    public class RaySourceConfigViewModel : BindableBase, IDisposable
    {
        /// <summary>
        /// Source of truth for IsInitialized and IsConnected and the target of every command; the
        /// view model keeps no copy of those two flags.
        /// </summary>
        private readonly IRaySourceService _raySourceService;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Supplies the source type text and the per-operation timeouts and is passed to the
        /// progress calculator for long-running operations.
        /// </summary>
        private readonly RaySourceConfig _config;
        private readonly ILoggerService _logger;
        private readonly ILocalizationService _localizationService;
        /// <summary>
        /// Only read when its own IsInitialized is true; until then the lifetime properties keep
        /// their defaults.
        /// </summary>
        private readonly IFilamentLifetimeService _filamentLifetimeService;

        /// <summary>
        /// Created in the constructor and set back to null when stopped, so it is non-null only
        /// while the refresh is running.
        /// </summary>
        private DispatcherTimer _lifetimeRefreshTimer;

        /// <summary>
        /// Busy flag shared by Initialize, ConnectVariables, Disconnect and every long-running
        /// operation; while true, every CanExecute method returns false, which keeps these actions
        /// from overlapping.
        /// </summary>
        private bool _isOperating = false;
        /// <summary>
        /// Makes Dispose idempotent so a second call does not unsubscribe or log again.
        /// </summary>
        private bool _isDisposed = false;

        // 设备状态属性 / Device status properties
        private string _warmUpStatus = "--";
        /// <summary>
        /// Every status string starts as "--", the same placeholder ResetDeviceStatus restores, so
        /// the view shows the same text before the first update and after a disconnect.
        /// </summary>
        private string _vacuumStatus = "--";
        private string _startUpStatus = "--";
        private string _autoCenterStatus = "--";
        private string _filamentAdjustStatus = "--";
        private string _powerMode = "--";
        private bool _isInterlockActive;
        private string _watchdogStatus = "--";
        private bool _isXRayOn;
        private string _txiStatus = "--";
        /// <summary>
        /// Percentage as returned by the lifetime service; it is not computed or clamped here.
        /// </summary>
        private double _filamentLifetime;
        private string _filamentLifetimeText = "";

        /// <summary>
        /// 构造函数
        /// Constructor
        /// </summary>
        public RaySourceConfigViewModel(
            IRaySourceService raySourceService,
            IEventAggregator eventAggregator,
            RaySourceConfig config,
            ILoggerService logger,
            ILocalizationService localizationService,
            IFilamentLifetimeService filamentLifetimeService)
        {
            // Every dependency is required; a null argument throws before any command is created
            // or any event is subscribed.
            _raySourceService = raySourceService ?? throw new ArgumentNullException(nameof(raySourceService));
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // The logger is scoped with ForModule, so every message from this class goes through
            // the scoped instance rather than the injected one.
            _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForModule("RaySource.ConfigVM");
            _localizationService = localizationService ?? throw new ArgumentNullException(nameof(localizationService));
            _filamentLifetimeService = filamentLifetimeService ?? throw new ArgumentNullException(nameof(filamentLifetimeService));

            // Commands are created before the event subscriptions and the Notify calls below, so
            // RaiseCanExecuteChanged has real targets from the first notification on.
            InitializeCommand = new DelegateCommand(ExecuteInitialize, CanExecuteInitialize);
            ConnectVariablesCommand = new DelegateCommand(ExecuteConnectVariables, CanExecuteConnectVariables);
            DisconnectCommand = new DelegateCommand(ExecuteDisconnect, CanExecuteDisconnect);
            // All eight device commands share CanExecuteDeviceCommand, so they enable and disable
            // together.
            TxiOnCommand = new DelegateCommand(ExecuteTxiOn, CanExecuteDeviceCommand);
            TxiOffCommand = new DelegateCommand(ExecuteTxiOff, CanExecuteDeviceCommand);
            HighPowerCommand = new DelegateCommand(ExecuteHighPower, CanExecuteDeviceCommand);
            MicroFocusCommand = new DelegateCommand(ExecuteMicroFocus, CanExecuteDeviceCommand);
            WarmUpSettingCommand = new DelegateCommand(ExecuteWarmUpSetting, CanExecuteDeviceCommand);
            TrainingSettingCommand = new DelegateCommand(ExecuteTrainingSetting, CanExecuteDeviceCommand);
            FilamentCalibrationCommand = new DelegateCommand(ExecuteFilamentCalibration, CanExecuteDeviceCommand);
            AutoCenterSettingCommand = new DelegateCommand(ExecuteAutoCenterSetting, CanExecuteDeviceCommand);

            // UIThread delivery lets the handlers set bound properties and raise CanExecuteChanged
            // directly, without marshalling to the dispatcher themselves.
            _eventAggregator.GetEvent<RaySourceStatusChangedEvent>().Subscribe(OnRaySourceStatusChanged, ThreadOption.UIThread);
            _eventAggregator.GetEvent<StatusUpdatedEvent>().Subscribe(OnStatusUpdated, ThreadOption.UIThread);
            _eventAggregator.GetEvent<VariablesConnectedEvent>().Subscribe(OnVariablesConnectedChanged, ThreadOption.UIThread);

            // The service may already be initialized or connected when this view opens, so both
            // derived states are announced once at construction rather than waiting for the first
            // event.
            NotifyInitializedChanged();
            NotifyConnectedChanged();
            // Reads lifetime once immediately; otherwise the text would stay empty until the first
            // timer tick 60 seconds later.
            RefreshFilamentLifetime();
            StartLifetimeRefreshTimer();

            _logger.Info("射线源配置视图模型已创建 | X-ray source config view model created");
        }

        /// <summary>
        /// 射线源是否已初始化（变量已声明）
        /// Whether the RaySource has been initialized (variables declared)
        /// </summary>
        public bool IsInitialized => _raySourceService.IsInitialized;

        /// <summary>
        /// IsInitialized has no backing field, so this is the only way the view learns it changed;
        /// it also refreshes the three connection commands and ConnectionStatusText, which all
        /// depend on it.
        /// </summary>
        private void NotifyInitializedChanged()
        {
            RaisePropertyChanged(nameof(IsInitialized));
            InitializeCommand?.RaiseCanExecuteChanged();
            ConnectVariablesCommand?.RaiseCanExecuteChanged();
            DisconnectCommand?.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(ConnectionStatusText));
        }

        /// <summary>
        /// 设备变量是否已连接
        /// Whether device variables are connected
        /// </summary>
        public bool IsConnected => _raySourceService.IsConnected;

        /// <summary>
        /// Same pattern as NotifyInitializedChanged for IsConnected; it leaves InitializeCommand
        /// alone because CanExecuteInitialize does not read IsConnected.
        /// </summary>
        private void NotifyConnectedChanged()
        {
            RaisePropertyChanged(nameof(IsConnected));
            ConnectVariablesCommand?.RaiseCanExecuteChanged();
            DisconnectCommand?.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(ConnectionStatusText));
        }

        /// <summary>
        /// 连接状态文本
        /// Connection status text
        /// </summary>
        public string ConnectionStatusText
        {
            get
            {
                // Checks run from most to least connected: connected wins over initialized, and
                // neither gives the disconnected text. For example, initialized but not connected
                // yields the "RaySource_Connected" string. Each branch falls back to a built-in
                // Chinese string when the lookup returns null.
                if (IsConnected) return _localizationService.GetString("RaySource_VariablesConnected") ?? "变量已连接";
                if (IsInitialized) return _localizationService.GetString("RaySource_Connected") ?? "已连接";
                return _localizationService.GetString("RaySource_Disconnected") ?? "未连接";
            }
        }

        /// <summary>
        /// 射线源类型显示文本
        /// Source type display text
        /// </summary>
        public string SourceTypeText => _config.SourceType;

        /// <summary>
        /// 暖机状态
        /// Warm-up status
        /// </summary>
        public string WarmUpStatus
        {
            get => _warmUpStatus;
            // SetProperty raises PropertyChanged only when the value actually differs, so repeated
            // identical status updates do not touch the view.
            private set => SetProperty(ref _warmUpStatus, value);
        }

        /// <summary>
        /// 真空度状态
        /// Vacuum status
        /// </summary>
        public string VacuumStatus
        {
            get => _vacuumStatus;
            private set => SetProperty(ref _vacuumStatus, value);
        }

        /// <summary>
        /// 预热/启机状态
        /// Startup/prewarm status
        /// </summary>
        public string StartUpStatus
        {
            get => _startUpStatus;
            private set => SetProperty(ref _startUpStatus, value);
        }

        /// <summary>
        /// 自动定心状态
        /// Auto-center status
        /// </summary>
        public string AutoCenterStatus
        {
            get => _autoCenterStatus;
            private set => SetProperty(ref _autoCenterStatus, value);
        }

        /// <summary>
        /// 灯丝校准状态
        /// Filament calibration status
        /// </summary>
        public string FilamentAdjustStatus
        {
            get => _filamentAdjustStatus;
            private set => SetProperty(ref _filamentAdjustStatus, value);
        }

        /// <summary>
        /// 工作模式
        /// Power mode
        /// </summary>
        public string PowerMode
        {
            get => _powerMode;
            private set => SetProperty(ref _powerMode, value);
        }

        /// <summary>
        /// 联锁是否激活
        /// Whether interlock is active
        /// </summary>
        public bool IsInterlockActive
        {
            get => _isInterlockActive;
            private set
            {
                // Side effects run only on a real change, because SetProperty returns false for an
                // unchanged value.
                if (SetProperty(ref _isInterlockActive, value))
                {
                    RaisePropertyChanged(nameof(InterlockStatusText));
                    // CanExecuteDeviceCommand reads IsInterlockActive, so every device button must
                    // re-evaluate when it flips.
                    RefreshCommandStates();
                }
            }
        }

        /// <summary>
        /// 联锁状态文本
        /// Interlock status text
        /// </summary>
        public string InterlockStatusText
        {
            // The inactive case is tested first; a null localized string falls back to the
            // built-in text for that state.
            get { return !IsInterlockActive ? (_localizationService.GetString("RaySource_InterlockNormal") ?? "未激活") : (_localizationService.GetString("RaySource_InterlockActive") ?? "激活"); }
        }

        /// <summary>
        /// Watchdog 状态
        /// Watchdog status
        /// </summary>
        public string WatchdogStatus
        {
            get => _watchdogStatus;
            private set => SetProperty(ref _watchdogStatus, value);
        }

        /// <summary>
        /// X-Ray 是否开启
        /// Whether X-Ray is on
        /// </summary>
        public bool IsXRayOn
        {
            get => _isXRayOn;
            private set
            {
                // XRayOnStatusText is computed from IsXRayOn, so it is re-announced only when the
                // flag changes.
                if (SetProperty(ref _isXRayOn, value))
                    RaisePropertyChanged(nameof(XRayOnStatusText));
            }
        }

        /// <summary>
        /// X-Ray 状态文本
        /// XRay status text
        /// </summary>
        public string XRayOnStatusText => IsXRayOn ? (_localizationService.GetString("RaySource_XRayOn") ?? "开启") : (_localizationService.GetString("RaySource_XRayOff") ?? "关闭");

        /// <summary>
        /// TXI 状态
        /// TXI status
        /// </summary>
        public string TxiStatus
        {
            get => _txiStatus;
            private set => SetProperty(ref _txiStatus, value);
        }

        /// <summary>
        /// 灯丝寿命百分比（0~100）
        /// Filament lifetime percentage (0~100)
        /// </summary>
        public double FilamentLifetime
        {
            get => _filamentLifetime;
            // No range check here; the value is whatever RefreshFilamentLifetime received from the
            // service, or 0 after a reset.
            private set => SetProperty(ref _filamentLifetime, value);
        }

        /// <summary>
        /// 灯丝寿命文本（如 "12.5h / 120.0h (10.4%)"）
        /// Filament lifetime text (e.g. "12.5h / 120.0h (10.4%)")
        /// </summary>
        public string FilamentLifetimeText
        {
            get => _filamentLifetimeText;
            private set => SetProperty(ref _filamentLifetimeText, value);
        }

        public DelegateCommand InitializeCommand { get; }
        public DelegateCommand ConnectVariablesCommand { get; }
        public DelegateCommand DisconnectCommand { get; }
        public DelegateCommand TxiOnCommand { get; }
        public DelegateCommand TxiOffCommand { get; }
        public DelegateCommand HighPowerCommand { get; }
        public DelegateCommand MicroFocusCommand { get; }
        public DelegateCommand WarmUpSettingCommand { get; }
        public DelegateCommand TrainingSettingCommand { get; }
        public DelegateCommand FilamentCalibrationCommand { get; }
        public DelegateCommand AutoCenterSettingCommand { get; }

        /// <summary>
        /// 射线源状态变更事件处理
        /// Handle RaySource status changed event
        /// </summary>
        private void OnRaySourceStatusChanged(RaySourceStatus newStatus)
        {
            // Initialization state is re-announced for every status value, not only Unavailable.
            NotifyInitializedChanged();

            // IsConnected is read from the service at this moment, so the displayed status is
            // wiped only if the service still reports connected when Unavailable arrives; for any
            // other status the last received values stay on screen.
            if (newStatus == RaySourceStatus.Unavailable && IsConnected)
            {
                NotifyConnectedChanged();
                ResetDeviceStatus();
            }
        }

        /// <summary>
        /// 设备状态数据更新事件处理
        /// Handle StatusUpdated event
        /// </summary>
        private void OnStatusUpdated(SystemStatusData data)
        {
            // A null payload is ignored, leaving every displayed value unchanged.
            if (data == null) return;

            // 映射设备状态类型值为本地化文本
            // Map device status type values to localized text
            WarmUpStatus = StatusCodeMapper.MapWarmUpStatus(data.WarmUpStatus, _localizationService);
            // Each code is converted through StatusCodeMapper with the localization service, so
            // the view receives display text rather than raw values.
            VacuumStatus = StatusCodeMapper.MapVacuumStatus(data.VacuumStatus, _localizationService);
            StartUpStatus = StatusCodeMapper.MapStartUpStatus(data.StartUpStatus, _localizationService);
            AutoCenterStatus = StatusCodeMapper.MapAutoCenterStatus(data.AutoCenterStatus, _localizationService);
            FilamentAdjustStatus = StatusCodeMapper.MapFilamentAdjustStatus(data.FilamentAdjustStatus, _localizationService);
            PowerMode = StatusCodeMapper.MapPowerMode(data.PowerMode, _localizationService);
            IsInterlockActive = data.IsInterlockActive;
            // Watchdog text is taken as is, with "--" substituted for null so the field never goes
            // blank.
            WatchdogStatus = data.WatchdogStatus ?? "--";
            IsXRayOn = data.IsXRayOn;
            // Interlock and X-ray flags go through their setters above, so a change here can also
            // re-enable or disable the device commands and update their status texts.
            TxiStatus = StatusCodeMapper.MapTxiStatus(data.TxiStatus, _localizationService);
        }

        /// <summary>
        /// 重置设备状态到初始值
        /// Reset device status to initial values
        /// </summary>
        private void ResetDeviceStatus()
        {
            // Returns every status field to its constructor default, so a disconnected device
            // never shows stale readings.
            WarmUpStatus = "--";
            VacuumStatus = "--";
            StartUpStatus = "--";
            AutoCenterStatus = "--";
            FilamentAdjustStatus = "--";
            PowerMode = "--";
            IsInterlockActive = false;
            WatchdogStatus = "--";
            IsXRayOn = false;
            TxiStatus = "--";
            // Filament lifetime is cleared as well, although the timer keeps running; its next
            // tick refills these fields if the lifetime service is still initialized.
            FilamentLifetime = 0;
            FilamentLifetimeText = "";
        }

        /// <summary>
        /// 变量连接状态变更事件处理
        /// Handle VariablesConnected event when another ViewModel changes the state
        /// </summary>
        private void OnVariablesConnectedChanged(bool isConnected)
        {
            // The payload is only logged; both notifications re-read the service, so the displayed
            // state comes from the service, not from the event value.
            NotifyConnectedChanged();
            NotifyInitializedChanged();
            _logger.Info("ConfigVM 收到变量连接状态变更: {IsConnected} | ConfigVM received variables connection state change: {IsConnected}", isConnected);
        }

        private async void ExecuteInitialize()
        {
            // Set before any await so a second click cannot start another operation while this one
            // runs.
            _isOperating = true;
            RefreshCommandStates();
            try
            {
                _logger.Info("用户请求初始化射线源 | User requested to initialize X-ray source");
                // Initialize runs on a pool thread to keep the UI responsive; after the await,
                // execution returns to the UI context, so the message boxes and notifications
                // below run there.
                var result = await Task.Run(() => _raySourceService.Initialize());
                if (result.Success)
                {
                    // Only success re-announces IsInitialized; on failure the service state is
                    // assumed unchanged, so nothing is re-read.
                    NotifyInitializedChanged();
                    _logger.Info("射线源初始化成功 | X-ray source initialized successfully");
                }
                else
                {
                    // The failure result carries the message shown to the user; an exception
                    // instead goes to the catch with its own text.
                    _logger.Warn("射线源初始化失败: {Message} | X-ray source initialization failed: {Message}", result.ErrorMessage);
                    MessageBox.Show($"初始化失败: {result.ErrorMessage}", "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "初始化射线源异常: {Message} | Exception initializing X-ray source: {Message}", ex.Message);
                MessageBox.Show($"初始化异常: {ex.Message}", "异常", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success, failure and exception alike, so the busy flag can never stay
                // stuck and lock every button.
                _isOperating = false;
                RefreshCommandStates();
            }
        }

        /// <summary>
        /// Initialization is offered only once; after the service reports initialized the button
        /// stays disabled until a disconnect changes that.
        /// </summary>
        private bool CanExecuteInitialize() => !_isOperating && !IsInitialized;

        private async void ExecuteConnectVariables()
        {
            _isOperating = true;
            RefreshCommandStates();
            try
            {
                _logger.Info("用户请求连接 PVI 变量 | User requested to connect PVI variables");
                // Success here means only that the connect request was sent; IsConnected is not
                // re-announced, and the view updates when a VariablesConnectedEvent or status
                // event arrives later.
                var result = await Task.Run(() => _raySourceService.ConnectVariables());

                if (result.Success)
                {
                    _logger.Info("PVI 变量连接命令已发送，等待设备确认 | PVI variable connection command sent, waiting for device confirmation");
                }
                else
                {
                    _logger.Warn("PVI 变量连接失败: {Message} | PVI variables connection failed: {Message}", result.ErrorMessage);
                    MessageBox.Show($"连接变量失败: {result.ErrorMessage}", "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "连接变量异常: {Message} | Exception connecting variables: {Message}", ex.Message);
                MessageBox.Show($"连接变量异常: {ex.Message}", "异常", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isOperating = false;
                RefreshCommandStates();
            }
        }

        /// <summary>
        /// Connecting requires a prior initialization and is offered only while not already
        /// connected.
        /// </summary>
        private bool CanExecuteConnectVariables() => !_isOperating && IsInitialized && !IsConnected;

        private async void ExecuteDisconnect()
        {
            _isOperating = true;
            RefreshCommandStates();
            try
            {
                _logger.Info("用户请求断开射线源 | User requested to disconnect X-ray source");
                // Disconnect also runs off the UI thread, and a failure result keeps all current
                // state and displays.
                var result = await Task.Run(() => _raySourceService.Disconnect());
                if (result.Success)
                {
                    // Both states are re-announced because disconnecting can change IsConnected
                    // and IsInitialized.
                    NotifyConnectedChanged();
                    NotifyInitializedChanged();
                    // Lets other view models learn of the disconnect; this instance is subscribed
                    // too, so OnVariablesConnectedChanged also runs here and repeats the same
                    // notifications.
                    _eventAggregator.GetEvent<VariablesConnectedEvent>().Publish(false);
                    // Clears the readings only after a successful disconnect, so the view does not
                    // keep showing the last values received.
                    ResetDeviceStatus();
                    _logger.Info("射线源已断开 | X-ray source disconnected");
                }
                else
                {
                    _logger.Warn("断开射线源失败: {Error} | Disconnect X-ray source failed: {Error}", result.ErrorMessage);
                    MessageBox.Show(result.ErrorMessage, _localizationService.GetString("Message_OperationFailed") ?? "操作失败", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "断开射线源异常: {Message} | Exception disconnecting X-ray source: {Message}", ex.Message);
                MessageBox.Show($"断开异常: {ex.Message}", "异常", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isOperating = false;
                RefreshCommandStates();
            }
        }

        /// <summary>
        /// Disconnect stays available whenever initialized, even if variables were never connected.
        /// </summary>
        private bool CanExecuteDisconnect() => !_isOperating && IsInitialized;

        /// <summary>
        /// Re-raises CanExecuteChanged on all eleven commands; each follows a change to
        /// _isOperating or the interlock flag, which feed every CanExecute method.
        /// </summary>
        private void RefreshCommandStates()
        {
            InitializeCommand?.RaiseCanExecuteChanged();
            ConnectVariablesCommand?.RaiseCanExecuteChanged();
            DisconnectCommand?.RaiseCanExecuteChanged();
            TxiOnCommand?.RaiseCanExecuteChanged();
            TxiOffCommand?.RaiseCanExecuteChanged();
            HighPowerCommand?.RaiseCanExecuteChanged();
            MicroFocusCommand?.RaiseCanExecuteChanged();
            WarmUpSettingCommand?.RaiseCanExecuteChanged();
            TrainingSettingCommand?.RaiseCanExecuteChanged();
            FilamentCalibrationCommand?.RaiseCanExecuteChanged();
            AutoCenterSettingCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// 设备级命令的 CanExecute：连接 + 初始化 + 未操作中 + 联锁已闭合
        /// Device command CanExecute: connected + initialized + not operating + interlock closed
        /// </summary>
        private bool CanExecuteDeviceCommand() => !_isOperating && IsConnected && IsInitialized && IsInterlockActive;

        // ----------------------------
        // 设备级命令执行（即时操作）
        // Device commands execution (immediate)
        // ----------------------------

        private void ExecuteTxiOn()
        {
            _logger.Info("用户请求 TXI ON | User requested TXI ON");
            try
            {
                // Immediate commands call the service synchronously on the UI thread and do not
                // set _isOperating, so the buttons stay enabled while the call runs.
                var result = _raySourceService.TxiOn();
                if (!result.Success)
                {
                    _logger.Error(null, "TXI ON 失败: {ErrorMessage}", result.ErrorMessage);
                    MessageBox.Show(result.ErrorMessage, _localizationService.GetString("RaySource_OperationFailed") ?? "操作失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from immediate commands are only logged; unlike a failure result, the
                // user sees no message box.
                _logger.Error(ex, "TXI ON 异常: {Message}", ex.Message);
            }
        }

        private void ExecuteTxiOff()
        {
            _logger.Info("用户请求 TXI OFF | User requested TXI OFF");
            try
            {
                var result = _raySourceService.TxiOff();
                if (!result.Success)
                {
                    _logger.Error(null, "TXI OFF 失败: {ErrorMessage}", result.ErrorMessage);
                    MessageBox.Show(result.ErrorMessage, _localizationService.GetString("RaySource_OperationFailed") ?? "操作失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "TXI OFF 异常: {Message}", ex.Message);
            }
        }

        private void ExecuteHighPower()
        {
            _logger.Info("用户请求切换到 High Power 模式 | User requested switch to High Power mode");
            try
            {
                // High Power sends mode value 2 and Micro Focus sends 1; the actual mode change
                // shows later through PowerMode in a status update, not here.
                var result = _raySourceService.SetPowerMode(2);
                if (!result.Success)
                {
                    _logger.Error(null, "切换 High Power 模式失败: {ErrorMessage}", result.ErrorMessage);
                    MessageBox.Show(result.ErrorMessage, _localizationService.GetString("RaySource_OperationFailed") ?? "操作失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "切换 High Power 模式异常: {Message}", ex.Message);
            }
        }

        private void ExecuteMicroFocus()
        {
            _logger.Info("用户请求切换到 Micro Focus 模式 | User requested switch to Micro Focus mode");
            try
            {
                var result = _raySourceService.SetPowerMode(1);
                if (!result.Success)
                {
                    _logger.Error(null, "切换 Micro Focus 模式失败: {ErrorMessage}", result.ErrorMessage);
                    MessageBox.Show(result.ErrorMessage, _localizationService.GetString("RaySource_OperationFailed") ?? "操作失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "切换 Micro Focus 模式异常: {Message}", ex.Message);
            }
        }

        // ----------------------------
        // 设备级命令执行（长时间操作）
        // Device commands execution (long-running)
        // ----------------------------

        private async void ExecuteWarmUpSetting()
        {
            _logger.Info("用户打开暖机设置 | User opened warm-up setting");

            // Confirmation happens before any state change, so answering No leaves the busy flag
            // and buttons untouched.
            var confirmResult = MessageBox.Show(
                _localizationService.GetString("RaySource_WarmUp_Confirm") ?? "是否确认执行暖机操作？",
                _localizationService.GetString("RaySource_Confirm_Title") ?? "确认",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmResult != MessageBoxResult.Yes)
            {
                _logger.Info("用户取消暖机操作 | User cancelled warm-up operation");
                return;
            }

            // Each long-running operation passes its own timeout in milliseconds from the config;
            // warm-up uses WarmUpTimeout.
            await ExecuteLongRunningOperation(
                _localizationService.GetString("RaySource_WarmUp_Title") ?? "暖机设置",
                _localizationService.GetString("RaySource_WarmUp_Message") ?? "正在执行暖机操作，请稍候...",
                () => _raySourceService.WarmUp(),
                OperationType.WarmUp,
                _config.WarmUpTimeout);
        }

        private async void ExecuteTrainingSetting()
        {
            _logger.Info("用户打开训机设置 | User opened training setting");

            var confirmResult = MessageBox.Show(
                _localizationService.GetString("RaySource_Training_Confirm") ?? "是否确认执行训机操作？",
                _localizationService.GetString("RaySource_Confirm_Title") ?? "确认",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmResult != MessageBoxResult.Yes)
            {
                _logger.Info("用户取消训机操作 | User cancelled training operation");
                return;
            }

            // Training is bounded by StartUpTimeout and reports progress through the Training
            // operation type.
            await ExecuteLongRunningOperation(
                _localizationService.GetString("RaySource_Training_Title") ?? "训机设置",
                _localizationService.GetString("RaySource_Training_Message") ?? "正在执行训机操作，请稍候...",
                () => _raySourceService.Training(),
                OperationType.Training,
                _config.StartUpTimeout);
        }

        private async void ExecuteFilamentCalibration()
        {
            _logger.Info("用户请求灯丝校准 | User requested filament calibration");

            var confirmResult = MessageBox.Show(
                _localizationService.GetString("RaySource_FilamentCalibration_Confirm") ?? "是否确认执行灯丝校准操作？",
                _localizationService.GetString("RaySource_Confirm_Title") ?? "确认",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmResult != MessageBoxResult.Yes)
            {
                _logger.Info("用户取消灯丝校准操作 | User cancelled filament calibration operation");
                return;
            }

            // Filament calibration waits at most FilamentAdjustTimeout before the timeout warning
            // is shown.
            await ExecuteLongRunningOperation(
                _localizationService.GetString("RaySource_FilamentCalibration_Title") ?? "灯丝校准",
                _localizationService.GetString("RaySource_FilamentCalibration_Message") ?? "正在执行灯丝校准操作，请稍候...",
                () => _raySourceService.FilamentCalibration(),
                OperationType.FilamentCalibration,
                _config.FilamentAdjustTimeout);
        }

        private async void ExecuteAutoCenterSetting()
        {
            _logger.Info("用户请求自动定心 | User requested auto-center");

            var confirmResult = MessageBox.Show(
                _localizationService.GetString("RaySource_AutoCenter_Confirm") ?? "是否确认执行全部电压自动定心操作？",
                _localizationService.GetString("RaySource_Confirm_Title") ?? "确认",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmResult != MessageBoxResult.Yes)
            {
                _logger.Info("用户取消自动定心操作 | User cancelled auto-center operation");
                return;
            }

            // Auto-center is bounded by AutoCenterTimeout; its progress comes from the AutoCenter
            // operation type.
            await ExecuteLongRunningOperation(
                _localizationService.GetString("RaySource_AutoCenter_Title") ?? "自动定心",
                _localizationService.GetString("RaySource_AutoCenter_Message") ?? "正在执行全部电压自动定心操作，请稍候...",
                () => _raySourceService.AutoCenter(),
                OperationType.AutoCenter,
                _config.AutoCenterTimeout);
        }

        /// <summary>
        /// 执行长时间操作的通用流程
        /// Common flow for executing long-running operations
        /// </summary>
        private async Task ExecuteLongRunningOperation(
            string title,
            string message,
            Func<XRayResult> operation,
            OperationType operationType,
            int timeoutMs)
        {
            // Completion is not taken from the command result: the command only starts the
            // operation, and completion is detected from later StatusUpdatedEvent data run through
            // a progress calculator, racing a timeout.
            var progressWindow = new ProgressWindow(title, message, false, _logger);
            // The calculator is built per call from the operation type and config, so progress
            // state is not shared between operations.
            var calculator = new OperationProgressCalculator(operationType, _config);
            // Holds the outcome: true when the calculator reports completion, false when the
            // timeout fires first; TrySetResult makes the losing side a no-op.
            var completionSource = new TaskCompletionSource<bool>();
            // The timeout clock starts here, before the command is sent, so the time the command
            // itself takes counts against the limit; with a timeoutMs of 600000 the wait ends ten
            // minutes after this line even if the device is still working.
            var cts = new CancellationTokenSource(timeoutMs);

            // Local handler capturing this call's window, calculator and completion source, so
            // concurrent subscriptions from different calls would never mix state.
            void OnStatusUpdated(SystemStatusData data)
            {
                if (data == null) return;
                var result = calculator.Calculate(data);
                progressWindow.UpdateProgress(message, result.Progress);
                // Progress is pushed on every update, but the result is set only once; updates
                // arriving after completion move the bar without changing the outcome.
                if (result.IsCompleted && !completionSource.Task.IsCompleted)
                {
                    completionSource.TrySetResult(true);
                }
            }

            try
            {
                // Setting the busy flag before showing the window disables every command for the
                // whole operation, including the wait for device completion.
                _isOperating = true;
                RefreshCommandStates();
                progressWindow.Show();
                progressWindow.UpdateProgress(message, 0);

                // Subscribed before the command is sent so no status update reporting early
                // progress or completion is missed.
                _eventAggregator.GetEvent<StatusUpdatedEvent>().Subscribe(OnStatusUpdated, ThreadOption.UIThread);

                // The command runs on a pool thread; its result reflects only whether the request
                // was accepted.
                var cmdResult = await Task.Run(() => operation());
                if (!cmdResult.Success)
                {
                    _logger.Error(null, "{Title} 操作失败: {ErrorMessage}", title, cmdResult.ErrorMessage);
                    MessageBox.Show(cmdResult.ErrorMessage, _localizationService.GetString("RaySource_OperationFailed") ?? "操作失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Returning here still runs the finally block, which unsubscribes, clears the
                    // busy flag and closes the window.
                    return;
                }

                _logger.Info("{Title} 操作指令已发送，等待设备完成 | {Title} command sent, waiting for device completion", title);

                // The registration is disposed when the block ends, so a timeout firing later
                // cannot touch this completion source after the method has moved on.
                using (cts.Token.Register(() => completionSource.TrySetResult(false)))
                {
                    // Awaits whichever comes first: the calculator reporting completion (true) or
                    // the timeout callback (false).
                    bool completed = await completionSource.Task;
                    if (completed)
                    {
                        progressWindow.UpdateProgress(_localizationService.GetString("RaySource_Operation_Completed") ?? "操作已完成", 100);
                        _logger.Info("{Title} 操作已完成 | {Title} operation completed", title);
                        // Holds the window at 100% for 1.5 seconds so the user sees completion
                        // before it closes in finally.
                        await Task.Delay(1500);
                    }
                    else
                    {
                        _logger.Warn("{Title} 操作超时（{Timeout}ms）| {Title} operation timed out ({Timeout}ms)", title, timeoutMs);
                        MessageBox.Show(_localizationService.GetString("RaySource_Operation_Timeout") ?? "操作超时，请检查设备状态。", _localizationService.GetString("RaySource_Warning") ?? "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions here are only logged; no message box is shown, and cleanup still runs
                // in finally.
                _logger.Error(ex, "{Title} 操作异常: {Message}", title, ex.Message);
            }
            finally
            {
                // Unsubscribe is given a delegate to the same local function over the same
                // closure, so it refers to the handler added above; without it every past
                // operation's handler would keep receiving status data.
                _eventAggregator.GetEvent<StatusUpdatedEvent>().Unsubscribe(OnStatusUpdated);
                cts.Dispose();
                _isOperating = false;
                RefreshCommandStates();
                // The window closes last, after the buttons are re-enabled, on every path
                // including failure and timeout.
                progressWindow.Close();
            }
        }

        /// <summary>
        /// 刷新灯丝寿命数据（主动调用或定时刷新）
        /// Refresh filament lifetime data (manual call or timer refresh)
        /// </summary>
        private void RefreshFilamentLifetime()
        {
            try
            {
                // Returns quietly while the lifetime service is not initialized, leaving the
                // previous values on screen.
                if (!_filamentLifetimeService.IsInitialized)
                    return;

                // All three values come from the service; percentage is not derived from the two
                // second counts here.
                double percentage = _filamentLifetimeService.GetLifetimePercentage();
                double currentSeconds = _filamentLifetimeService.GetCurrentTotalLifeSeconds();
                double thresholdSeconds = _filamentLifetimeService.GetThresholdSeconds();

                // Seconds are converted to hours for display; for example 45000 s gives 12.5 h and
                // 432000 s gives 120.0 h.
                double currentHours = currentSeconds / 3600.0;
                double thresholdHours = thresholdSeconds / 3600.0;

                FilamentLifetime = percentage;
                // With those inputs and a service percentage of 10.4 this yields "12.5h / 120.0h
                // (10.4%)"; F1 rounds each value to one decimal using the current culture.
                FilamentLifetimeText = $"{currentHours:F1}h / {thresholdHours:F1}h ({percentage:F1}%)";
            }
            catch (Exception ex)
            {
                // Any failure in the lifetime service is logged and swallowed, so a timer tick can
                // never throw into the dispatcher.
                _logger.Error(ex, "刷新灯丝寿命数据失败 | Failed to refresh filament lifetime data: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// 启动灯丝寿命定时刷新（仅视图打开时）
        /// Start filament lifetime auto-refresh timer (only while view is open)
        /// </summary>
        private void StartLifetimeRefreshTimer()
        {
            // A DispatcherTimer raises Tick on the dispatcher of the thread that creates it, so
            // the refresh can set bound properties without marshalling.
            _lifetimeRefreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(60)
            };
            // The handler is a named method so StopLifetimeRefreshTimer can detach exactly this
            // subscription.
            _lifetimeRefreshTimer.Tick += OnLifetimeRefreshTimerTick;
            _lifetimeRefreshTimer.Start();
            _logger.Debug("灯丝寿命定时刷新已启动（间隔 60 秒）| Filament lifetime refresh timer started (60s interval)");
        }

        /// <summary>
        /// 停止灯丝寿命定时刷新（视图关闭时释放）
        /// Stop filament lifetime auto-refresh timer (release when view is closed)
        /// </summary>
        private void StopLifetimeRefreshTimer()
        {
            // The null check makes stopping repeatable; the second call finds no timer and does
            // nothing.
            if (_lifetimeRefreshTimer != null)
            {
                _lifetimeRefreshTimer.Stop();
                _lifetimeRefreshTimer.Tick -= OnLifetimeRefreshTimerTick;
                // Dropping the reference after detaching the handler means a stopped timer is
                // never restarted through this field.
                _lifetimeRefreshTimer = null;
                _logger.Debug("灯丝寿命定时刷新已停止 | Filament lifetime refresh timer stopped");
            }
        }

        /// <summary>
        /// 定时器刷新回调
        /// Timer refresh callback
        /// </summary>
        private void OnLifetimeRefreshTimerTick(object sender, EventArgs e)
        {
            // Each tick performs the same guarded refresh as the constructor's first call.
            RefreshFilamentLifetime();
        }

        /// <summary>
        /// 释放资源
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            // Teardown runs once; it stops the timer and removes the three constructor
            // subscriptions, but it does not wait for an operation that is still running.
            if (!_isDisposed)
            {
                StopLifetimeRefreshTimer();
                // Each Unsubscribe passes the same method group used in the constructor, so the
                // matching handler of this instance is the one removed.
                _eventAggregator.GetEvent<RaySourceStatusChangedEvent>().Unsubscribe(OnRaySourceStatusChanged);
                _eventAggregator.GetEvent<StatusUpdatedEvent>().Unsubscribe(OnStatusUpdated);
                _eventAggregator.GetEvent<VariablesConnectedEvent>().Unsubscribe(OnVariablesConnectedChanged);
                _isDisposed = true;
                _logger.Info("射线源配置视图模型已释放 | X-ray source config view model disposed");
            }
        }
    }
}
