/*
 * Wraps a single X-ray source device behind a service that checks state before each call, logs it
 * and reports outcomes as XRayResult values or Prism events. The device is created by a factory
 * from the configured source type. The usual order is Initialize, then ConnectVariables
 * (InitializeAndConnectAsync runs both), then parameter setting and TurnOn or TurnOff, and finally
 * Disconnect, EmergencyShutdown or Dispose. Service state lives in _isInitializedFlag,
 * CurrentStatus and _currentSource. CurrentStatus is written by this class's own commands and also
 * by RaySourceStatusChangedEvent, which the class both subscribes to and publishes. That same
 * event handler starts and stops filament usage timing.
 */
using System;
using System.Threading.Tasks;
using Prism.Events;
using MELVANOR.Common.Logging.Interfaces;
using MELVANOR.Hardware.RaySource.Abstractions;
using MELVANOR.Hardware.RaySource.Abstractions.Events;
using MELVANOR.Hardware.RaySource.Abstractions.Enums;
using MELVANOR.Hardware.RaySource.Config;

namespace MELVANOR.Hardware.RaySource.Services
{
    /// <summary>
    /// XPX射线源设备服务实现:  提供射线源的服务层接口，封装设备操作
    /// (Service layer implementation for XPX X-ray source device: Provides service interface, encapsulates device operations)
    /// </summary>
    public class RaySourceService : IRaySourceService, IDisposable
    {
        #region 私有字段 (Private Fields)

        /// <summary>
        /// Builds the device instance from the configured source type; it is called only inside
        /// Initialize, and only while _currentSource is null.
        /// </summary>
        private readonly IRaySourceFactory _factory;
        /// <summary>
        /// Supplies SourceType, the Validate check that runs before every initialization, and the
        /// inclusive voltage and current limits that SetVoltage and SetCurrent enforce.
        /// </summary>
        private readonly RaySourceConfig _config;
        /// <summary>
        /// Carries RaySourceStatusChangedEvent in both directions: the constructor subscribes to
        /// it, and TurnOn, TurnOff, Disconnect and EmergencyShutdown publish it, so each of those
        /// publications also reaches OnRaySourceStatusChangedFromDevice. Also used for
        /// ErrorOccurredEvent, OperationResultEvent and StatusUpdatedEvent.
        /// </summary>
        private readonly IEventAggregator _eventAggregator;
        private readonly ILoggerService _logger;
        /// <summary>
        /// Times filament use. This service starts it when status becomes Opened and stops it when
        /// status leaves Opened, on Disconnect and on EmergencyShutdown, and does so only while the
        /// lifetime service reports IsInitialized.
        /// </summary>
        private readonly IFilamentLifetimeService _filamentLifetimeService;
        /// <summary>
        /// Device instance created lazily by Initialize. Disconnect and EmergencyShutdown leave it
        /// in place so a later Initialize reuses it; only Dispose disposes it and clears the
        /// reference.
        /// </summary>
        private IXRaySource _currentSource;
        /// <summary>
        /// Set only at the end of a Dispose call that completed without an exception; if disposal
        /// throws, the flag stays false and a second Dispose runs the whole sequence again.
        /// </summary>
        private bool _isDisposed = false;
        /// <summary>
        /// Serializes Initialize, ConnectVariables, TurnOn, TurnOff, Disconnect, the two setters
        /// and the advanced operations. The read methods, ClearErrors, EmergencyShutdown and the
        /// status handler do not take it. With Prism's default publisher-thread delivery, a status
        /// event published inside one of these methods runs the handler synchronously while the
        /// lock is still held.
        /// </summary>
        private readonly object _lockObj = new object();
        /// <summary>
        /// True only after the device's Initialize reported success. It is cleared by Disconnect,
        /// by EmergencyShutdown and by an Unavailable status event. IsInitialized additionally
        /// requires _currentSource to be non-null.
        /// </summary>
        private bool _isInitializedFlag = false;
        /// <summary>
        /// Status at which the filament timer was last successfully started or stopped. It starts
        /// as null, so the first Opened event always counts as a change, and repeated events with
        /// the same status are ignored. Disconnect and EmergencyShutdown set it to Unavailable so
        /// that their own Unavailable event does not act on the timer a second time.
        /// </summary>
        private RaySourceStatus? _lastFilamentRecordedStatus = null;  // Track last logged RaySource status in FilamentMonitor mode (跟踪 FilamentMonitor 模式下最后记录的 RaySource 状态)

        #endregion

        #region 属性 (Properties)

        /// <summary>
        /// 当前射线源实例(Current X-ray source instance)
        /// </summary>
        public IXRaySource CurrentSource => _currentSource;

        /// <summary>
        /// 是否已初始化(Whether initialized)
        /// </summary>
        public bool IsInitialized => _isInitializedFlag && _currentSource != null;

        /// <summary>
        /// 是否已开启(Whether X-ray is on)
        /// </summary>
        public bool IsXRayOn => CurrentStatus == RaySourceStatus.Opened;

        /// <summary>
        /// 是否已连接(Whether connected)
        /// </summary>
        public bool IsConnected => _currentSource?.IsConnected ?? false;

        /// <summary>
        /// 获取当前射线源状态 (Gets the current X-ray source status)
        /// </summary>
        public RaySourceStatus CurrentStatus { get; private set; } = RaySourceStatus.Unavailable;

        #endregion

        #region 构造函数 (Constructor)

        /// <summary>
        /// 构造函数(传统构造函数，兼容 Prism)
        /// (Constructor for X-ray source service, for Prism compatibility)
        /// </summary>
        public RaySourceService(
            IRaySourceFactory factory,
            RaySourceConfig config,
            IEventAggregator eventAggregator,
            ILoggerService logger,
            IFilamentLifetimeService filamentLifetimeService)
        {
            // Every dependency is required. A null argument throws ArgumentNullException before
            // the status subscription is made, so a partly built service never receives events.
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            // The logger is null-checked first and then replaced by the result of ForModule, so
            // every message from this class goes through that module-scoped logger.
            _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForModule("RaySource.Service");
            _filamentLifetimeService = filamentLifetimeService ?? throw new ArgumentNullException(nameof(filamentLifetimeService));

            // Right after this log line, the constructor subscribes the private handler to
            // RaySourceStatusChangedEvent. Status pushed by the device and status published by
            // this class's own commands both pass through OnRaySourceStatusChangedFromDevice.
            _logger.Info("射线源服务已创建 | RaySource service created");
            
            // 订阅设备状态变更事件，更新服务层状态 (Subscribe to device status change events to update service layer status)
            _eventAggregator.GetEvent<RaySourceStatusChangedEvent>().Subscribe(OnRaySourceStatusChangedFromDevice);
        }

