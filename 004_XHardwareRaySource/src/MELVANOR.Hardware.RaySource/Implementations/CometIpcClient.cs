/*
 * Drives an X-ray source that runs in a separate host process, by exchanging newline-delimited
 * JSON over two named pipes: one the client writes commands to, and one it reads replies and
 * pushes from. Each public operation builds a command, and SendCommand writes it under a lock,
 * then blocks until the background ReceiveLoop completes the shared pending TaskCompletionSource
 * or a 35 s timer cancels it. ReceiveLoop separates unsolicited pushes from in-order command
 * replies, and it skips replies still owed to commands that already timed out. HandlePushMessage
 * turns the pushes into Prism events, connection flags and forwarded log lines. Connect must run
 * before any command is sent; Initialize calls it first and then waits for a ServiceConnected
 * push.
 */
using System.IO.Pipes;
using System.Text;
using Prism.Events;
using MELVANOR.Common.Logging.Interfaces;
using MELVANOR.Hardware.RaySource.Abstractions;
using MELVANOR.Hardware.RaySource.Abstractions.Enums;
using MELVANOR.Hardware.RaySource.Abstractions.Events;
using MELVANOR.Hardware.RaySource.Comet.Messages;
using MELVANOR.Hardware.RaySource.Comet.Messages.Commands;
using MELVANOR.Hardware.RaySource.Comet.Messages.Responses;
using MELVANOR.Hardware.RaySource.Config;

namespace MELVANOR.Hardware.RaySource.Implementations
{
    /// <summary>
    /// Comet 射线源 IPC 客户端（通过 NamedPipe 与 Host 进程通信）
    /// </summary>
    public class CometIpcClient : XRaySourceBase
    {
        // 配置
        private readonly RaySourceConfig _config;

        // 事件聚合器
        private readonly IEventAggregator _eventAggregator;

        // 日志服务
        private readonly ILoggerService _logger;

        // 命令管道（Client 写，Host 读）
        private NamedPipeClientStream? _cmdPipe;

        // 响应管道（Host 写，Client 读）
        private NamedPipeClientStream? _rspPipe;

        // 管道读取器（读取 Host 端发来的响应）
        private StreamReader? _reader;

        // 发送线程同步锁（确保同一时间只有一个命令在发送）
        private readonly object _sendLock = new object();

        // 后台接收线程
        private Thread? _receiveThread;

        // 停止标志
        private volatile bool _isRunning;

        // 管道连接状态（true=已连接且可发送命令，false=已断开）
        private volatile bool _isPipeConnected;

        // ServiceConnected 推送等待信号（Host 推送，用于等待 Initialize 触发的异步连接完成）
        private readonly ManualResetEventSlim _serviceConnectedEvent = new ManualResetEventSlim(false);

        // 等待响应的 TaskCompletionSource
        private TaskCompletionSource<RaySourceResponse?>? _pendingResponse;

        // 已超时命令尚未到达的响应数（Host 按序应答，迟到的响应须丢弃，不能当作下一条命令的响应）
        private int _lateResponses;

        // 管道名称常量（管道1：命令管道 Client 向 Host 发送命令）
        private const string CmdPipeName = "MELVANOR.Hardware.RaySource.Comet.Cmd";

        // 管道名称常量（管道2：响应管道 Host 向 Client 发送响应）
        private const string RspPipeName = "MELVANOR.Hardware.RaySource.Comet.Rsp";

        // 命令超时时间（毫秒）
        // Initialize 超时 30s，Client 需稍长以等待 Host 返回
        private const int CommandTimeoutMs = 35000;

        // 等待 ServiceConnected 推送的超时时间（毫秒）
        private const int ServiceConnectedTimeoutMs = 35000;

