/*
 * Keeps one PLC connection alive and exposes its data and status to a WPF/Prism UI.
 * InitializeAsync connects the primary client and then starts two System.Threading timers: a
 * monitor that recomputes IsConnected every three seconds and may start a reconnect, and a bulk
 * reader that copies one configured data block into a locked byte cache, which GetCacheSnapshot
 * hands out as copies. The two timers share state: consecutive bulk-read failures feed the
 * monitor's verdict, and the monitor's IsConnected gates the bulk reader. RegisterWriteComponents
 * must run before InitializeAsync so the write queue and direct channel get connected, and
 * LoadSignalDefinitions fills the name lookup used by FindSignal. Dispose tears all of this down
 * once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Prism.Mvvm;
using Prism.Ioc;
using MELVANOR.Common.Logging.Interfaces;
using MELVANOR.Hardware.PLC.Configs;
using MELVANOR.Hardware.Plc.Abstractions;
using MELVANOR.Hardware.Plc.Exceptions;
using MELVANOR.Hardware.PLC.Helpers;
using MELVANOR.Hardware.PLC.Models;
using MELVANOR.Hardware.PLC.Services;

namespace MELVANOR.Hardware.Plc.Services
{
    /// <summary>
    /// PLC 服务类
    /// </summary>
    public class PlcService : BindableBase, IPlcService, IDisposable
    {
        #region 私有字段

        /// <summary>
        /// Primary channel used by bulk reads, the monitor, reconnects and every single-value read
        /// or write; Dispose disposes it last.
        /// </summary>
        private readonly IPlcClient _plcClient;
        private readonly ILoggerService _logger;
        private PlcConfig _config;
        private Timer _connectionMonitorTimer;
        private bool _isConnected;
        private string _statusText;
        /// <summary>
        /// Counts reconnect attempts since the last success. It appears in status text and logs and
        /// goes back to zero only when a reconnect succeeds.
        /// </summary>
        private int _reconnectAttempts = 0;
        /// <summary>
        /// Used as a 0/1 flag through Interlocked so that at most one TryReconnectAsync runs at a
        /// time.
        /// </summary>
        private int _reconnecting = 0;
        private bool _disposed = false;
        private readonly XmlSignalParser _signalParser;
        /// <summary>
        /// Stays empty until LoadSignalDefinitions runs, so FindSignal fails for every name before
        /// then. It is replaced as a whole, never edited in place.
        /// </summary>
        private Dictionary<string, SignalEntry> _signalDict = new Dictionary<string, SignalEntry>();
        /// <summary>
        /// Null means no usable data: before the first successful read, after a disconnect is
        /// declared and after Dispose.
        /// </summary>
        private byte[] _bulkReadCache;
        private readonly object _cacheLock = new object();
        private Timer _bulkReadTimer;

        #endregion

        #region 构造函数
        /// <summary>
        /// 初始化 PlcService 类
        /// 实现通过IOC依赖注入IPlcClient和ILoggerService
        /// </summary>
        /// <param name="plcClient">PLC客户端</param>
        /// <param name="logger">日志服务</param>
        /// <param name="signalParser">信号定义解析器</param>
        public PlcService(IPlcClient plcClient, ILoggerService logger, XmlSignalParser signalParser)
        {
            _plcClient = plcClient ?? throw new ArgumentNullException(nameof(plcClient));
            // The logger is narrowed to this module. Both a null logger and a null result from
            // ForModule end in ArgumentNullException.
            _logger = logger?.ForModule<PlcService>() ?? throw new ArgumentNullException(nameof(logger));
            _signalParser = signalParser ?? throw new ArgumentNullException(nameof(signalParser));
            StatusText = "未初始化 | Not initialized";
        }
        #endregion

        #region 预设连接
        /// <summary>
        /// 获取 PLC 配置信息
        /// </summary>
        internal PlcConfig Config => _config;

        /// <summary>
        /// 获取或设置连接状态
        /// </summary>
        public bool IsConnected
        {
            get => _isConnected;
            // SetProperty raises PropertyChanged only when the value actually changes. Timer
            // callbacks on pool threads call this setter.
            private set => SetProperty(ref _isConnected, value);
        }

        /// <summary>
        /// 获取或设置状态文本（用于UI绑定）
        /// </summary>
        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }
        #endregion
        #region 写入队列依赖注入

        /// <summary>
        /// 写入队列（构建后注入，在初始化时连接并启动，在 Dispose 时释放）
        /// </summary>
        private PlcWriteQueue _writeQueue;

        /// <summary>
        /// 直接写入通道（构建后注入，在初始化时连接，在 Dispose 时断开并释放）
        /// </summary>
        private IPlcClient _directWriteChannel;

        /// <summary>
        /// 注入写入队列和直接写入通道引用（在 Prism 容器外手动创建 PlcService 后调用）。
        /// </summary>
        /// <param name="writeQueue">PLC 写入队列</param>
        /// <param name="directWriteChannel">直接写入通道</param>
        public void RegisterWriteComponents(PlcWriteQueue writeQueue, IPlcClient directWriteChannel)
        {
            // Only stores the references. InitializeAsync connects and starts these components
            // only if they are already set when it runs, so this must be called first; Dispose
            // releases them whenever they were set.
            _writeQueue = writeQueue;
            _directWriteChannel = directWriteChannel;
        }
        #endregion

        #region 公共方法

        /// <summary>
        /// 异步初始化 PLC 连接
        /// </summary>
        /// <param name="config">PLC 配置信息</param>
        /// <returns>初始化是否成功</returns>
        public async Task<bool> InitializeAsync(PlcConfig config)
        {
            try
            {
                // A null config throws here and lands in the general catch below, which shows a
                // message box and returns false.
                _config = config ?? throw new ArgumentNullException(nameof(config));
                
                _logger.Info("正在初始化 PLC 连接... | Initializing PLC connection...");

                // 调用 PLC 客户端连接
                bool result = await _plcClient.ConnectAsync(config);

                // IsConnected is not set on success; it becomes true only at the monitor's first
                // tick or after a reconnect.
                if (result)
                {
                    StatusText = "连接成功 | Connection successful";
                    _logger.Info("PLC 连接成功 | PLC connection successful");

                    // 启动连接状态监控定时器
                    StartConnectionMonitoring();

                    // 启动批量读取定时器（使用立即执行 + 定时重复模式）
                    _bulkReadTimer = new Timer(
                        BulkReadCallback,
                        null,
                        TimeSpan.Zero,
                        TimeSpan.FromMilliseconds(_config.BulkReadIntervalMs));
                    // The timer above fires immediately and then every BulkReadIntervalMs.
                    // IsConnected stays false until the monitor's first tick about a second later,
                    // so that first immediate tick returns without reading.
                    _logger.Info(
                        "批量读取定时任务已启动，周期 {Interval}ms | Bulk read timer started, interval {Interval}ms",
                        _config.BulkReadIntervalMs);

                    // 初始化写入队列和直接写入通道的连接
                    if (_writeQueue != null)
                    {
                        try
                        {
                            // The write queue owns a separate client, connected with the same
                            // config. Start is called only if that connection succeeds. A failure
                            // or exception here is only logged and does not change the value
                            // InitializeAsync returns.
                            bool wqResult = await _writeQueue.PlcClient.ConnectAsync(config);
                            if (wqResult)
                            {
                                _writeQueue.Start();
                                _logger.Info("写入队列 PLC 通道连接成功并已启动 | Write queue PLC channel connected and started");
                            }
                            else
                            {
                                _logger.Warn("写入队列 PLC 通道连接失败，队列写入将不可用 | Write queue PLC channel connection failed, queue write will be unavailable");
                            }
                        }
                        catch (Exception wqEx)
                        {
                            _logger.Error(wqEx, "写入队列 PLC 通道连接异常: {Message} | Write queue PLC channel connection exception: {Message}", wqEx.Message);
                        }
                    }

                    if (_directWriteChannel != null)
                    {
                        try
                        {
                            // The direct channel is connected the same way but has nothing to
                            // start. Its failure is also only logged.
                            bool dwcResult = await _directWriteChannel.ConnectAsync(config);
                            if (dwcResult)
                            {
                                _logger.Info("直接写入通道连接成功 | Direct write channel connected");
                            }
                            else
                            {
                                _logger.Warn("直接写入通道连接失败，WriteDirectWithVerify 将不可用 | Direct write channel connection failed, WriteDirectWithVerify will be unavailable");
                            }
                        }
                        catch (Exception dwcEx)
                        {
                            _logger.Error(dwcEx, "直接写入通道连接异常: {Message} | Direct write channel connection exception: {Message}", dwcEx.Message);
                        }
                    }
                }
                else
                {
                    StatusText = "连接失败 | Connection failed";
                    _logger.Warn("PLC 连接失败 | PLC connection failed");
                }

                // Reflects only the primary connection; the two extra channels may have failed
                // even when this is true.
                return result;
            }
            catch (PlcException ex)
            {
                // PlcException is handled the same way as the general case: status text, error
                // log, a modal error box, and a return of false.
                StatusText = $"连接异常: {ex.Message} | Connection exception: {ex.Message}";
                _logger.Error(ex, $"PLC 初始化失败: {ex.Message} | PLC initialization failed: {ex.Message}");
                
                // 弹窗告知用户
                MessageBox.Show(
                    $"PLC初始化失败 | PLC initialization failed: {ex.Message}",
                    "错误 | Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                
                return false;
            }
            catch (Exception ex)
            {
                StatusText = $"连接异常: {ex.Message} | Connection exception: {ex.Message}";
                _logger.Error(ex, $"PLC 初始化异常: {ex.Message} | PLC initialization exception: {ex.Message}");
                
                // 弹窗告知用户
                MessageBox.Show(
                    $"PLC初始化失败 | PLC initialization failed: {ex.Message}",
                    "错误 | Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                
                return false;
            }
        }
        #endregion

        #region 连接状态监控
        /// <summary>
        /// 启动连接状态监控定时器
        /// </summary>
        private void StartConnectionMonitoring()
        {
            // Repeated calls keep the existing timer, so only one monitor ever runs.
            if (_connectionMonitorTimer != null)
            {
                return;
            }

            _logger.Info("启动连接状态监控 | Starting connection status monitoring");

            // 创建定时器，1秒后首次检测，之后每3秒检测一次连接状态
            _connectionMonitorTimer = new Timer(
                CheckConnectionStatus,
                null,
                TimeSpan.FromSeconds(1),
                TimeSpan.FromSeconds(3));
        }

        /// <summary>
        /// 停止连接状态监控定时器
        /// </summary>
        private void StopConnectionMonitoring()
        {
            if (_connectionMonitorTimer != null)
            {
                _logger.Info("停止连接状态监控 | Stopping connection status monitoring");
                // Disposing the timer stops further ticks; clearing the field lets a later
                // StartConnectionMonitoring create a new one.
                _connectionMonitorTimer.Dispose();
                _connectionMonitorTimer = null;
            }
        }

        /// <summary>
        /// 检查连接状态（定时器回调）
        /// 连接状态由 Ethernet 连通性和批量读取结果共同决定。
        /// IsConnected 为 false 时停止批量读取（由 BulkReadCallback 内部检查）。
        /// </summary>
        /// <param name="state">定时器状态对象</param>
        private void CheckConnectionStatus(object state)
        {
            try
            {
                // Both conditions must hold. For example, if the client reports connected but two
                // bulk reads in a row failed, so the count is 2 and reaches the threshold, the
                // result is false.
                bool newConnected = _plcClient.IsConnected && _bulkReadFailCount < BulkReadFailThreshold;

                // Status text and logs change only on a transition, so steady ticks stay quiet.
                if (newConnected != IsConnected)
                {
                    IsConnected = newConnected;
                    if (newConnected)
                    {
                        StatusText = "PLC 连接正常 | PLC connection normal";
                        _logger.Info("PLC 连接状态恢复 | PLC connection status restored");
                    }
                    else
                    {
                        StatusText = "PLC 连接断开 | PLC connection disconnected";
                        _logger.Warn("检测到 PLC 连接断开 | PLC connection disconnected detected");
                    }
                }

                // 仅当判定断开且启用自动重连时才触发重连
                if (!IsConnected && _config?.bReConnect == true && Interlocked.CompareExchange(ref _reconnecting, 1, 0) == 0)
                {
                    // Runs only while disconnected with bReConnect enabled and no other reconnect
                    // in flight. ContinueWith clears the flag however the attempt ends, so the
                    // next tick three seconds later can try again.
                    _ = TryReconnectAsync().ContinueWith(_ => Interlocked.Exchange(ref _reconnecting, 0));
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"检查连接状态时发生异常: {ex.Message} | Exception occurred while checking connection status: {ex.Message}");
            }
        }

        /// <summary>
        /// 尝试重新连接 PLC。
        /// 由 CheckConnectionStatus 在检测到 IsConnected == false 时调用。
        /// </summary>
        private async Task TryReconnectAsync()
        {
            // Rises by one per attempt. For example, the third failed tick in a row reports
            // attempt #3.
            _reconnectAttempts++;
            _logger.Warn(
                $"检测到连接断开，尝试第 {_reconnectAttempts} 次重连... | Connection disconnected detected, attempting reconnection #{_reconnectAttempts}...");

            StatusText = $"正在重连 (第 {_reconnectAttempts} 次)... | Reconnecting (attempt #{_reconnectAttempts})...";

            try
            {
                bool result = await _plcClient.ConnectAsync(_config);

                if (result)
                {
                    // On success the bulk-read fail count and the popup flag are reset. Setting
                    // IsConnected directly lets bulk reads resume without waiting for the next
                    // monitor tick.
                    _reconnectAttempts = 0;
                    _bulkReadFailCount = 0;
                    _disconnectNotified = false;
                    IsConnected = true;
                    StatusText = "重连成功 | Reconnection successful";
                    _logger.Info("PLC 重连成功 | PLC reconnection successful");
                }
                else
                {
                    // IsConnected stays false, so the monitor will start another attempt on a
                    // later tick.
                    StatusText = $"重连失败 (第 {_reconnectAttempts} 次) | Reconnection failed (attempt #{_reconnectAttempts})";
                    _logger.Warn($"PLC 重连失败 (第 {_reconnectAttempts} 次) | PLC reconnection failed (attempt #{_reconnectAttempts})");
                }
            }
            catch (PlcException ex)
            {
                StatusText = $"重连异常: {ex.Message} | Reconnection exception: {ex.Message}";
                _logger.Error(ex,
                    $"PLC 重连失败 (第 {_reconnectAttempts} 次): {ex.Message} | PLC reconnection failed (attempt #{_reconnectAttempts}): {ex.Message}");
            }
            catch (Exception ex)
            {
                StatusText = $"重连异常: {ex.Message} | Reconnection exception: {ex.Message}";
                _logger.Error(ex,
                    $"PLC 重连异常 (第 {_reconnectAttempts} 次): {ex.Message} | PLC reconnection exception (attempt #{_reconnectAttempts}): {ex.Message}");
            }
        }
        #endregion

        #region 批量读取
        /// <summary>
        /// 连续失败阈值，达到此次数判定连接断开
        /// </summary>
        private const int BulkReadFailThreshold = 2;

        /// <summary>
        /// 批量读取连续失败计数
        /// </summary>
        private int _bulkReadFailCount = 0;

        /// <summary>
        /// 连接断开事件是否已通知（避免重复弹窗）
        /// </summary>
        private volatile bool _disconnectNotified = false;

        /// <summary>
        /// 定时器回调：按配置的数据块、起始地址和长度批量读取 PLC 数据并写入缓存
        /// 连续失败 2 次后判定连接断开，触发通知
        /// </summary>
        private async void BulkReadCallback(object state)
        {
            // While disconnected no read happens, so the fail count is not reset here. Once it
            // reaches the threshold it clears only through a successful reconnect.
            if (!IsConnected)
            {
                return;
            }

            try
            {
                // Reads ReadLength bytes from ReadDbBlock starting at ReadStartAddress. The new
                // array replaces the cache reference under the lock, and readers get copies of it.
                byte[] data = await _plcClient.ReadBytesAsync(_config.ReadDbBlock, _config.ReadStartAddress, _config.ReadLength);

                lock (_cacheLock)
                {
                    _bulkReadCache = data;
                }

                // 读取成功，重置失败计数
                _bulkReadFailCount = 0;
            }
            catch (Exception ex)
            {
                // Counts consecutive failures, because each successful read sets it back to zero.
                _bulkReadFailCount++;

                // 仅在首次失败及每 10 次失败时记录日志，避免日志噪音
                if (_bulkReadFailCount == 1 || _bulkReadFailCount % 10 == 0)
                {
                    // Logs only on failures 1, 10, 20 and so on. Five failures in a row produce a
                    // single log entry.
                    _logger.Error(ex,
                        "批量读取 PLC 数据失败（第{Count}次）: {Message} | Bulk read PLC data failed (#{Count}): {Message}",
                        _bulkReadFailCount, ex.Message);
                }

                // 连续失败达到阈值，判定连接断开
                if (_bulkReadFailCount >= BulkReadFailThreshold && IsConnected && !_disconnectNotified)
                {
                    // Set before the popup is queued so the warning appears once per disconnect;
                    // only a successful TryReconnectAsync clears it.
                    _disconnectNotified = true;
                    _logger.Warn(
                        "批量读取连续失败 {Count} 次，判定 PLC 连接已断开 | Bulk read failed {Count} consecutive times, marking PLC as disconnected",
                        _bulkReadFailCount);
                    IsConnected = false;
                    StatusText = "PLC 连接断开（批量读取失败）| PLC disconnected (bulk read failed)";

                    // 清空缓存，避免使用过期数据
                    lock (_cacheLock)
                    {
                        // Dropping the cache makes GetCacheSnapshot return null rather than stale
                        // bytes.
                        _bulkReadCache = null;
                    }

                    // 根据 bReConnect 配置决定提示内容
                    bool autoReconnect = _config?.bReConnect == true;
                    // The wording depends only on bReConnect, the same setting the monitor checks
                    // before reconnecting.
                    string message = autoReconnect
                        ? "PLC 连接已断开，系统将自动尝试重连。\nPLC connection lost, auto-reconnecting..."
                        : "PLC 连接已断开，自动重连未启用，请手动检查连接。\nPLC connection lost, auto-reconnect disabled. Please check manually.";

                    // 在 UI 线程弹窗通知
                    Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                    {
                        // BeginInvoke queues the box on the UI thread and returns at once, so the
                        // timer thread is not blocked. Without a current WPF Application no box is
                        // shown.
                        MessageBox.Show(
                            Application.Current?.MainWindow,
                            message,
                            "PLC",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }));
                }
            }
        }
        #endregion

        #region 数据读写

        /// <summary>
        /// 异步读取 PLC 数据
        /// </summary>
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="address">PLC 地址</param>
        /// <returns>读取的数据</returns>
        public async Task<T> ReadValueAsync<T>(string address)
        {
            try
            {
                // Only PlcException updates the status and is logged before being rethrown; any
                // other exception propagates untouched.
                return await _plcClient.ReadAsync<T>(address);
            }
            catch (PlcException ex)
            {
                StatusText = $"读取失败: {ex.Message} | Read failed: {ex.Message}";
                _logger.Error(ex, $"读取 PLC 数据失败: 地址={address}, 错误={ex.Message} | Failed to read PLC data: address={address}, error={ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// 异步读取 PLC 字符串
        /// </summary>
        /// <param name="address">PLC 地址</param>
        /// <param name="length">字符串长度</param>
        /// <returns>读取的字符串</returns>
        public async Task<string> ReadStringAsync(string address, ushort length)
        {
            try
            {
                // Same handling as ReadValueAsync: a PlcException updates the status, is logged
                // and is rethrown.
                return await _plcClient.ReadStringAsync(address, length);
            }
            catch (PlcException ex)
            {
                StatusText = $"读取字符串失败: {ex.Message} | Read string failed: {ex.Message}";
                _logger.Error(ex, $"读取字符串失败: 地址={address}, 长度={length}, 错误={ex.Message} | Read string failed");
                throw;
            }
        }

        /// <summary>
        /// 异步写入 PLC 字符串
        /// </summary>
        /// <param name="address">PLC 地址</param>
        /// <param name="value">字符串值</param>
        /// <param name="length">字符串预留字节数</param>
        /// <returns>true 成功，false 失败</returns>
        public async Task<bool> WriteStringAsync(string address, string value, ushort length)
        {
            try
            {
                // Unlike the reads, write failures come back as false. Both a false result and a
                // PlcException set the status, and other exceptions still propagate.
                bool result = await _plcClient.WriteStringAsync(address, value, length);

                if (!result)
                {
                    StatusText = $"写入字符串失败: 地址={address} | Write string failed";
                    _logger.Warn($"写入字符串失败: 地址={address}, 值={value} | Write string failed");
                }

                return result;
            }
            catch (PlcException ex)
            {
                StatusText = $"写入字符串异常: {ex.Message} | Write string exception";
                _logger.Error(ex, $"写入字符串异常: 地址={address}, 错误={ex.Message} | Write string exception");
                return false;
            }
        }

        /// <summary>
        /// 异步写入 PLC 数据
        /// </summary>
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="address">PLC 地址</param>
        /// <param name="value">要写入的值</param>
        public async Task<bool> WriteValueAsync<T>(string address, T value)
        {
            try
            {
                // Same contract as WriteStringAsync: false on a failed write or a PlcException,
                // with the status text and a log entry updated either way.
                bool result = await _plcClient.WriteAsync<T>(address, value);

                if (!result)
                {
                    StatusText = $"写入失败: 地址={address} | Write failed: address={address}";
                    _logger.Warn($"写入 PLC 数据失败: 地址={address}, 值={value} | Failed to write PLC data: address={address}, value={value}");
                }

                return result;
            }
            catch (PlcException ex)
            {
                StatusText = $"写入异常: {ex.Message} | Write exception: {ex.Message}";
                _logger.Error(ex, $"写入 PLC 数据异常: 地址={address}, 值={value}, 错误={ex.Message} | Exception writing PLC data: address={address}, value={value}, error={ex.Message}");
                return false;
            }
        }

        #endregion

        #region 信号名称寻址

        /// <summary>
        /// 从指定 XML 文件路径加载并解析信号定义，构建内部名称查找字典。
        /// 调用方（ViewModel）负责在 InitializeAsync 成功后调用此方法。
        /// </summary>
        /// <param name="xmlFilePath">XML 信号定义文件路径</param>
        /// <exception cref="PlcException">信号名称重复或 DataType 枚举值无效时抛出</exception>
        public void LoadSignalDefinitions(string xmlFilePath)
        {
            _logger.Info($"正在加载信号定义文件: {xmlFilePath} | Loading signal definitions: {xmlFilePath}");

            // Parsing errors from the parser surface to the caller unchanged; this method catches
            // nothing.
            List<SignalGroup> groups = _signalParser.LoadFromFile(xmlFilePath);

            // 构建名称查找字典，并检查重复名称
            Dictionary<string, SignalEntry> newDict = new Dictionary<string, SignalEntry>();

            foreach (SignalGroup group in groups)
            {
                foreach (SignalEntry signal in group.Signals)
                {
                    // A name used in two groups throws at once. The current dictionary remains in
                    // use because the swap below has not happened yet.
                    if (newDict.TryGetValue(signal.Name, out SignalEntry existing))
                    {
                        // 信号名称重复，抛出异常
                        throw new PlcException(
                            $"信号名称重复: '{signal.Name}'，分别存在于 Group '{existing.GroupId}' 和 Group '{group.GroupId}' | " +
                            $"Duplicate signal name: '{signal.Name}', found in Group '{existing.GroupId}' and Group '{group.GroupId}'");
                    }
                    newDict[signal.Name] = signal;
                }
            }

            // The new lookup replaces the old one in a single assignment, so lookups see either
            // the full old set or the full new set.
            _signalDict = newDict;

            _logger.Info(
                $"信号定义加载完成: 共 {_signalDict.Count} 个信号，来自 {groups.Count} 个 Group | " +
                $"Signal definitions loaded: {_signalDict.Count} signals from {groups.Count} groups");
        }

        /// <summary>
        /// 通过信号名称查找信号定义条目。
        /// </summary>
        /// <param name="signalName">信号名称</param>
        /// <returns>信号定义条目</returns>
        /// <exception cref="PlcException">名称未找到时抛出</exception>
        public SignalEntry FindSignal(string signalName)
        {
            // Keys are compared case-sensitively with the default string comparer. A miss throws
            // instead of returning null.
            if (_signalDict.TryGetValue(signalName, out SignalEntry entry))
            {
                return entry;
            }

            throw new PlcException($"信号未找到: {signalName} | Signal not found: {signalName}");
        }
        #endregion

        #region 缓存读取
        /// <summary>
        /// 返回当前批量读取缓存的字节数组副本的 <see cref="PlcDataBlock"/> 封装，如果缓存为空则返回 <c>null</c>。
        /// 线程安全：通过 _cacheLock 保护缓存引用。
        /// </summary>
        public PlcDataBlock GetCacheSnapshot()
        {
            lock (_cacheLock)
            {
                if (_bulkReadCache == null)
                {
                    return null;
                }

                // 返回副本，防止调用方修改内部缓存
                byte[] snapshot = new byte[_bulkReadCache.Length];
                // The caller gets a private copy, so later bulk reads or caller edits never affect
                // each other.
                Array.Copy(_bulkReadCache, snapshot, _bulkReadCache.Length);
                // Pairs the bytes with ReadStartAddress so the block knows which PLC address its
                // first byte came from.
                return new PlcDataBlock(snapshot, _config.ReadStartAddress);
            }
        }
        #endregion

        #region IDisposable 实现

        /// <summary>
        /// 释放 PlcService 资源：停止定时器、清空缓存，并释放写入队列、直接写入通道和主连接通道。
        /// </summary>
        public void Dispose()
        {
            // Makes repeated Dispose calls no-ops; the flag is set only after all teardown steps
            // finish.
            if (_disposed)
            {
                return;
            }

            _logger.Info("正在释放 PlcService 资源... | Disposing PlcService resources...");

            // 1. 停止批量读取定时器
            if (_bulkReadTimer != null)
            {
                // The bulk reader stops first so no new read ticks start on the primary client
                // while it is being shut down.
                _bulkReadTimer.Dispose();
                _bulkReadTimer = null;
            }

            // 2. 清空缓存
            lock (_cacheLock)
            {
                _bulkReadCache = null;
            }

            // 3. 释放写入队列
            if (_writeQueue != null)
            {
                // The write queue disposes its own client; this service does not disconnect it
                // separately.
                _writeQueue.Dispose();
            }

            // 4. 断开并释放直接写入通道
            if (_directWriteChannel != null)
            {
                // The direct channel is disconnected before it is disposed.
                _directWriteChannel.Disconnect();
                _directWriteChannel.Dispose();
            }

            // 5. 停止连接监控定时器
            StopConnectionMonitoring();

            // 6. 释放主连接通道
            if (_plcClient != null)
            {
                _plcClient.Dispose();
            }

            // A later InitializeAsync on this instance would reuse the already disposed primary
            // client.
            _disposed = true;
            _logger.Info("PlcService 资源已释放 | PlcService resources disposed");
        }
        #endregion
    }
}
