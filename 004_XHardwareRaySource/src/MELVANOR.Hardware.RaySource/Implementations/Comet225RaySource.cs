using MELVANOR.Common.Logging.Interfaces;
using MELVANOR.Hardware.RaySource.Abstractions;

namespace MELVANOR.Hardware.RaySource.Implementations
{
    /// <summary>
    /// Comet 225kV 射线源：启动 Host 进程（CometHostManager），所有操作经 CometIpcClient 转发给 Host
    /// Comet 225kV X-ray source: starts the host process (CometHostManager) and forwards every operation to it through CometIpcClient
    /// </summary>
    public class Comet225RaySource : IXRaySource
    {
        private readonly CometHostManager _hostManager;
        private readonly CometIpcClient _client;
        private readonly ILoggerService _logger;
        private bool _isDisposed;

        /// <summary>
        /// This instance owns both collaborators and disposes them in Dispose.
        /// </summary>
        public Comet225RaySource(CometHostManager hostManager, CometIpcClient client, ILoggerService logger)
        {
            _hostManager = hostManager ?? throw new ArgumentNullException(nameof(hostManager));
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForModule<Comet225RaySource>();
        }

        /// <summary>是否已连接 | Whether connected</summary>
        public bool IsConnected => _client.IsConnected;

        /// <summary>
        /// 初始化：确保 Host 进程运行，再由客户端连接管道并初始化
        /// Initialize: make sure the host process runs, then let the client connect the pipes and initialize
        /// </summary>
        public XRayResult Initialize()
        {
            try
            {
                // The host must be running before the client connects, because the client opens
                // pipes that the host serves. A start failure becomes an error result rather than
                // an exception, and the client is left untouched.
                _hostManager.EnsureRunning();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "启动 Comet Host 进程失败：{Message} | Failed to start Comet host: {Message}", ex.Message);
                return XRayResult.Error($"启动 Host 进程失败：{ex.Message}");
            }

            return _client.Initialize();
        }

        /// <summary>
        /// Every operation below forwards with no check on the host. If the host has gone, the
        /// client's own "no response" error result comes back.
        /// </summary>
        public XRayResult ConnectVariables() => _client.ConnectVariables();
        public XRayResult TurnOn() => _client.TurnOn();
        public XRayResult TurnOff() => _client.TurnOff();
        public XRayResult CloseOff() => _client.CloseOff();
        public XRayResult SetVoltage(float voltage) => _client.SetVoltage(voltage);
        public XRayResult SetCurrent(float current) => _client.SetCurrent(current);
        public XRayResult SetFocus(float focus) => _client.SetFocus(focus);
        public XRayResult ReadVoltage() => _client.ReadVoltage();
        public XRayResult ReadCurrent() => _client.ReadCurrent();
        public XRayResult ReadSystemStatus() => _client.ReadSystemStatus();
        public XRayResult CheckErrors() => _client.CheckErrors();
        public XRayResult TxiOn() => _client.TxiOn();
        public XRayResult TxiOff() => _client.TxiOff();
        public XRayResult WarmUp() => _client.WarmUp();
        public XRayResult Training() => _client.Training();
        public XRayResult FilamentCalibration() => _client.FilamentCalibration();
        public XRayResult AutoCenter() => _client.AutoCenter();
        public XRayResult SetPowerMode(int mode) => _client.SetPowerMode(mode);

        /// <summary>
        /// 释放：先释放客户端（关闭管道，Host 收到 EOF 后退出），再关闭 Host 进程
        /// Dispose: the client first (closing the pipes makes the host exit), then shut the host down
        /// </summary>
        public void Dispose()
        {
            // The flag is set before disposing, so a second call does nothing even if the first
            // one threw partway.
            if (_isDisposed) return;
            _isDisposed = true;
            _client.Dispose();
            _hostManager.Dispose();
        }
    }
}