        /// <summary>
        /// 射线源名称
        /// </summary>
        public override string SourceName => "Comet 225kV (IPC)";

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="config">射线源配置</param>
        /// <param name="eventAggregator">事件聚合器</param>
        /// <param name="loggerService">日志服务</param>
        public CometIpcClient(RaySourceConfig config, IEventAggregator eventAggregator, ILoggerService loggerService)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            // The logger is scoped to this type through ForModule; a null loggerService makes the
            // ?. chain yield null, so the throw fires just as for the other arguments.
            _logger = loggerService?.ForModule<CometIpcClient>() ?? throw new ArgumentNullException(nameof(loggerService));
        }

        /// <summary>
        /// 连接到 Host 进程 NamedPipe
        /// </summary>
        public void Connect()
        {
            try
            {
                // 管道仍连通（接收线程在运行）时沿用：关闭它会使 Host 退出（Host 在最新会话的命令管道 EOF 时退出）
                if (_isPipeConnected && _receiveThread?.IsAlive == true)
                {
                    // Both conditions must hold. If the flag is still true but the receive thread
                    // has died, nothing is reading replies, so the code falls through and rebuilds
                    // both pipes.
                    _logger.Info("沿用已连接的 Host 进程 NamedPipe");
                    return;
                }

                // 释放上一次（已断开的）连接遗留的管道与读取器
                _reader?.Dispose();
                // A StreamReader built from a stream disposes that stream by default, so disposing
                // _reader already closes the old response pipe, and the explicit _rspPipe dispose
                // after it does no further harm.
                _cmdPipe?.Dispose();
                _rspPipe?.Dispose();
                // The count is reset because replies owed to the old session can never arrive on
                // new pipes. A leftover count would make ReceiveLoop throw away the first real
                // replies of the new session.
                _lateResponses = 0;

                // 先连接命令管道（Client 写）
                _cmdPipe = new NamedPipeClientStream(".", CmdPipeName, PipeDirection.Out);
                // Connect(int) blocks for up to ConnectionTimeout milliseconds and throws if the
                // server end does not accept in time. The catch below logs that and rethrows it.
                _cmdPipe.Connect(_config.ConnectionTimeout);

                // 再连接响应管道（Client 读）
                _rspPipe = new NamedPipeClientStream(".", RspPipeName, PipeDirection.In);
                // The timeout applies to each pipe separately, so in the worst case connecting
                // waits about twice ConnectionTimeout before it fails.
                _rspPipe.Connect(_config.ConnectionTimeout);

                // 创建读取器（从响应管道读取 Host 发来的响应）
                _reader = new StreamReader(_rspPipe);

                // 启动后台接收线程
                _isRunning = true;
                // The thread is a background thread, so a ReadLine blocked on the pipe does not
                // keep the process alive at exit.
                _receiveThread = new Thread(ReceiveLoop)
                {
                    IsBackground = true,
                    Name = "CometIpcClient-Receiver"
                };
                _receiveThread.Start();

                // The flag is set only after the receiver has started, so SendCommand cannot write
                // a command before something is reading the response pipe for its reply.
                _isPipeConnected = true;
                _logger.Info("已连接到 Host 进程 NamedPipe（双管道模式）");
            }
            catch (Exception ex)
            {
                // The exception is rethrown so that Initialize's catch turns it into an XRayResult
                // error. Pipes already created stay in the fields and are disposed by the next
                // Connect or by Dispose.
                _logger.Error(ex, "连接 Host 进程 NamedPipe 失败：{Message}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// 向命令管道写入单行文本
        /// </summary>
        private void WriteLineToHost(string text)
        {
            // Each message is one UTF-8 line ending in \n, which matches the ReadLine framing on
            // the response side. This framing relies on the serialized JSON being a single line.
            byte[] data = Encoding.UTF8.GetBytes(text + "\n");
            // The ! assumes Connect succeeded. Writing to a pipe whose other end is gone throws
            // IOException, which SendCommand catches and reports as a null response.
            _cmdPipe!.Write(data, 0, data.Length);
        }

        /// <summary>
        /// 发送命令并等待响应（同步阻塞）
        /// </summary>
        private RaySourceResponse? SendCommand(RaySourceCommand command)
        {
            // Without a connected pipe there is no receiver to complete the wait, so the method
            // returns null at once instead of waiting out the full timeout.
            if (!_isPipeConnected)
            {
                _logger.Error(null, "管道未连接，无法发送命令：{CommandType}", command.CommandType);
                return null;
            }

            // Commands are sent one at a time because there is only one _pendingResponse slot and
            // the replies are matched by arrival order. A second caller waits here, possibly for
            // the whole 35 s timeout of the first.
            lock (_sendLock)
            {
                try
                {
                    // 创建等待响应的 TaskCompletionSource
                    _pendingResponse = new TaskCompletionSource<RaySourceResponse?>();

                    // 序列化命令
                    var json = MessageSerializer.Serialize(command);
                    _logger.Debug("发送命令：{CommandType}，JSON 长度={Length}", command.CommandType, json.Length);

                    // 写入管道（每行一条 JSON）
                    WriteLineToHost(json);

                    _logger.Debug("命令已写入管道，开始等待响应：{CommandType}", command.CommandType);

                    // 等待 Host 端返回（使用 CancellationTokenSource 避免长时间阻塞）
                    using (var cts = new CancellationTokenSource(CommandTimeoutMs))
                    {
                        // When the 35000 ms timer fires, the callback cancels the pending task, so
                        // Wait throws an AggregateException that wraps a TaskCanceledException. If
                        // the reply arrived first, TrySetCanceled does nothing.
                        cts.Token.Register(() => _pendingResponse?.TrySetCanceled());
                        try
                        {
                            // This blocks the calling thread. The receive thread completes the
                            // task with the reply, or with null when the pipe closes or the
                            // receiver fails.
                            _pendingResponse.Task.Wait();
                            var response = _pendingResponse.Task.Result;
                            _logger.Debug("收到命令响应：{CommandType}，Success={Success}", command.CommandType, response?.Success);
                            return response;
                        }
                        catch (AggregateException ae) when (ae.InnerException is TaskCanceledException)
                        {
                            _logger.Error(null, "命令超时（{TimeoutMs}ms）：{CommandType}", CommandTimeoutMs, command.CommandType);
                            // Records one reply the host still owes. ReceiveLoop drops that many
                            // non-push replies, so the next command is not handed the previous
                            // command's answer. Example: command A times out (count 1) and then B
                            // is sent; A's reply arrives first and is dropped (count 0), and B's
                            // reply then completes B.
                            Interlocked.Increment(ref _lateResponses);
                            return null;
                        }
                    }
                }
                catch (IOException ioEx)
                {
                    // Returning null lets ProcessResponse report a missing reply, as it does for a
                    // timeout.
                    _logger.Error(ioEx, "管道通信异常（Host 进程可能已崩溃）：{Message}", ioEx.Message);
                    return null;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "发送命令异常：{Message}", ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// 后台接收线程（持续监听响应管道）
        /// </summary>
        private void ReceiveLoop()
        {
            try
            {
                _logger.Debug("接收线程已启动");

                // _isRunning is volatile, so the false written by Dispose is seen here, but it is
                // only checked between lines, never while ReadLine is blocked.
                while (_isRunning)
                {
                    var line = _reader!.ReadLine();
                    // ReadLine returns null at end of stream, which happens when the other end of
                    // the response pipe has been closed.
                    if (line == null)
                    {
                        // 管道已断开（Host 进程崩溃或退出）
                        _isPipeConnected = false;
                        _logger.Warn("Host 进程管道已断开");

                        // 通知所有等待中的命令：Host 已不可用
                        _pendingResponse?.TrySetResult(null);
                        // Leaving the loop ends the thread. That makes the IsAlive check in
                        // Connect fail, so the next Connect rebuilds both pipes.
                        break;
                    }

                    _logger.Debug("收到管道消息，长度={Length}", line.Length);

                    // 反序列化响应
                    var response = MessageSerializer.DeserializeResponse(line);
                    // An unparseable line is skipped rather than ending the loop. If that line was
                    // a command reply, the waiting command ends with a timeout.
                    if (response == null)
                    {
                        // The logged raw text is cut to its first 200 characters plus "..." so
                        // that one bad line cannot flood the log.
                        _logger.Warn("收到无法反序列化的消息，原始内容：{Raw}", line.Length > 200 ? line.Substring(0, 200) + "..." : line);
                        continue;
                    }

                    // 判断是推送还是响应
                    if (response.IsPush)
                    {
                        _logger.Debug("收到推送消息：{PushType}", response.PushType);
                        HandlePushMessage(response);
                    }
                    else if (_lateResponses > 0)
                    {
                        // This decrements rather than assigns because SendCommand increments the
                        // same counter from another thread.
                        Interlocked.Decrement(ref _lateResponses);
                        _logger.Warn("丢弃已超时命令的迟到响应，Success={Success}", response.Success);
                    }
                    else
                    {
                        // If TrySetResult returns false, the pending task was already cancelled:
                        // the command timed out after the _lateResponses check, so this reply is
                        // its own. Decrementing here covers in advance the increment that
                        // SendCommand's timeout branch makes next, so the count goes -1 then 0 and
                        // the next real reply is not dropped. Before any command, _pendingResponse
                        // is null, ?. yields null, which is not false, and nothing is decremented.
                        _logger.Debug("收到命令响应，Success={Success}", response.Success);
                        // 等待的命令恰已超时：这就是它的迟到响应（超时处随后计入）
                        if (_pendingResponse?.TrySetResult(response) == false)
                            Interlocked.Decrement(ref _lateResponses);
                    }
                }
            }
            catch (IOException ioEx)
            {
                // This cleanup matches the end-of-stream case: the pipe is marked down and a
                // waiting command is released with null.
                _isPipeConnected = false;
                _logger.Warn("接收线程 IO 异常（管道可能已断开）：{Message}", ioEx.Message);
                _pendingResponse?.TrySetResult(null);
            }
            catch (ObjectDisposedException)
            {
                // 管道已关闭，正常退出后台线程
            }
            catch (Exception ex)
            {
                // Any other exception also ends the receiver. A waiting caller is released with
                // null instead of waiting out the timeout.
                _logger.Error(ex, "接收线程异常：{Message}", ex.Message);
                _pendingResponse?.TrySetResult(null);
            }
        }

        /// <summary>
        /// 处理推送消息
        /// </summary>
        private void HandlePushMessage(RaySourceResponse response)
        {
            try
            {
                // PushType strings must match exactly. Most handlers get the response cast with as
                // to the subtype they expect; a reply of a different type becomes null, which
                // those handlers ignore.
                switch (response.PushType)
                {
                    case "StatusChanged":
                        HandleStatusPush(response as StatusResponse);
                        break;
                    case "XRayStateChanged":
                        HandleXRayStatePush(response as OperationResponse);
                        break;
                    case "ErrorOccurred":
                        HandleErrorPush(response);
                        break;
                    case "ConnectionStateChanged":
                        HandleConnectionStatePush(response as OperationResponse);
                        break;
                    case "Log":
                        HandleLogPush(response as LogResponse);
                        break;
                    default:
                        _logger.Warn("收到未知推送类型：{PushType}", response.PushType);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Prism subscribers that use the default thread option run on this receive thread.
                // Catching here keeps a failing handler or subscriber from ending the receive
                // loop.
                _logger.Error(ex, "处理推送消息异常：{Message}", ex.Message);
            }
        }

        /// <summary>
        /// 处理状态推送
        /// </summary>
        private void HandleStatusPush(StatusResponse? status)
        {
            if (status == null) return;

            // The fields are copied one by one into the event payload, the same mapping that
            // ReadSystemStatus uses for polled status.
            var statusData = new SystemStatusData
            {
                SetVoltage = status.SetVoltage,
                ActualVoltage = status.ActualVoltage,
                SetCurrent = status.SetCurrent,
                ActualCurrent = status.ActualCurrent,
                IsXRayOn = status.IsXRayOn,
                WarmUpStatus = status.WarmUpStatus,
                VacuumStatus = status.VacuumStatus,
                StartUpStatus = status.StartUpStatus,
                AutoCenterStatus = status.AutoCenterStatus,
                FilamentAdjustStatus = status.FilamentAdjustStatus,
                IsInterlockActive = status.IsInterlockActive,
                WatchdogStatus = status.WatchdogStatus,
                PowerMode = status.PowerMode,
                TxiStatus = status.TxiStatus
            };

            // The event is published from the receive thread. Subscribers that must run on the UI
            // thread have to ask for that thread option when they subscribe.
            _eventAggregator.GetEvent<StatusUpdatedEvent>().Publish(statusData);
        }

        /// <summary>
        /// 处理 X 射线状态改变推送
        /// </summary>
        private void HandleXRayStatePush(OperationResponse? response)
        {
            if (response?.Data == null) return;

            // Convert.ToBoolean takes values such as a bool, a "True"/"False" string or a number,
            // where non-zero means true. A value it cannot convert throws, and HandlePushMessage
            // logs the exception.
            var status = Convert.ToBoolean(response.Data) ? RaySourceStatus.Opened : RaySourceStatus.Closed;
            _eventAggregator.GetEvent<RaySourceStatusChangedEvent>().Publish(status);
        }

        /// <summary>
        /// 处理错误推送
        /// </summary>
        private void HandleErrorPush(RaySourceResponse response)
        {
            // ErrorMessage is published as it is, null included.
            _eventAggregator.GetEvent<ErrorOccurredEvent>().Publish(response.ErrorMessage);
        }

        /// <summary>
        /// 处理连接状态推送（PVI 异步连接完成通知）
        /// </summary>
        private void HandleConnectionStatePush(OperationResponse? response)
        {
            if (response?.Data == null) return;

            // Data is compared through its ToString text, so only the exact state names below have
            // any effect; any other value is ignored without a log entry.
            var state = response.Data.ToString();
            // RaySourceConnected is the last stage of connecting. It sets the connected flag,
            // publishes VariablesConnectedEvent(true) and reports the status as Closed, meaning
            // ready with the beam off.
            if (state == "RaySourceConnected")
            {
                _isConnected = true;
                _logger.Info("收到 RaySourceConnected 推送，射线源已完成全部连接流程，准备就绪");
                _eventAggregator.GetEvent<VariablesConnectedEvent>().Publish(true);
                // 射线源真正可用，更新状态为 Closed
                _logger.Info("射线源连接成功: {SourceName}，状态更新为 Closed | X-ray source connectzed successfully: {SourceName}, status updated to Closed", SourceName);
                _eventAggregator.GetEvent<RaySourceStatusChangedEvent>().Publish(RaySourceStatus.Closed);
            }
            else if (state == "VariablesConnected")
            {
                // Only this push and the timeout path in Initialize set _isInitialized to true;
                // the ServiceConnected branch does not.
                _isInitialized = true;
                _logger.Info("收到 VariablesConnected 推送，PVI 变量已创建、激活并绑定");
            }
            else if (state == "ServiceConnected")
            {
                // This releases Initialize, which waits on the event after its command succeeds.
                // The event stays set until the next Initialize resets it.
                _serviceConnectedEvent.Set();
                _logger.Info("收到 ServiceConnected 推送，PVI Service 和 CPU 已连接");
            }
            else if (state == "Disconnected")
            {
                // Disconnected clears both flags and publishes false, but it leaves
                // _serviceConnectedEvent as it is; Initialize resets that event itself.
                _isConnected = false;
                _isInitialized = false;
                _logger.Info("收到 Disconnected 推送，PVI 未连接或已断开");
                _eventAggregator.GetEvent<VariablesConnectedEvent>().Publish(false);
            }
        }

        /// <summary>
        /// 处理日志推送（将 Host 端日志转发到本地日志服务）
        /// </summary>
        private void HandleLogPush(LogResponse? logResponse)
        {
            if (logResponse == null) return;

            // A null message becomes an empty string, and the arguments are converted one by one
            // into the object[] that the logger's format overloads take.
            var message = logResponse.Message ?? "";
            var args = logResponse.Args != null ? Array.ConvertAll(logResponse.Args, a => (object)a) : Array.Empty<object>();

            // Level names must match exactly, and unknown or null levels fall back to Debug. Error
            // and Fatal pass a null exception because only text comes over the pipe.
            switch (logResponse.Level)
            {
                case "Debug":
                    _logger.Debug(message, args);
                    break;
                case "Info":
                    _logger.Info(message, args);
                    break;
                case "Warn":
                    _logger.Warn(message, args);
                    break;
                case "Error":
                    _logger.Error(null, message, args);
                    break;
                case "Fatal":
                    _logger.Fatal(null, message, args);
                    break;
                default:
                    _logger.Debug(message, args);
                    break;
            }
        }

        // ========================================
        // XRaySourceBase 抽象方法实现
        // ========================================

        /// <summary>
        /// 初始化射线源
        /// 注意：Host 端 Initialize 仅启动 PVI Service + CPU 连接即返回（非阻塞），
        /// 此处连接 Host 管道后发送命令并等待 ServiceConnected 推送。
        /// </summary>
        public override XRayResult Initialize()
        {
            _logger.Info("初始化 Comet225 射线源（IPC 模式）");

            try
            {
                // 重置等待信号，准备接收 ServiceConnected 推送
                _serviceConnectedEvent.Reset();

                // 连接到 Host 进程
                Connect();

                // 发送初始化命令
                var command = new InitializeCommand
                {
                    IpAddress = _config.PlcIpAddress,
                    Port = _config.PlcPort,
                    CpuName = _config.CpuName,
                    SourcePort = _config.PortNumber,
                    StationNumber = _config.StationNumber
                };

                // The event was reset before the command is sent, so a ServiceConnected push that
                // arrives while SendCommand is still waiting stays set for the Wait below.
                // SendCommand returns null on timeout, on a broken pipe or when no pipe is
                // connected.
                var response = SendCommand(command);
                var result = ProcessResponse(response, "Initialize");

                // On failure the pipes stay open, and a later Initialize reuses them through
                // Connect's early return.
                if (!result.Success)
                {
                    return result;
                }

                // Host 返回成功后，等待 ServiceConnected 推送
                // 此推送表示 PVI Service 和 CPU 已连接，后续可发送连接变量等命令
                if (!_serviceConnectedEvent.Wait(ServiceConnectedTimeoutMs))
                {
                    // A missed push still ends in success. The worst case is about 35 s for the
                    // command plus 35 s for this wait, not counting the connect timeouts.
                    _logger.Warn("Initialize 命令成功但未收到 ServiceConnected 推送，可能推送丢失");
                    // 推送丢失时保守处理：不阻塞初始化流程，记录警告并标记为已初始化
                    _isInitialized = true;
                }

                // The Initialize reply alone decides the result; whether the push arrived does not
                // change it.
                return result;
            }
            catch (Exception ex)
            {
                // This mainly catches Connect failures, because SendCommand catches its own
                // exceptions and returns null.
                _logger.Error(ex, "Initialize 异常：{Message}", ex.Message);
                return XRayResult.Error($"Initialize 异常：{ex.Message}");
            }
        }

        /// <summary>
        /// Like the other one-command operations below, this sends the command and maps the reply
        /// through ProcessResponse, so a success result carries no data.
        /// </summary>
        public override XRayResult ConnectVariables()
        {
            // 调用 Host 连接变量
            var response = SendCommand(new ConnectVariablesCommand());
            return ProcessResponse(response, "ConnectVariables");
        }

        /// <summary>
        /// 开启射线源 (isXRayOn=true)
        /// </summary>
        public override XRayResult TurnOn()
        {
            var response = SendCommand(new TurnOnCommand());
            return ProcessResponse(response, "TurnOn");
        }

        /// <summary>
        /// 关闭射线源 (isXRayOn=false)
        /// </summary>
        public override XRayResult TurnOff()
        {
            var response = SendCommand(new TurnOffCommand());
            return ProcessResponse(response, "TurnOff");
        }

        /// <summary>
        /// 设置射线管电压（单位转换由 Host 端处理）
        /// </summary>
        public override XRayResult SetVoltage(float voltage)
        {
            // The value is sent as it is, with no range check on this side.
            var response = SendCommand(new SetVoltageCommand { Voltage = voltage });
            return ProcessResponse(response, "SetVoltage");
        }

        /// <summary>
        /// 设置射线管电流（单位转换由 Host 端处理）
        /// </summary>
        public override XRayResult SetCurrent(float current)
        {
            var response = SendCommand(new SetCurrentCommand { Current = current });
            return ProcessResponse(response, "SetCurrent");
        }

        /// <summary>
        /// 设置焦点（Comet 无此功能）
        /// </summary>
        public override XRayResult SetFocus(float focus)
        {
            // No command is sent. The method returns success with a message rather than an error,
            // so callers see success.
            _logger.Info("SetFocus 被调用，Comet 225kV 射线源不支持焦点设置");
            return XRayResult.Ok("Comet 225kV 射线源不支持焦点设置");
        }

        /// <summary>
        /// 读取电压设定值
        /// </summary>
        public override XRayResult ReadVoltage()
        {
            var response = SendCommand(new ReadVoltageCommand());
            // Only a successful OperationResponse returns its Data. A failed reply or a missing
            // one goes to ProcessResponse, which also returns Ok with no data for a successful
            // reply of another type.
            if (response is OperationResponse opResp && opResp.Success)
            {
                return XRayResult.Ok(opResp.Data);
            }
            return ProcessResponse(response, "ReadVoltage");
        }

        /// <summary>
        /// 读取电流设定值
        /// </summary>
        public override XRayResult ReadCurrent()
        {
            var response = SendCommand(new ReadCurrentCommand());
            if (response is OperationResponse opResp && opResp.Success)
            {
                return XRayResult.Ok(opResp.Data);
            }
            return ProcessResponse(response, "ReadCurrent");
        }

        /// <summary>
        /// 读取系统状态
        /// </summary>
        public override XRayResult ReadSystemStatus()
        {
            var response = SendCommand(new ReadSystemStatusCommand());
            // Fields are copied the same way as in HandleStatusPush, but the data is returned to
            // the caller instead of being published.
            if (response is StatusResponse statusResp && statusResp.Success)
            {
                var statusData = new SystemStatusData
                {
                    SetVoltage = statusResp.SetVoltage,
                    ActualVoltage = statusResp.ActualVoltage,
                    SetCurrent = statusResp.SetCurrent,
                    ActualCurrent = statusResp.ActualCurrent,
                    IsXRayOn = statusResp.IsXRayOn,
                    WarmUpStatus = statusResp.WarmUpStatus,
                    VacuumStatus = statusResp.VacuumStatus,
                    StartUpStatus = statusResp.StartUpStatus,
                    AutoCenterStatus = statusResp.AutoCenterStatus,
                    FilamentAdjustStatus = statusResp.FilamentAdjustStatus,
                    IsInterlockActive = statusResp.IsInterlockActive,
                    WatchdogStatus = statusResp.WatchdogStatus,
                    PowerMode = statusResp.PowerMode,
                    TxiStatus = statusResp.TxiStatus
                };
                return XRayResult.Ok(statusData);
            }
            return ProcessResponse(response, "ReadSystemStatus");
        }

        /// <summary>
        /// 检查错误状态
        /// </summary>
        public override XRayResult CheckErrors()
        {
            var response = SendCommand(new ReadErrorsCommand());
            // The whole ErrorDataResponse object is returned as the result data.
            if (response is ErrorDataResponse errResp && errResp.Success)
            {
                return XRayResult.Ok(errResp);
            }
            return ProcessResponse(response, "CheckErrors");
        }

        /// <summary>
        /// TXI 开启
        /// </summary>
        public override XRayResult TxiOn()
        {
            var response = SendCommand(new TxiOnCommand());
            return ProcessResponse(response, "TxiOn");
        }

        /// <summary>
        /// TXI 关闭
        /// </summary>
        public override XRayResult TxiOff()
        {
            var response = SendCommand(new TxiOffCommand());
            return ProcessResponse(response, "TxiOff");
        }

        /// <summary>
        /// 预热
        /// </summary>
        public override XRayResult WarmUp()
        {
            var response = SendCommand(new WarmUpCommand());
            return ProcessResponse(response, "WarmUp");
        }

        /// <summary>
        /// 训练
        /// </summary>
        public override XRayResult Training()
        {
            var response = SendCommand(new TrainingCommand());
            return ProcessResponse(response, "Training");
        }

        /// <summary>
        /// 灯丝校准
        /// </summary>
        public override XRayResult FilamentCalibration()
        {
            var response = SendCommand(new FilamentCalibrationCommand());
            return ProcessResponse(response, "FilamentCalibration");
        }

        /// <summary>
        /// 自动定位
        /// </summary>
        public override XRayResult AutoCenter()
        {
            var response = SendCommand(new AutoCenterCommand());
            return ProcessResponse(response, "AutoCenter");
        }

        /// <summary>
        /// 设置功率模式
        /// </summary>
        public override XRayResult SetPowerMode(int mode)
        {
            // The mode number is passed through unchecked.
            var response = SendCommand(new SetPowerModeCommand { Mode = mode });
            return ProcessResponse(response, "SetPowerMode");
        }

        /// <summary>
        /// 关闭射线源（发送 Disconnect 命令，断开连接但保留 Host 进程）
        /// </summary>
        public override XRayResult CloseOff()
        {
            _logger.Info("执行 CloseOff 操作（IPC 模式）");

            try
            {
                // The flags below are cleared whatever the reply, even after a timeout. The pipes
                // and the receive thread stay up, so a later Initialize reuses them.
                var response = SendCommand(new DisconnectCommand());

                _isInitialized = false;
                _isConnected = false;

                return ProcessResponse(response, "CloseOff");
            }
            catch (Exception ex)
            {
                _logger.Warn("CloseOff 过程中发生异常：{Message}", ex.Message);
                _isInitialized = false;
                _isConnected = false;
                return XRayResult.Error($"CloseOff 异常：{ex.Message}");
            }
        }

        /// <summary>
        /// 处理响应结果
        /// </summary>
        private XRayResult ProcessResponse(RaySourceResponse? response, string operationName)
        {
            // null stands for every transport failure, so one message covers timeout,
            // disconnection and write errors.
            if (response == null)
            {
                var msg = $"{operationName} 操作失败：未收到 Host 响应（管道可能已断开或超时）";
                _logger.Error(null, msg);
                return XRayResult.Error(msg);
            }

            if (!response.Success)
            {
                _logger.Error(null, "{Operation} 操作失败：{ErrorMessage}", operationName, response.ErrorMessage);
                return XRayResult.Error(response.ErrorMessage);
            }

            // Success carries no data. The read methods return their values themselves before they
            // fall back to this method.
            return XRayResult.Ok(null);
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Pipes are released only on the managed path, and a repeated Dispose skips this
            // block.
            if (!_isDisposed && disposing)
            {
                // With _isPipeConnected cleared first, a SendCommand that checks the flag after
                // this point returns null instead of writing to a disposed pipe.
                _isRunning = false;
                _isPipeConnected = false;

                // 释放 ServiceConnected 推送等待信号
                _serviceConnectedEvent?.Dispose();

                _reader?.Dispose();
                _cmdPipe?.Dispose();
                _rspPipe?.Dispose();

                // Setting the fields to null makes the ?.Dispose calls in a later Connect or
                // Dispose skip them.
                _reader = null;
                _cmdPipe = null;
                _rspPipe = null;
            }

            // The call is passed to the base class every time, including on repeated calls and on
            // the non-disposing path.
            base.Dispose(disposing);
        }
    }
}