        #endregion

        #region 核心公共方法 (Core Public Methods)

        /// <summary>
        /// 初始化射线源设备(Initializes the X-ray source device)
        /// </summary>
        /// <returns>初始化结果(Initialization result)</returns>
        public XRayResult Initialize()
        {
            // 在锁外获取配置值，避免将 _config 引用带入锁范围
            string sourceType = _config.SourceType;
            
            // Everything from the duplicate check to setting _isInitializedFlag happens under the
            // lock, so two concurrent Initialize calls cannot both create an instance or both call
            // the device's Initialize.
            lock (_lockObj)
            {
                try
                {
                    _logger.Info("开始初始化射线源，类型: {SourceType} | Starting X-ray source initialization, type: {SourceType}", sourceType);

                    // 检查是否已经初始化 (Check if already initialized)
                    if (IsInitialized)
                    {
                        // A second call after success is reported as an error, not treated as a
                        // no-op. InitializeAndConnectAsync avoids this by checking IsInitialized
                        // first.
                        _logger.Warn("射线源已初始化，请勿重复初始化 | X-ray source already initialized");
                        return XRayResult.Error("射线源已初始化，请勿重复初始化");
                    }

                    // 验证配置 (Validate configuration)
                    _logger.Debug("验证配置参数 | Validating configuration parameters");
                    // Validation runs on every call, before any instance is created, so a bad
                    // configuration leaves _currentSource untouched.
                    var (isValid, errorMessage) = _config.Validate();
                    if (!isValid)
                    {
                        _logger.Error(null, "配置验证失败: {ErrorMessage} | Configuration validation failed: {ErrorMessage}", errorMessage);
                        return XRayResult.Error($"配置验证失败: {errorMessage}");
                    }

                    // 使用工厂创建射线源实例 (Use factory to create X-ray source instance)
                    if (_currentSource == null)
                    {
                        // Creation happens only when no instance exists. After Disconnect or
                        // EmergencyShutdown the flag is false but the instance remains, so the
                        // else branch reuses it.
                        _logger.Debug("创建射线源实例: {SourceType} | Creating X-ray source instance: {SourceType}", sourceType);
                        _currentSource = _factory.CreateRaySource(sourceType);
                        // A null from the factory leaves _currentSource null, so the next
                        // Initialize call asks the factory again.
                        if (_currentSource == null)
                        {
                            _logger.Error(null, "创建射线源实例失败: {SourceType} | Failed to create X-ray source instance: {SourceType}", sourceType);
                            return XRayResult.Error($"创建射线源实例失败: {sourceType}");
                        }
                    }
                    else
                    {
                        _logger.Debug("复用已有射线源实例 | Reusing existing X-ray source instance");
                    }

                    // 调用源设备初始化方法 (Call source device initialization method)
                    _logger.Info("调用射线源初始化方法 | Calling X-ray source initialization method");
                    // The device's own result is returned unchanged; only its Success value
                    // decides whether the service counts as initialized.
                    var result = _currentSource.Initialize();
                    
                    if (result.Success)
                    {
                        // Set only here, after the device confirmed. A failed device Initialize
                        // keeps the instance but leaves IsInitialized false, so every
                        // IsInitialized-guarded method keeps refusing.
                        _isInitializedFlag = true;
                        _logger.Info("射线源初始化成功: {SourceType} | X-ray source initialized successfully: {SourceType}", sourceType);
                    }
                    else
                    {
                        _logger.Error(null, "射线源初始化失败: {ErrorMessage} | X-ray source initialization failed: {ErrorMessage}", result.ErrorMessage);
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    // Exceptions here become an Error result plus an ErrorOccurredEvent instead of
                    // being rethrown, unlike TurnOn, TurnOff, the setters and the read methods.
                    var error = $"初始化异常: {ex.Message}";
                    _logger.Error(ex, "射线源初始化异常: {Message} | X-ray source initialization exception: {Message}", ex.Message);
                    _eventAggregator.GetEvent<ErrorOccurredEvent>().Publish(error);
                    return XRayResult.Error(error);
                }
            }
        }

        /// <summary>
        /// 连接 PVI 变量(Connects PVI variables)
        /// </summary>
        /// <returns>连接结果(Connection result)</returns>
        public XRayResult ConnectVariables()
        {
            // Connecting requires a successful Initialize. Without it, the guard returns an Error
            // result without touching the device or the lock.
            if (!IsInitialized || _currentSource == null)
            {
                _logger.Warn("射线源未初始化，无法连接变量 | X-ray source not initialized, cannot connect variables");
                return XRayResult.Error("射线源未初始化，无法连接变量");
            }

            lock (_lockObj)
            {
                try
                {
                    _logger.Info("开始连接 PVI 变量 | Starting PVI variable connection");

                    // Success here means the connection command was issued. IsConnected comes from
                    // the device and may not become true until the device confirms, as the success
                    // log message states.
                    var result = _currentSource.ConnectVariables();
                    
                    if (result.Success)
                    {
                        _logger.Info("PVI 变量连接命令已发送，等待设备层确认 | PVI variable connection command sent, waiting for device confirmation");
                    }
                    else
                    {
                        _logger.Error(null, "PVI 变量连接失败: {ErrorMessage} | PVI variable connection failed: {ErrorMessage}", result.ErrorMessage);
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    // Handled as in Initialize: the exception is logged, ErrorOccurredEvent is
                    // published and an Error result is returned.
                    var error = $"连接变量异常: {ex.Message}";
                    _logger.Error(ex, "连接变量异常: {Message} | Connect variables exception: {Message}", ex.Message);
                    _eventAggregator.GetEvent<ErrorOccurredEvent>().Publish(error);
                    return XRayResult.Error(error);
                }
            }
        }

        /// <summary>
        /// 开启射线(Turn X-ray on)
        /// </summary>
        /// <returns>操作结果(Operation result)</returns>
        public XRayResult TurnOn()
        {
            // TurnOn requires initialization, not just a connection; the advanced operations
            // further down check only IsConnected.
            if (!IsInitialized || _currentSource == null)
            {
                _logger.Warn("射线源未初始化，无法开启射线 | X-ray source not initialized, cannot turn on");
                return XRayResult.Error("射线源未初始化，无法开启射线");
            }

            // Fast path without the lock: a repeated request while CurrentStatus is Opened returns
            // Ok, so callers see a duplicate as success. Only Opened short-circuits; Closed and
            // Unavailable both go on to the device.
            if (CurrentStatus == RaySourceStatus.Opened)
            {
                _logger.Warn("射线已处于开启状态，忽略重复请求 | X-ray already opened, ignoring duplicate request");
                return XRayResult.Ok("射线已开启");
            }

            // Status is checked again under the lock. Between the first check and taking the lock,
            // another thread may have completed TurnOn, or a device event may have set Opened.
            lock (_lockObj)
            {
                try
                {
                    // 再次检查状态（防止竞态条件）
                    if (CurrentStatus == RaySourceStatus.Opened)
                    {
                        _logger.Warn("射线已处于开启状态，忽略重复请求 | X-ray already opened, ignoring duplicate request");
                        return XRayResult.Ok("射线已开启");
                    }

                    _logger.Info("开始开启射线 | Starting to turn on X-ray");

                    // On failure the device result is returned and CurrentStatus keeps its
                    // previous value.
                    var result = _currentSource.TurnOn();
                    
                    if (result.Success)
                    {
                        // 立即更新服务层状态 (Immediately update service layer status)
                        CurrentStatus = RaySourceStatus.Opened;
                        // CurrentStatus is set to Opened before the publish that follows, so
                        // IsXRayOn is already true for subscribers. The publish also reaches this
                        // class's own handler, which writes Opened again and, with filament timing
                        // active and the timer off, starts filament usage. Example: with status
                        // Closed and last recorded Closed, a successful TurnOn makes the handler
                        // see Opened != Closed and call StartFilamentUsage.
                        _logger.Info("射线开启成功，状态更新为 Opened | X-ray turned on successfully, status updated to Opened");
                        
                        // 发布状态变更事件 (Publish status change event)
                        _eventAggregator.GetEvent<RaySourceStatusChangedEvent>().Publish(CurrentStatus);
                    }
                    else
                    {
                        _logger.Error(null, "射线开启失败: {ErrorMessage} | X-ray turn on failed: {ErrorMessage}", result.ErrorMessage);
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and rethrown, so callers of TurnOn must handle them;
                    // CurrentStatus is not changed.
                    _logger.Error(ex, "开启射线异常: {Message} | Exception turning on X-ray: {Message}", ex.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// 关闭射线(Turn X-ray off)
        /// </summary>
        /// <returns>操作结果(Operation result)</returns>
        public XRayResult TurnOff()
        {
            if (!IsInitialized || _currentSource == null)
            {
                _logger.Warn("射线源未初始化，无法关闭射线 | X-ray source not initialized, cannot turn off");
                return XRayResult.Error("射线源未初始化，无法关闭射线");
            }

            // Mirror of TurnOn: only Closed short-circuits with Ok, while from Opened or
            // Unavailable the command is sent to the device.
            if (CurrentStatus == RaySourceStatus.Closed)
            {
                _logger.Warn("射线已处于关闭状态，忽略重复请求 | X-ray already closed, ignoring duplicate request");
                return XRayResult.Ok("射线已关闭");
            }

            // Status is rechecked under the lock for the same reason as in TurnOn.
            lock (_lockObj)
            {
                try
                {
                    // 再次检查状态（防止竞态条件）
                    if (CurrentStatus == RaySourceStatus.Closed)
                    {
                        _logger.Warn("射线已处于关闭状态，忽略重复请求 | X-ray already closed, ignoring duplicate request");
                        return XRayResult.Ok("射线已关闭");
                    }

                    _logger.Info("开始关闭射线 | Starting to turn off X-ray");

                    var result = _currentSource.TurnOff();
                    
                    if (result.Success)
                    {
                        // 立即更新服务层状态 (Immediately update service layer status)
                        CurrentStatus = RaySourceStatus.Closed;
                        // Publishing Closed lets the handler stop a running filament timer; the
                        // handler then records Closed as the last filament status.
                        _logger.Info("射线关闭成功，状态更新为 Closed | X-ray turned off successfully, status updated to Closed");
                        
                        // 发布状态变更事件 (Publish status change event)
                        _eventAggregator.GetEvent<RaySourceStatusChangedEvent>().Publish(CurrentStatus);
                    }
                    else
                    {
                        _logger.Error(null, "射线关闭失败: {ErrorMessage} | X-ray turn off failed: {ErrorMessage}", result.ErrorMessage);
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    // Rethrown as in TurnOn; CurrentStatus keeps its previous value.
                    _logger.Error(ex, "关闭射线异常: {Message} | Exception turning off X-ray: {Message}", ex.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// 断开连接(Disconnect)
        /// </summary>
        /// <returns>操作结果(Operation result)</returns>
        public XRayResult Disconnect()
        {
            // Unlike the other commands, Disconnect has no initialization guard. It can always
            // run, and on its normal path it ends with the service uninitialized and Unavailable.
            lock (_lockObj)
            {
                try
                {
                    _logger.Info("开始断开射线源连接 | Starting X-ray source disconnection");

                    // With no instance there is nothing to close, but the service state is still
                    // reset and Unavailable is published so listeners agree with it. The filament
                    // timer is not touched on this path.
                    if (_currentSource == null)
                    {
                        _logger.Warn("射线源实例不存在，无需断开 | X-ray source instance does not exist, no need to disconnect");
                        _isInitializedFlag = false;
                        CurrentStatus = RaySourceStatus.Unavailable;
                        _eventAggregator.GetEvent<RaySourceStatusChangedEvent>().Publish(CurrentStatus);
                        return XRayResult.Ok("射线源已断开");
                    }

                    // 优雅关闭设备，失败仅记录警告(Graceful device shutdown, failures are only logged as warnings)
                    try
                    {
                        // CloseOff has its own try block so that a failing or throwing device
                        // still lets the state reset below run.
                        var result = _currentSource.CloseOff();
                        if (!result.Success)
                        {
                            _logger.Warn("优雅关闭返回失败: {ErrorMessage} | Graceful shutdown returned failure: {ErrorMessage}", result.ErrorMessage);
                        }
                    }
                    catch (Exception closeEx)
                    {
                        _logger.Warn("优雅关闭异常: {Message} | Graceful shutdown exception: {Message}", closeEx.Message);
                    }

                    // 无论成功还是失败,都更新服务层状态 (Update service layer status regardless of success or failure)
                    _isInitializedFlag = false;
                    // Flag and status are reset before the publish further down. Because the flag
                    // is already false when the handler sees Unavailable, the handler's
                    // connection-lost branch and its StatusUpdatedEvent are skipped for a
                    // deliberate disconnect.
                    CurrentStatus = RaySourceStatus.Unavailable;
                    
                    // 停止灯丝计时器（如果正在计时）(Stop filament timer if monitoring)
                    if (_filamentLifetimeService.IsInitialized && _filamentLifetimeService.IsFilamentOn)
                    {
                        // The timer is stopped here directly and the last recorded status set to
                        // Unavailable. When the handler receives the Unavailable event it finds no
                        // change and does not call StopFilamentUsage a second time.
                        _filamentLifetimeService.StopFilamentUsage();
                        _lastFilamentRecordedStatus = RaySourceStatus.Unavailable;
                    }
                    
                    _logger.Info("射线源连接已断开，状态更新为 Unavailable | X-ray source disconnected, status updated to Unavailable");
                    
                    // 发布状态变更事件(Publish status change event)
                    _eventAggregator.GetEvent<RaySourceStatusChangedEvent>().Publish(CurrentStatus);
                    
                    // 断开连接是终止操作,返回成功(Disconnection is a termination operation, always return success)
                    return XRayResult.Ok();
                }
                catch (Exception ex)
                {
                    // Reached only if a step outside the inner CloseOff block throws. That error
                    // is reported as an Error result and an ErrorOccurredEvent rather than
                    // rethrown.
                    var error = $"断开连接异常: {ex.Message}";
                    _logger.Error(ex, "射线源断开连接异常: {Message} | X-ray source disconnection exception: {Message}", ex.Message);
                    _eventAggregator.GetEvent<ErrorOccurredEvent>().Publish(error);
                    return XRayResult.Error(error);
                }
            }
        }

        /// <summary>
        /// 紧急关闭:立即关闭射线源并断开连接(Emergency shutdown: Immediately turn off X-ray and disconnect)
        /// </summary>
        /// <returns>操作结果(Operation result)</returns>
        /// <remarks>
        /// 确保操作成功完成，不抛出异常，记录所有错误 (Ensure operation completes successfully, no exceptions thrown, log all errors)
        /// </remarks>
        public XRayResult EmergencyShutdown()
        {
            // Takes no lock and has no initialization guard, so it runs even while another thread
            // holds _lockObj. Dispose also calls it.
            try
            {
                _logger.Warn("执行紧急关闭程序 | Executing emergency shutdown");

                // The device steps run only when an instance exists; otherwise only the service
                // state is reset.
                if (_currentSource != null)
                {
                    // 1. 强制关闭射线(Force turn off X-ray)
                    _logger.Info("紧急关闭：关闭射线 | Emergency shutdown: turning off X-ray");
                    try
                    {
                        // The TurnOff result is ignored. Each device step has its own try block,
                        // so an exception from TurnOff still lets CloseOff run.
                        _currentSource.TurnOff();
                    }
                    catch (Exception turnOffEx)
                    {
                        _logger.Warn("紧急关闭：关闭射线异常: {Message} | Emergency shutdown: turn off exception: {Message}", turnOffEx.Message);
                    }

                    // 2. 强制完全关闭设备(Force full device shutdown)
                    _logger.Info("紧急关闭：完全关闭设备 | Emergency shutdown: fully shutting down device");
                    try
                    {
                        _currentSource.CloseOff();
                    }
                    catch (Exception closeEx)
                    {
                        _logger.Warn("紧急关闭：完全关闭设备异常: {Message} | Emergency shutdown: close off exception: {Message}", closeEx.Message);
                    }
                }

                // 3. 更新服务层状态(Update service layer status)
                _isInitializedFlag = false;
                // Same reset and filament stop as Disconnect, in the same order before publishing.
                // The handler therefore neither stops the timer twice nor raises the
                // connection-lost StatusUpdatedEvent.
                CurrentStatus = RaySourceStatus.Unavailable;
                
                // 停止灯丝计时器（如果正在计时）(Stop filament timer if monitoring)
                if (_filamentLifetimeService.IsInitialized && _filamentLifetimeService.IsFilamentOn)
                {
                    _filamentLifetimeService.StopFilamentUsage();
                    _lastFilamentRecordedStatus = RaySourceStatus.Unavailable;
                }
                
                _logger.Info("紧急关闭完成，状态更新为 Unavailable | Emergency shutdown completed, status updated to Unavailable");
                
                // 发布状态变更事件和操作结果事件(Publish status change event and operation result event)
                _eventAggregator.GetEvent<RaySourceStatusChangedEvent>().Publish(CurrentStatus);
                // Besides the status event, an OperationResultEvent reports the shutdown as
                // successful. This path returns Ok even when the device steps above failed,
                // because their failures were only logged.
                _eventAggregator.GetEvent<OperationResultEvent>().Publish(
                    new OperationResultData("紧急关闭", true, "紧急关闭完成"));

                // 紧急关闭是安全保障操作,始终返回成功(Emergency shutdown is a safety operation, always return success)
                return XRayResult.Ok("紧急关闭完成");
            }
            catch (Exception ex)
            {
                // Only failures outside the per-step try blocks, such as in the filament service
                // or in event publishing, arrive here; they become an Error result plus an
                // ErrorOccurredEvent.
                var error = $"紧急关闭异常: {ex.Message}";
                _logger.Error(ex, "紧急关闭异常: {Message} | Emergency shutdown exception: {Message}", ex.Message);
                _eventAggregator.GetEvent<ErrorOccurredEvent>().Publish(error);
                
                // 紧急关闭是安全保障操作,即使异常也要返回错误(Emergency shutdown is a safety operation, return error even on exception)
                return XRayResult.Error(error);
            }
        }

        #endregion

        #region 参数设置方法 (Parameter Setting Methods)

        /// <summary>
        /// 设置电压(Sets the voltage)
        /// </summary>
        /// <param name="voltage">电压值(kV)(Voltage value in kV)</param>
        /// <returns>操作结果(Operation result)</returns>
        public XRayResult SetVoltage(float voltage)
        {
            // Parameter setting requires a successful Initialize.
            if (!IsInitialized || _currentSource == null)
            {
                _logger.Warn("射线源未初始化，无法设置电压 | X-ray source not initialized, cannot set voltage");
                return XRayResult.Error("射线源未初始化，无法设置电压");
            }

            // Limits are inclusive and checked before the lock, so an out-of-range value never
            // reaches the device. Example: with MinVoltage 20 and MaxVoltage 90, 90 is accepted
            // and 90.5 returns an error naming the 20-90kV range.
            if (voltage < _config.MinVoltage || voltage > _config.MaxVoltage)
            {
                _logger.Warn("电压参数超出范围: {Voltage}kV，有效范围: {Min}-{Max}kV | Voltage out of range: {Voltage}kV, valid range: {Min}-{Max}kV", voltage, _config.MinVoltage, _config.MaxVoltage);
                return XRayResult.Error($"电压参数超出范围：{_config.MinVoltage}-{_config.MaxVoltage}kV");
            }

            lock (_lockObj)
            {
                try
                {
                    _logger.Info("设置电压: {Voltage}kV | Setting voltage: {Voltage}kV", voltage);

                    // The device result is returned as is; the service does not store the value it
                    // set.
                    var result = _currentSource.SetVoltage(voltage);
                    
                    if (result.Success)
                    {
                        _logger.Info("电压设置成功: {Voltage}kV | Voltage set successfully: {Voltage}kV", voltage);
                    }
                    else
                    {
                        _logger.Error(null, "电压设置失败: {ErrorMessage} | Voltage setting failed: {ErrorMessage}", result.ErrorMessage);
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    // Exceptions are rethrown after logging, as in TurnOn.
                    _logger.Error(ex, "设置电压异常: {Message} | Exception setting voltage: {Message}", ex.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// 设置电流(Sets the current)
        /// </summary>
        /// <param name="current">电流值(μA)(Current value in μA)</param>
        /// <returns>操作结果(Operation result)</returns>
        public XRayResult SetCurrent(float current)
        {
            if (!IsInitialized || _currentSource == null)
            {
                _logger.Warn("射线源未初始化，无法设置电流 | X-ray source not initialized, cannot set current");
                return XRayResult.Error("射线源未初始化，无法设置电流");
            }

            // Same inclusive range rule as SetVoltage, using MinCurrent and MaxCurrent in μA; for
            // example, a value equal to MaxCurrent passes.
            if (current < _config.MinCurrent || current > _config.MaxCurrent)
            {
                _logger.Warn("电流参数超出范围: {Current}μA，有效范围: {Min}-{Max}μA | Current out of range: {Current}μA, valid range: {Min}-{Max}μA", current, _config.MinCurrent, _config.MaxCurrent);
                return XRayResult.Error($"电流参数超出范围：{_config.MinCurrent}-{_config.MaxCurrent}μA");
            }

            lock (_lockObj)
            {
                try
                {
                    _logger.Info("设置电流: {Current}μA | Setting current: {Current}μA", current);

                    // Sent under the lock, so a current change cannot interleave with TurnOn,
                    // TurnOff or a voltage change.
                    var result = _currentSource.SetCurrent(current);
                    
                    if (result.Success)
                    {
                        _logger.Info("电流设置成功: {Current}μA | Current set successfully: {Current}μA", current);
                    }
                    else
                    {
                        _logger.Error(null, "电流设置失败: {ErrorMessage} | Current setting failed: {ErrorMessage}", result.ErrorMessage);
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "设置电流异常: {Message} | Exception setting current: {Message}", ex.Message);
                    // Rethrown after logging, as in SetVoltage.
                    throw;
                }
            }
        }

        /// <summary>
        /// 读取实际电压值(Reads actual voltage)
        /// </summary>
        /// <returns>操作结果，包含电压值(Operation result containing voltage value)</returns>
        public XRayResult ReadVoltage()
        {
            // Reads are guarded like the setters but do not take _lockObj, so they can run while a
            // locked command is in progress on another thread.
            if (!IsInitialized || _currentSource == null)
            {
                _logger.Warn("射线源未初始化，无法读取电压 | X-ray source not initialized, cannot read voltage");
                return XRayResult.Error("射线源未初始化");
            }

            try
            {
                _logger.Debug("读取实际电压 | Reading actual voltage");
                
                // The measured value arrives in result.Data. A failed read is logged only as a
                // warning and returned to the caller.
                var result = _currentSource.ReadVoltage();
                
                if (result.Success)
                {
                    _logger.Debug("电压读取成功: {Data}kV | Voltage read successfully: {Data}kV", result.Data);
                }
                else
                {
                    _logger.Warn("电压读取失败: {ErrorMessage} | Voltage reading failed: {ErrorMessage}", result.ErrorMessage);
                }
                
                return result;
            }
            catch (Exception ex)
            {
                // Rethrown after logging, so polling callers see device exceptions directly.
                _logger.Error(ex, "读取电压异常: {Message} | Exception reading voltage: {Message}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// 读取实际电流值(Reads actual current)
        /// </summary>
        /// <returns>操作结果，包含电流值(Operation result containing current value)</returns>
        public XRayResult ReadCurrent()
        {
            if (!IsInitialized || _currentSource == null)
            {
                _logger.Warn("射线源未初始化，无法读取电流 | X-ray source not initialized, cannot read current");
                return XRayResult.Error("射线源未初始化");
            }

            try
            {
                _logger.Debug("读取实际电流 | Reading actual current");
                
                // Same pattern as ReadVoltage, with the value in result.Data in μA.
                var result = _currentSource.ReadCurrent();
                
                if (result.Success)
                {
                    _logger.Debug("电流读取成功: {Data}μA | Current read successfully: {Data}μA", result.Data);
                }
                else
                {
                    _logger.Warn("电流读取失败: {ErrorMessage} | Current reading failed: {ErrorMessage}", result.ErrorMessage);
                }
                
                return result;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "读取电流异常: {Message} | Exception reading current: {Message}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// 读取系统状态(Reads system status)
        /// </summary>
        /// <returns>操作结果，包含系统状态(Operation result containing system status)</returns>
        public XRayResult ReadSystemStatus()
        {
            if (!IsInitialized || _currentSource == null)
            {
                _logger.Warn("射线源未初始化，无法读取系统状态 | X-ray source not initialized, cannot read system status");
                return XRayResult.Error("射线源未初始化");
            }

            try
            {
                _logger.Debug("读取系统状态 | Reading system status");
                
                // The device result is passed through without its outcome being logged.
                return _currentSource.ReadSystemStatus();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "读取系统状态异常: {Message} | Exception reading system status: {Message}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// 检查错误(Checks error)
        /// </summary>
        /// <returns>操作结果，包含错误标志(Operation result containing error flag)</returns>
        public XRayResult CheckErrors()
        {
            if (!IsInitialized || _currentSource == null)
            {
                _logger.Warn("射线源未初始化，无法检查错误 | X-ray source not initialized, cannot check errors");
                return XRayResult.Error("射线源未初始化");
            }

            try
            {
                _logger.Debug("检查错误状态 | Checking error status");
                
                // Returned unchanged; interpreting the error flag is left to the caller.
                return _currentSource.CheckErrors();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "检查错误异常: {Message} | Exception checking errors: {Message}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// 清除错误(Clears errors)
        /// </summary>
        /// <returns>操作结果(Operation result)</returns>
        public XRayResult ClearErrors()
        {
            if (!IsInitialized || _currentSource == null)
            {
                _logger.Warn("射线源未初始化，无法清除错误 | X-ray source not initialized, cannot clear errors");
                return XRayResult.Error("射线源未初始化");
            }

            try
            {
                _logger.Info("开始清除错误 | Starting to clear errors");

                // Completion is signalled to listeners through OperationResultEvent with success
                // set to true and a null message.
                _eventAggregator.GetEvent<OperationResultEvent>().Publish(
                    new OperationResultData("清除错误", true, null));

                _logger.Info("错误清除完成 | Errors cleared successfully");
                return XRayResult.Ok("错误已清除");
            }
            catch (Exception ex)
            {
                // An exception from publishing is reported as an Error result and an
                // ErrorOccurredEvent rather than rethrown.
                var error = $"清除错误失败: {ex.Message}";
                _logger.Error(ex, "清除错误异常: {Message} | Exception clearing errors: {Message}", ex.Message);
                _eventAggregator.GetEvent<ErrorOccurredEvent>().Publish(error);
                
                return XRayResult.Error(error);
            }
        }

        #endregion

        #region 高级操作方法 (Advanced Operation Methods)

        /// <summary>
        /// TXI ON - 高级操作(TXI ON - Advanced operation)
        /// </summary>
        /// <returns>操作结果(Operation result)</returns>
        public XRayResult TxiOn()
        {
            // Advanced operations check IsConnected, which is read from the device, instead of
            // IsInitialized. They can therefore run whenever the device reports a connection, even
            // after _isInitializedFlag was cleared.
            if (!IsConnected || _currentSource == null)
            {
                _logger.Warn("射线源未连接，无法执行 TXI ON | X-ray source not connected, cannot execute TXI ON");
                return XRayResult.Error("射线源未连接");
            }

            lock (_lockObj)
            {
                try
                {
                    _logger.Info("开始执行 TXI ON | Starting TXI ON");
                    // The device call runs under the lock, so it cannot interleave with TurnOn,
                    // TurnOff or parameter changes.
                    var result = _currentSource.TxiOn();
                    if (result.Success)
                    {
                        _logger.Info("TXI ON 执行成功 | TXI ON executed successfully");
                    }
                    else
                    {
                        _logger.Error(null, "TXI ON 执行失败: {ErrorMessage} | TXI ON failed: {ErrorMessage}", result.ErrorMessage);
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "TXI ON 异常: {Message} | TXI ON exception: {Message}", ex.Message);
                    // Unlike TurnOn and the setters, exceptions here become Error results; nothing
                    // is rethrown.
                    return XRayResult.Error($"TXI ON 异常：{ex.Message}");
                }
            }
        }

        /// <summary>
        /// TXI OFF - 高级操作(TXI OFF - Advanced operation)
        /// </summary>
        /// <returns>操作结果(Operation result)</returns>
        public XRayResult TxiOff()
        {
            // Same guard and error handling as TxiOn.
            if (!IsConnected || _currentSource == null)
            {
                _logger.Warn("射线源未连接，无法执行 TXI OFF | X-ray source not connected, cannot execute TXI OFF");
                return XRayResult.Error("射线源未连接");
            }

            lock (_lockObj)
            {
                try
                {
                    _logger.Info("开始执行 TXI OFF | Starting TXI OFF");
                    var result = _currentSource.TxiOff();
                    if (result.Success)
                    {
                        _logger.Info("TXI OFF 执行成功 | TXI OFF executed successfully");
                    }
                    else
                    {
                        _logger.Error(null, "TXI OFF 执行失败: {ErrorMessage} | TXI OFF failed: {ErrorMessage}", result.ErrorMessage);
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "TXI OFF 异常: {Message} | TXI OFF exception: {Message}", ex.Message);
                    return XRayResult.Error($"TXI OFF 异常：{ex.Message}");
                }
            }
        }

        /// <summary>
        /// 暖机设置
        /// </summary>
        /// <returns>操作结果</returns>
        /// <remarks>
        /// 设置暖机参数并验证关键参数（AutoCenter、Filament、PollCtrl）。
        /// </remarks>
        public XRayResult WarmUp()
        {
            if (!IsConnected || _currentSource == null)
            {
                _logger.Warn("射线源未连接，无法执行暖机 | X-ray source not connected, cannot execute warm-up");
                return XRayResult.Error("射线源未连接");
            }

            lock (_lockObj)
            {
                try
                {
                    _logger.Info("开始执行暖机设置 | Starting warm-up setting");
                    // The success log only says the settings were sent; whatever the device
                    // reports is carried in the returned result.
                    var result = _currentSource.WarmUp();
                    if (result.Success)
                    {
                        _logger.Info("暖机设置已发送 | Warm-up setting sent successfully");
                    }
                    else
                    {
                        _logger.Error(null, "暖机设置失败: {ErrorMessage} | Warm-up setting failed: {ErrorMessage}", result.ErrorMessage);
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "暖机设置异常: {Message} | Warm-up setting exception: {Message}", ex.Message);
                    return XRayResult.Error($"暖机设置异常：{ex.Message}");
                }
            }
        }

        /// <summary>
        /// 训机设置
        /// </summary>
        /// <returns>操作结果</returns>
        /// <remarks>
        /// 设置训机参数并验证是否生效（AutoCenter、PollCtrl）。
        /// </remarks>
        public XRayResult Training()
        {
            if (!IsConnected || _currentSource == null)
            {
                _logger.Warn("射线源未连接，无法执行训机 | X-ray source not connected, cannot execute training");
                return XRayResult.Error("射线源未连接");
            }

            lock (_lockObj)
            {
                try
                {
                    _logger.Info("开始执行训机设置 | Starting training setting");
                    // Same pattern as WarmUp: the device result is returned unchanged and
                    // exceptions become Error results.
                    var result = _currentSource.Training();
                    if (result.Success)
                    {
                        _logger.Info("训机设置已发送 | Training setting sent successfully");
                    }
                    else
                    {
                        _logger.Error(null, "训机设置失败: {ErrorMessage} | Training setting failed: {ErrorMessage}", result.ErrorMessage);
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "训机设置异常: {Message} | Training setting exception: {Message}", ex.Message);
                    return XRayResult.Error($"训机设置异常：{ex.Message}");
                }
            }
        }

        /// <summary>
        /// 灯丝校准
        /// </summary>
        /// <returns>操作结果，包含电流值</returns>
        /// <remarks>
        /// 首先读取当前射线源状态，然后根据Txi状态读取校准后的电流值和目标电流值。
        /// </remarks>
        public XRayResult FilamentCalibration()
        {
            if (!IsConnected || _currentSource == null)
            {
                _logger.Warn("射线源未连接，无法执行灯丝校准 | X-ray source not connected, cannot execute filament calibration");
                return XRayResult.Error("射线源未连接");
            }

            lock (_lockObj)
            {
                try
                {
                    _logger.Info("开始执行灯丝校准 | Starting filament calibration");
                    // Any values produced by the calibration travel in the returned device result;
                    // the service only logs success or failure.
                    var result = _currentSource.FilamentCalibration();
                    if (result.Success)
                    {
                        _logger.Info("灯丝校准已发送 | Filament calibration sent successfully");
                    }
                    else
                    {
                        _logger.Error(null, "灯丝校准失败: {ErrorMessage} | Filament calibration failed: {ErrorMessage}", result.ErrorMessage);
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "灯丝校准异常: {Message} | Filament calibration exception: {Message}", ex.Message);
                    return XRayResult.Error($"灯丝校准异常：{ex.Message}");
                }
            }
        }

        /// <summary>
        /// 全部电压自动定心
        /// </summary>
        /// <returns>操作结果</returns>
        /// <remarks>
        /// 执行 AutoCenter COMMAND。此功能仅用操作AutoCenter类，勿与普通自动定心混淆使用。
        /// </remarks>
        public XRayResult AutoCenter()
        {
            if (!IsConnected || _currentSource == null)
            {
                _logger.Warn("射线源未连接，无法执行自动定心 | X-ray source not connected, cannot execute auto-center");
                return XRayResult.Error("射线源未连接");
            }

            lock (_lockObj)
            {
                try
                {
                    _logger.Info("开始执行全部电压自动定心 | Starting auto-center all voltages");
                    // Issued under the lock; the service adds no checks beyond the connection
                    // guard.
                    var result = _currentSource.AutoCenter();
                    if (result.Success)
                    {
                        _logger.Info("自动定心已发送 | Auto-center sent successfully");
                    }
                    else
                    {
                        _logger.Error(null, "自动定心失败: {ErrorMessage} | Auto-center failed: {ErrorMessage}", result.ErrorMessage);
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "自动定心异常: {Message} | Auto-center exception: {Message}", ex.Message);
                    return XRayResult.Error($"自动定心异常：{ex.Message}");
                }
            }
        }

        /// <summary>
        /// 设置功率模式
        /// </summary>
        /// <param name="mode">模式值(0=Gear A, 1=Gear B)</param>
        /// <returns>操作结果</returns>
        public XRayResult SetPowerMode(int mode)
        {
            if (!IsConnected || _currentSource == null)
            {
                _logger.Warn("射线源未连接，无法设置功率模式 | X-ray source not connected, cannot set power mode");
                return XRayResult.Error("射线源未连接");
            }

            lock (_lockObj)
            {
                try
                {
                    _logger.Info("开始设置功率模式: Mode={Mode} | Starting to set power mode: Mode={Mode}", mode);
                    // mode is forwarded as given; this method does not check its range.
                    var result = _currentSource.SetPowerMode(mode);
                    if (result.Success)
                    {
                        _logger.Info("功率模式设置成功: Mode={Mode} | Power mode set successfully: Mode={Mode}", mode);
                    }
                    else
                    {
                        _logger.Error(null, "功率模式设置失败: {ErrorMessage} | Power mode setting failed: {ErrorMessage}", result.ErrorMessage);
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "功率模式设置异常: {Message} | Power mode setting exception: {Message}", ex.Message);
                    return XRayResult.Error($"功率模式设置异常：{ex.Message}");
                }
            }
        }

        /// <summary>
        /// 公共方法：初始化射线源并连接 PVI 变量
        /// </summary>
        /// <returns>初始化与连接结果</returns>
        public async Task<XRayResult> InitializeAndConnectAsync()
        {
            // The whole sequence runs on a thread-pool thread via Task.Run, so a UI caller is not
            // blocked. Initialize and ConnectVariables each take _lockObj themselves, so the lock
            // is held per step, not across both.
            return await Task.Run(() =>
            {
                try
                {
                    // Each step runs only if still needed. Calling this again after a successful
                    // initialization skips straight to the connection check and does not trigger
                    // Initialize's duplicate error.
                    if (!IsInitialized)
                    {
                        _logger.Info("自动初始化：执行 Initialize | Auto-init: executing Initialize");
                        var initResult = Initialize();
                        if (!initResult.Success)
                        {
                            _logger.Warn("自动初始化失败: {Error} | Auto-initialization failed: {Error}", initResult.ErrorMessage);
                            return initResult;
                        }
                        _logger.Info("自动初始化成功 | Auto-initialization succeeded");
                    }

                    // IsConnected is read from the device. Because ConnectVariables reports
                    // success once the command is sent, this method can return Ok before
                    // IsConnected becomes true, and a later call may send the connect command
                    // again.
                    if (!IsConnected)
                    {
                        _logger.Info("自动连接变量：执行 ConnectVariables | Auto-init: executing ConnectVariables");
                        var connResult = ConnectVariables();
                        if (!connResult.Success)
                        {
                            _logger.Warn("自动连接变量失败: {Error} | Auto connect variables failed: {Error}", connResult.ErrorMessage);
                            return connResult;
                        }
                        _logger.Info("自动连接变量成功 | Auto connect variables succeeded");
                    }

                    _logger.Info("自动初始化流程完成 | Auto-initialization sequence completed");
                    return XRayResult.Ok();
                }
                catch (Exception ex)
                {
                    // Initialize and ConnectVariables already turn their own exceptions into
                    // results. This catch handles whatever else throws, so the task completes with
                    // an Error result instead of faulting.
                    _logger.Error(ex, "自动初始化流程异常: {Message} | Auto-initialization sequence exception: {Message}", ex.Message);
                    return XRayResult.Error($"自动初始化异常: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// 处理设备层状态变更事件，更新服务层状态
        /// (Handle device layer status change events and update service layer status)
        /// </summary>
        /// <param name="newStatus">新状态(New status)</param>
        private void OnRaySourceStatusChangedFromDevice(RaySourceStatus newStatus)
        {
            // 更新服务层状态 (Update service layer status)
            CurrentStatus = newStatus;
            // CurrentStatus was overwritten just above regardless of the value or who published
            // it, including this class's own TurnOn, TurnOff, Disconnect and EmergencyShutdown.
            _logger.Info("服务层状态更新: {Status} | Service layer status updated: {Status}", newStatus);
            
            // FilamentMonitor 模式下的特殊处理：根据状态变化记录灯丝使用时间
            // Special handling for FilamentMonitor mode: record filament usage time based on status changes
            if (_filamentLifetimeService.IsInitialized && newStatus != _lastFilamentRecordedStatus)
            {
                // Timing starts only on a change to Opened while the timer is off.
                // _lastFilamentRecordedStatus is updated only when StartFilamentUsage returns
                // true, so a failed start is retried on the next Opened event. Example: with last
                // null, an Opened event and the timer off, start is called and last becomes
                // Opened; a second Opened event then matches last and is ignored.
                if (newStatus == RaySourceStatus.Opened && !_filamentLifetimeService.IsFilamentOn)
                {
                    // 状态从非 Opened 变为 Opened，开始计时
                    if (_filamentLifetimeService.StartFilamentUsage())
                    {
                        _lastFilamentRecordedStatus = newStatus;
                    }
                }
                else if (newStatus != RaySourceStatus.Opened && _filamentLifetimeService.IsFilamentOn)
                {
                    // 状态从 Opened 变为其他状态，停止计时
                    if (_filamentLifetimeService.StopFilamentUsage())
                    {
                        // Any non-Opened status stops a running timer, for example Opened to
                        // Closed or Opened to Unavailable. As with start, last is updated only
                        // when the stop reports success.
                        _lastFilamentRecordedStatus = newStatus;
                    }
                }
            }
            
            // 如果连接丢失（设备层检测到错误），更新初始化标志 (If connection lost (device layer detected error), update initialization flag)
            if (newStatus == RaySourceStatus.Unavailable && _isInitializedFlag)
            {
                // Reached only when Unavailable arrives while the flag is still true, as from a
                // device-side event. Disconnect and EmergencyShutdown clear the flag before
                // publishing, so their own events skip this branch.
                _logger.Error(null, "服务层检测到连接丢失（状态变为 Unavailable）| Service layer detected connection lost (status changed to Unavailable)");
                // Clearing the flag makes every IsInitialized-guarded method refuse until
                // Initialize is called again, which then reuses the existing instance. The
                // StatusUpdatedEvent that follows reports X-ray off with zero voltage and zero
                // current.
                _isInitializedFlag = false;
                
                // 发布状态更新事件，确保 UI 层收到连接丢失通知 (Publish status update event to ensure UI layer receives connection lost notification)
                _eventAggregator.GetEvent<StatusUpdatedEvent>().Publish(new SystemStatusData
                {
                    IsXRayOn = false,
                    ActualVoltage = 0f,
                    ActualCurrent = 0f
                });
            }
        }

        #endregion

        #region 资源释放 (Resource Disposal)

        /// <summary>
        /// 释放资源(Dispose resources)
        /// </summary>
        public void Dispose()
        {
            // Once a disposal has completed, further calls return at once.
            if (_isDisposed)
                return;

            // EmergencyShutdown comes first so the device is turned off and closed, and the
            // filament timer stopped, before the instance itself is disposed.
            try
            {
                // 紧急关闭(Emergency shutdown)
                EmergencyShutdown();

                // 释放射线源实例(Dispose X-ray source instance)
                _currentSource?.Dispose();
                // Clearing the reference makes IsInitialized and IsConnected false, and a later
                // Initialize would create a new instance through the factory.
                _currentSource = null;

                _isDisposed = true;
                _logger.Info("服务层资源已释放 | Service layer resources disposed");
            }
            catch (Exception ex)
            {
                // The failure is logged as a warning and not rethrown to the caller.
                _logger.Warn("服务层资源释放异常: {Message} | Service layer resource disposal exception: {Message}", ex.Message);
            }
        }

        #endregion
    }
}
