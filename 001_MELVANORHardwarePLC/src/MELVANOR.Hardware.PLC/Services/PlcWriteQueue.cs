using System.Threading.Channels;
using MELVANOR.Common.Logging.Interfaces;
using MELVANOR.Hardware.Plc.Abstractions;

namespace MELVANOR.Hardware.PLC.Services
{
    /// <summary>
    /// PLC 写入队列：在独立的 PLC 连接上按入队顺序逐条写入
    /// PLC write queue: writes one by one, in enqueue order, on its own PLC connection
    /// </summary>
    /// <remarks>
    /// 连接由 PlcService.InitializeAsync 建立并调用 Start；Dispose 时停止并释放该连接。
    /// PlcService.InitializeAsync connects <see cref="PlcClient"/> and calls Start; Dispose stops and releases it.
    /// </remarks>
    public class PlcWriteQueue : IDisposable
    {
        private readonly Channel<WriteTaskItem> _channel = Channel.CreateUnbounded<WriteTaskItem>(
            new UnboundedChannelOptions { SingleReader = true });
        private readonly ILoggerService _logger;
        private readonly object _stateLock = new object();
        private Task _worker;
        private bool _disposed;

        public PlcWriteQueue(IPlcClient plcClient, ILoggerService logger)
        {
            PlcClient = plcClient ?? throw new ArgumentNullException(nameof(plcClient));
            _logger = logger?.ForModule<PlcWriteQueue>() ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// 写入队列专用的 PLC 连接 | The queue's own PLC connection
        /// </summary>
        public IPlcClient PlcClient { get; }

        /// <summary>
        /// 写入线程是否在运行 | Whether the writer is running
        /// </summary>
        public bool IsRunning
        {
            get { lock (_stateLock) return _worker != null && !_disposed; }
        }

        /// <summary>
        /// 每条写入完成（成功或失败）后触发 | Raised after each write completes (success or failure)
        /// </summary>
        public event EventHandler<PlcWriteCompletedEventArgs> WriteCompleted;

        /// <summary>
        /// 启动写入线程 | Starts the writer
        /// </summary>
        public void Start()
        {
            lock (_stateLock)
            {
                if (_disposed || _worker != null) return;
                _worker = Task.Run(ProcessAsync);
            }
            _logger.Info("PLC 写入队列已启动 | PLC write queue started");
        }

        /// <summary>
        /// 入队一个值写入，返回写入结果 | Enqueues a value write; the task gives its result
        /// </summary>
        public Task<bool> Enqueue<T>(string address, T value) =>
            Add(address, value, client => client.WriteAsync(address, value));

        /// <summary>
        /// 入队一个定长字符串写入 | Enqueues a fixed-length string write
        /// </summary>
        public Task<bool> EnqueueString(string address, string value, ushort length) =>
            Add(address, value, client => client.WriteStringAsync(address, value, length));

        private Task<bool> Add(string address, object value, Func<IPlcClient, Task<bool>> execute)
        {
            var item = new WriteTaskItem
            {
                ExecuteFunc = execute,
                Address = address,
                Value = value,
                EnqueueTime = DateTime.Now,
                Completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously)
            };
            if (!_channel.Writer.TryWrite(item))
            {
                _logger.Warn("写入队列已释放，丢弃写入: 地址={Address} | Write queue disposed, write dropped: address={Address}", address);
                item.Completion.TrySetResult(false);
            }
            return item.Completion.Task;
        }

        private async Task ProcessAsync()
        {
            await foreach (var item in _channel.Reader.ReadAllAsync())
            {
                bool success = false;
                Exception error = null;
                try
                {
                    success = await item.ExecuteFunc(PlcClient);
                }
                catch (Exception ex)
                {
                    error = ex;
                    _logger.Error(ex, "队列写入失败: 地址={Address}, 错误={Message} | Queue write failed: address={Address}, error={Message}", item.Address, ex.Message);
                }

                try
                {
                    WriteCompleted?.Invoke(this, new PlcWriteCompletedEventArgs(item.Address, item.Value, success, error, item.EnqueueTime, DateTime.Now));
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "写入完成事件处理异常: {Message} | WriteCompleted handler failed: {Message}", ex.Message);
                }
                item.Completion.TrySetResult(success);
            }
        }

        /// <summary>
        /// 停止接收写入，等待已入队的写入完成（未启动时以 false 结束），然后释放队列连接
        /// Stops taking writes, lets queued writes finish (they end with false if never started), then releases the connection
        /// </summary>
        public void Dispose()
        {
            lock (_stateLock)
            {
                if (_disposed) return;
                _disposed = true;
            }
            _channel.Writer.TryComplete();
            if (_worker == null)
            {
                while (_channel.Reader.TryRead(out var pending))
                    pending.Completion.TrySetResult(false);
            }
            else
            {
                _worker.Wait(TimeSpan.FromSeconds(5));
            }
            PlcClient.Disconnect();
            PlcClient.Dispose();
            _logger.Info("PLC 写入队列已释放 | PLC write queue disposed");
        }
    }
}
