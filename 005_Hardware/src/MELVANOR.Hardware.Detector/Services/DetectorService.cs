/*
 * Wraps one area detector behind a service that loads its configuration, creates the instance
 * through the factory and turns every outcome into a DetectorResult. InitializeAsync must run
 * first: it fills _detector, and each acquisition, correction and parameter method fetches that
 * instance through GetDetectorOrThrow, whose exception the method's catch block turns into a
 * failure result. Failures are kept in _lastError for GetLastError, while _lock guards only
 * assignment and reading of the detector reference. DisconnectAsync and Dispose both dispose and
 * clear the instance, and only DisconnectAsync publishes the Disconnected status through the event
 * aggregator.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MELVANOR.Common.Logging.Interfaces;
using MELVANOR.Hardware.Detector.Abstractions;
using MELVANOR.Hardware.Detector.Abstractions.Enums;
using MELVANOR.Hardware.Detector.Abstractions.Events;
using MELVANOR.Hardware.Detector.Config;
using MELVANOR.Hardware.Detector.Factories;

namespace MELVANOR.Hardware.Detector.Services;

public class DetectorService : IDetectorService, IDisposable
{
    #region 私有字段 | Private Fields

    /// <summary>
    /// Builds the concrete detector from the loaded DetectorConfig; InitializeAsync is its only
    /// caller here.
    /// </summary>
    private readonly IDetectorFactory _factory;
    /// <summary>
    /// Used to publish StatusChangedEvent when DisconnectAsync releases the detector.
    /// </summary>
    private readonly Prism.Events.IEventAggregator _eventAggregator;
    private readonly ILoggerService? _logger;

    // _lock 保护探测器实例引用 | _lock guards the detector instance reference
    private readonly object _lock = new();

    /// <summary>
    /// Null until InitializeAsync creates an instance, and null again after a disconnect or
    /// Dispose; it is assigned and cleared only inside _lock.
    /// </summary>
    private IAreaDetector? _detector;
    /// <summary>
    /// Configuration from the last successful load; cleared by DisconnectAsync and refilled lazily
    /// by GetCurrentConfig. Not guarded by _lock.
    /// </summary>
    private DetectorConfig? _config;
    /// <summary>
    /// Most recent failure from any operation; successes never reset it, so GetLastError can still
    /// report an old failure after later calls succeed.
    /// </summary>
    private DetectorResult? _lastError;
    /// <summary>
    /// Makes Dispose(bool) run its release logic at most once.
    /// </summary>
    private bool _disposed = false;

    #endregion

    #region 属性 | Properties

    /// <summary>
    /// Reports Disconnected when no instance exists, otherwise whatever the detector itself
    /// reports.
    /// </summary>
    public DetectorStatus Status
    {
        get
        {
            lock (_lock)
            {
                return _detector?.Status ?? DetectorStatus.Disconnected;
            }
        }
    }

    public DetectorType? Type
    {
        get
        {
            lock (_lock)
            {
                return _detector?.Type;
            }
        }
    }

    /// <summary>
    /// Needs both an instance and a status other than Disconnected; InitializeAsync keeps the
    /// instance even when hardware initialization fails, so the result then depends on what that
    /// instance reports.
    /// </summary>
    public bool IsConnected
    {
        get
        {
            lock (_lock)
            {
                return _detector != null && _detector.Status != DetectorStatus.Disconnected;
            }
        }
    }

    #endregion

    #region 构造函数 | Constructor

    public DetectorService(IDetectorFactory factory, Prism.Events.IEventAggregator eventAggregator, ILoggerService? logger = null)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
        // Scopes the logger to this module name; the field stays null when no logger is supplied,
        // which every ?. log call allows for.
        _logger = logger?.ForModule("DetectorService");
        _logger?.Info("DetectorService 实例已创建 | DetectorService instance created");
    }

    #endregion

    #region 公共方法 | Public Methods

    /// <summary>
    /// 初始化探测器服务 | Initialize Detector Service
    /// 已连接时先断开，再加载配置、创建探测器实例并初始化硬件
    /// </summary>
    public async Task<DetectorResult> InitializeAsync(CancellationToken cancellationToken = default)
    {
        // The existing instance is checked under the lock but disconnected outside it, because
        // awaiting is not allowed inside a lock statement.
        bool alreadyConnected;
        lock (_lock)
        {
            alreadyConnected = _detector != null;
        }
        if (alreadyConnected)
        {
            _logger?.Info("探测器已连接，先断开再重新初始化 | Detector already connected, disconnecting before reinitializing");
            // The result is ignored: DisconnectAsync clears _detector on both its success and
            // exception paths, so initialization always continues with a fresh instance.
            await DisconnectAsync();
        }

        try
        {
            _logger?.Info("开始初始化探测器服务 | Starting to initialize detector service");

            // 加载配置 | Load configuration
            _logger?.Debug("加载配置文件 | Loading configuration file");
            // A failed load is returned to the caller as the loader produced it, after being
            // stored as the last error.
            var configResult = ConfigLoader.LoadConfiguration();
            if (!configResult.IsSuccess)
            {
                _lastError = configResult;
                _logger?.Error(null, "加载配置失败 | Failed to load configuration: " + configResult.ErrorMessage);
                return configResult;
            }

            _logger?.Info(
                $"配置加载成功，探测器类型：{configResult.Data!.Type} | Configuration loaded successfully, detector type: {configResult.Data.Type}");
            _config = configResult.Data;

            // 创建探测器实例 | Create detector instance
            _logger?.Debug("创建探测器实例 | Creating detector instance");
            // A factory failure is rebuilt as a plain DetectorResult with the same message,
            // exception and error code so it fits this method's return type.
            var createResult = _factory.CreateDetector(configResult.Data);
            if (!createResult.IsSuccess)
            {
                _lastError = createResult;
                _logger?.Error(createResult.Exception, "创建探测器实例失败 | Failed to create detector instance: " +
                    createResult.ErrorMessage);
                return DetectorResult.Failure(createResult.ErrorMessage, createResult.Exception, createResult.ErrorCode);
            }

            // The instance is stored before hardware initialization, so it stays assigned even
            // when its InitializeAsync fails; a later disconnect or reinitialization releases it.
            lock (_lock)
            {
                _detector = createResult.Data;
            }

            // 初始化探测器硬件 | Initialize detector hardware
            _logger?.Debug("初始化探测器硬件 | Initializing detector hardware");
            // The cancellation token reaches only this hardware step, not the configuration load
            // or the factory call.
            var initResult = await _detector!.InitializeAsync(cancellationToken);
            if (!initResult.IsSuccess)
            {
                _lastError = initResult;
                _logger?.Error(initResult.Exception, "初始化探测器硬件失败 | Failed to initialize detector hardware: " +
                    initResult.ErrorMessage);
            }
            else
            {
                _logger?.Info("探测器服务初始化成功 | Detector service initialized successfully");
            }
            return initResult;
        }
        catch (Exception ex)
        {
            // Any exception from loading, creating or initializing ends here; an instance already
            // assigned before the exception stays in _detector.
            var errorMsg = $"初始化服务失败 | Failed to initialize service: {ex.Message}";
            _logger?.Error(ex, errorMsg);
            var errorResult = DetectorResult.Failure(errorMsg, ex);
            _lastError = errorResult;
            return errorResult;
        }
    }

    /// <summary>
    /// 断开探测器连接 | Disconnect Detector
    /// 正在采集时先停止采集，再释放探测器实例
    /// </summary>
    public async Task<DetectorResult> DisconnectAsync()
    {
        try
        {
            // The reference is copied under the lock, and the lock is left before awaiting the
            // stop.
            IAreaDetector? detector;
            lock (_lock)
            {
                detector = _detector;
                if (detector == null)
                {
                    _logger?.Warn("探测器未连接，无需断开 | Detector not connected, no need to disconnect");
                    // Disconnecting with nothing connected counts as success, so a second call
                    // simply returns success again.
                    return DetectorResult.Success("探测器未连接 | Detector not connected");
                }
            }

            _logger?.Info("开始断开探测器连接 | Starting to disconnect detector");

            // An active acquisition is stopped before disposal; the stop result is not checked, so
            // disposal goes ahead even when stopping reports failure without throwing.
            if (detector.Status == DetectorStatus.Acquiring)
            {
                _logger?.Info("探测器正在采集，先停止采集 | Detector is acquiring, stopping first");
                await detector.StopAcquisitionAsync(default);
            }

            // Disposes whatever _detector holds at this point, re-read under the lock, not the
            // local copy taken earlier.
            lock (_lock)
            {
                _detector?.Dispose();
                _detector = null;
            }
            _config = null;
            // Subscribers hear Disconnected only on this success path; the exception path below
            // clears the instance without publishing anything.
            _eventAggregator.GetEvent<StatusChangedEvent>().Publish(DetectorStatus.Disconnected);
            _logger?.Info("探测器已断开连接 | Detector disconnected");
            return DetectorResult.Success("探测器已断开连接 | Detector disconnected");
        }
        catch (Exception ex)
        {
            var errorMsg = $"断开探测器连接异常 | Disconnect detector exception: {ex.Message}";
            _logger?.Error(ex, errorMsg);
            // 释放后一律清空引用，避免悬空实例
            lock (_lock)
            {
                _detector?.Dispose();
                _detector = null;
            }
            _config = null;
            // Even on this path the detector has been cleared, so the caller gets a failure result
            // while IsConnected already reads false.
            var errorResult = DetectorResult.Failure(errorMsg, ex);
            _lastError = errorResult;
            return errorResult;
        }
    }

    /// <summary>
    /// 启动采集 | Start Acquisition
    /// </summary>
    public async Task<DetectorResult> StartAcquisitionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger?.Info("服务层：启动连续采集 | Service layer: Starting continuous acquisition");
            // Before InitializeAsync this throws InvalidOperationException, and the catch below
            // converts it into a failure result like any other detector error.
            var detector = GetDetectorOrThrow();
            // The token goes straight to the detector; if cancellation surfaces as an exception,
            // the catch turns it into a failure result too.
            var result = await detector.StartAcquisitionAsync(cancellationToken);
            if (!result.IsSuccess)
            {
                _lastError = result;
                _logger?.Error(result.Exception, "启动采集失败 | Failed to start acquisition: " + result.ErrorMessage);
            }
            return result;
        }
        catch (Exception ex)
        {
            var errorMsg = $"服务层启动采集异常 | Service layer start acquisition exception: {ex.Message}";
            _logger?.Error(ex, errorMsg);
            var errorResult = DetectorResult.Failure(errorMsg, ex);
            _lastError = errorResult;
            return errorResult;
        }
    }

    /// <summary>
    /// 停止采集 | Stop Acquisition
    /// </summary>
    public async Task<DetectorResult> StopAcquisitionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger?.Info("服务层：停止采集 | Service layer: Stopping acquisition");
            // Same pattern as starting: detector failures are recorded and returned as they are,
            // thrown exceptions are wrapped into a new failure.
            var detector = GetDetectorOrThrow();
            var result = await detector.StopAcquisitionAsync(cancellationToken);
            if (!result.IsSuccess)
            {
                _lastError = result;
                _logger?.Error(result.Exception, "停止采集失败 | Failed to stop acquisition: " + result.ErrorMessage);
            }
            return result;
        }
        catch (Exception ex)
        {
            var errorMsg = $"服务层停止采集异常 | Service layer stop acquisition exception: {ex.Message}";
            _logger?.Error(ex, errorMsg);
            var errorResult = DetectorResult.Failure(errorMsg, ex);
            _lastError = errorResult;
            return errorResult;
        }
    }

    /// <summary>
    /// 单帧采集 | Single Frame Acquisition
    /// </summary>
    public async Task<DetectorResult> AcquireSingleFrameAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger?.Debug("服务层：单帧采集 | Service layer: Single frame acquisition");
            var detector = GetDetectorOrThrow();
            var result = await detector.AcquireSingleFrameAsync(cancellationToken);
            if (!result.IsSuccess)
            {
                _lastError = result;
                _logger?.Error(result.Exception, "单帧采集失败 | Failed to acquire single frame: " + result.ErrorMessage);
            }
            return result;
        }
        catch (Exception ex)
        {
            var errorMsg = $"服务层单帧采集异常 | Service layer single frame acquisition exception: {ex.Message}";
            _logger?.Error(ex, errorMsg);
            var errorResult = DetectorResult.Failure(errorMsg, ex);
            _lastError = errorResult;
            return errorResult;
        }
    }

    /// <summary>
    /// 执行暗场校正 | Execute Dark Correction
    /// </summary>
    public async Task<DetectorResult> DarkCorrectionAsync(int frameCount = 10, CancellationToken cancellationToken = default)
    {
        try
        {
            // frameCount defaults to 10 and is passed on unchecked, so its valid range is whatever
            // the detector accepts.
            _logger?.Info("服务层：执行暗场校正，帧数：{FrameCount} | Service layer: Executing dark correction, frame count: {FrameCount}", frameCount);
            var detector = GetDetectorOrThrow();
            var result = await detector.DarkCorrectionAsync(frameCount, cancellationToken);
            if (!result.IsSuccess)
            {
                _lastError = result;
                _logger?.Error(result.Exception, "暗场校正失败：{Message} | Dark correction failed: {Message}", result.ErrorMessage);
            }
            return result;
        }
        catch (Exception ex)
        {
            var errorMsg = $"服务层暗场校正异常 | Service layer dark correction exception: {ex.Message}";
            _logger?.Error(ex, errorMsg);
            var errorResult = DetectorResult.Failure(errorMsg, ex);
            _lastError = errorResult;
            return errorResult;
        }
    }

    /// <summary>
    /// 执行亮场校正 | Execute Gain Correction
    /// </summary>
    public async Task<DetectorResult> GainCorrectionAsync(int frameCount = 10, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger?.Info("服务层：执行亮场校正，帧数：{FrameCount} | Service layer: Executing gain correction, frame count: {FrameCount}", frameCount);
            var detector = GetDetectorOrThrow();
            var result = await detector.GainCorrectionAsync(frameCount, cancellationToken);
            if (!result.IsSuccess)
            {
                _lastError = result;
                _logger?.Error(result.Exception, "亮场校正失败：{Message} | Gain correction failed: {Message}", result.ErrorMessage);
            }
            return result;
        }
        catch (Exception ex)
        {
            var errorMsg = $"服务层亮场校正异常 | Service layer gain correction exception: {ex.Message}";
            _logger?.Error(ex, errorMsg);
            var errorResult = DetectorResult.Failure(errorMsg, ex);
            _lastError = errorResult;
            return errorResult;
        }
    }

    /// <summary>
    /// 执行坏像素校正 | Execute Bad Pixel Correction
    /// </summary>
    public async Task<DetectorResult> BadPixelCorrectionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger?.Info("服务层：执行坏像素校正 | Service layer: Executing bad pixel correction");
            var detector = GetDetectorOrThrow();
            var result = await detector.BadPixelCorrectionAsync(cancellationToken);
            if (!result.IsSuccess)
            {
                _lastError = result;
                _logger?.Error(result.Exception, "坏像素校正失败：{Message} | Bad pixel correction failed: {Message}", result.ErrorMessage);
            }
            return result;
        }
        catch (Exception ex)
        {
            var errorMsg = $"服务层坏像素校正异常 | Service layer bad pixel correction exception: {ex.Message}";
            _logger?.Error(ex, errorMsg);
            var errorResult = DetectorResult.Failure(errorMsg, ex);
            _lastError = errorResult;
            return errorResult;
        }
    }

    /// <summary>
    /// 执行自动校正 | Execute Auto Correction
    /// </summary>
    public async Task<DetectorResult> AutoCorrectionAsync(int frameCount = 10, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger?.Info("服务层：执行自动校正，帧数：{FrameCount} | Service layer: Executing auto correction, frame count: {FrameCount}", frameCount);
            var detector = GetDetectorOrThrow();
            // Delegates the whole correction to the detector with the given frame count; this
            // layer only records and logs a failure.
            var result = await detector.AutoCorrectionAsync(frameCount, cancellationToken);
            if (!result.IsSuccess)
            {
                _lastError = result;
                _logger?.Error(result.Exception, "自动校正失败：{Message} | Auto correction failed: {Message}", result.ErrorMessage);
            }
            return result;
        }
        catch (Exception ex)
        {
            var errorMsg = $"服务层自动校正异常 | Service layer auto correction exception: {ex.Message}";
            _logger?.Error(ex, errorMsg);
            var errorResult = DetectorResult.Failure(errorMsg, ex);
            _lastError = errorResult;
            return errorResult;
        }
    }

    /// <summary>
    /// 应用参数 | Apply Parameters
    /// </summary>
    public async Task<DetectorResult> ApplyParametersAsync(int binningIndex, int pga, decimal frameRate, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger?.Info("服务层：应用参数，Binning={Binning}，PGA={PGA}，帧率={FrameRate} | Service layer: Applying parameters",
                binningIndex, pga, frameRate);

            // Only an IVarexDetector accepts these settings; any other detector type gets a
            // failure result that is not stored in _lastError.
            var detector = GetDetectorOrThrow();
            // binningIndex and pga are cast directly to BinningMode and GainMode, so their numbers
            // must match those enums' member values; numbers outside them are not rejected here.
            if (detector is IVarexDetector varexDetector)
            {
                // 设置 Binning | Set Binning
                var binningResult = await varexDetector.SetBinningModeAsync((BinningMode)binningIndex);
                // Settings go in the order binning, gain, exposure, and the first failure returns
                // at once without undoing the steps already sent.
                if (!binningResult.IsSuccess)
                {
                    _lastError = binningResult;
                    return binningResult;
                }

                // 设置增益 | Set gain
                var gainResult = await varexDetector.SetGainModeAsync((GainMode)pga);
                if (!gainResult.IsSuccess)
                {
                    _lastError = gainResult;
                    return gainResult;
                }

                // 设置曝光时间（帧率转换为微秒）| Set exposure time (convert frame rate to microseconds)
                // 帧率无效时使用默认曝光时间 66667μs（约15fps）| Default exposure 66667 μs (about 15 fps) when frame rate is invalid
                uint exposureUs = frameRate > 0 ? (uint)(1000000m / frameRate) : 66667u;
                // Worked example: 30 fps gives 1000000 / 30 = 33333.33, truncated by the uint cast
                // to 33333 µs. A rate below about 0.000233 fps makes the quotient exceed the uint
                // range; the decimal conversion then throws OverflowException, which the catch
                // turns into a failure result.
                var exposureResult = await varexDetector.SetExposureTimeAsync(exposureUs);
                if (!exposureResult.IsSuccess)
                {
                    _lastError = exposureResult;
                    return exposureResult;
                }

                _logger?.Info("参数应用成功 | Parameters applied successfully");
                return DetectorResult.Success("参数应用成功 | Parameters applied successfully");
            }

            return DetectorResult.Failure("当前探测器不支持参数下发 | Current detector does not support parameter application");
        }
        catch (Exception ex)
        {
            var errorMsg = $"服务层应用参数异常 | Service layer apply parameters exception: {ex.Message}";
            _logger?.Error(ex, errorMsg);
            var errorResult = DetectorResult.Failure(errorMsg, ex);
            _lastError = errorResult;
            return errorResult;
        }
    }

    /// <summary>
    /// 仅保存参数到配置文件，不下发到硬件/不采集 | Save parameters into config file only — no hardware, no acquisition
    /// </summary>
    public void SaveParameters(int binningIndex, int pga, decimal frameRate, int avgFrames)
    {
        try
        {
            _logger?.Info("保存探测器参数，Binning={Binning}，PGA={PGA}，帧率={FrameRate}，帧合并={AvgFrames} | Saving detector parameters",
                binningIndex, pga, frameRate, avgFrames);

            // Writes to the configuration file only; nothing is sent to the detector and _config
            // is not updated, so GetCurrentConfig keeps returning any cached copy.
            ConfigLoader.SaveParameters(binningIndex, pga, frameRate, avgFrames);

            _logger?.Info("探测器参数保存成功 | Detector parameters saved successfully");
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed with _lastError untouched, so callers cannot tell
            // whether the save succeeded.
            _logger?.Error(ex, "保存探测器参数失败：{Message} | Failed to save detector parameters: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// 获取探测器信息 | Get Detector Info
    /// </summary>
    public DetectorInfo GetInfo()
    {
        // Not wrapped in try/catch: without an instance the InvalidOperationException reaches the
        // caller.
        var detector = GetDetectorOrThrow();
        return detector.GetInfo();
    }

    /// <summary>
    /// 获取最后错误 | Get Last Error
    /// </summary>
    public DetectorResult GetLastError()
    {
        // With no failure recorded, a new success result is returned rather than null.
        return _lastError ?? DetectorResult.Success();
    }

    /// <summary>
    /// 获取当前配置，未加载时从配置文件读取 | Get current configuration, loading it from file if not loaded yet
    /// </summary>
    public DetectorConfig? GetCurrentConfig()
    {
        // Returns the cached copy first; InitializeAsync or an earlier call here sets it, and
        // DisconnectAsync clears it.
        if (_config != null)
            return _config;

        try
        {
            // A failed or throwing load yields null without touching _lastError, and nothing is
            // cached, so the next call reads the file again.
            var configResult = ConfigLoader.LoadConfiguration();
            if (configResult.IsSuccess)
            {
                _config = configResult.Data;
                return _config;
            }
        }
        catch
        {
        }
        return null;
    }

    #endregion

    #region 私有方法 | Private Methods

    /// <summary>
    /// 在_lock保护下取得探测器实例 | Get detector instance under _lock
    /// </summary>
    /// <returns>探测器实例</returns>
    private IAreaDetector GetDetectorOrThrow()
    {
        lock (_lock)
        {
            // Only the null check and the read are locked; callers use the returned instance
            // outside the lock.
            if (_detector == null)
                throw new InvalidOperationException("探测器未初始化，请先调用 InitializeAsync | Detector not initialized, please call InitializeAsync first");
            return _detector;
        }
    }

    #endregion

    #region IDisposable 实现

    /// <summary>
    /// 释放资源 | Dispose Resources
    /// </summary>
    public void Dispose()
    {
        // Runs the managed release path and tells the garbage collector that no finalization is
        // needed for this object.
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// 释放资源的虚方法 | Virtual Dispose Method
    /// </summary>
    /// <param name="disposing">是否释放托管资源</param>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            // Only the detector is released; unlike DisconnectAsync, no acquisition stop is
            // requested and no status event is published.
            if (disposing)
            {
                lock (_lock)
                {
                    _detector?.Dispose();
                    _detector = null;
                }
            }
            // Set even when disposing is false, so a later Dispose(true) would skip releasing the
            // detector.
            _disposed = true;
        }
    }

    #endregion
}
