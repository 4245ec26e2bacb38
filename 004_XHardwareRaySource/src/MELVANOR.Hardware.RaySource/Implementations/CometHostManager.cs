/*
 * Runs an external host executable as a hidden child process and tracks it in `_hostProcess`.
 * `EnsureRunning` does nothing while the tracked process is alive. Otherwise it resolves the
 * executable path from config or a default folder, kills any leftover processes with the same
 * name, starts the host with stderr forwarded to the debug log, and then briefly checks that the
 * host has not exited. `Shutdown` waits for the host to exit, force-kills it if it does not, and
 * then `CleanupProcess` detaches handlers and clears the field, so `IsRunning` turns false and a
 * later `EnsureRunning` starts a new process. `Dispose` runs `Shutdown` once.
 */
using System.Diagnostics;
using MELVANOR.Common.Logging.Interfaces;
using MELVANOR.Hardware.RaySource.Config;

namespace MELVANOR.Hardware.RaySource.Implementations
{
    /// <summary>
    /// Comet Host 进程管理器
    /// </summary>
    public class CometHostManager : IDisposable
    {
        private readonly ILoggerService _logger;
        private readonly RaySourceConfig _config;
        /// <summary>
        /// Null until `EnsureRunning` starts a process, and null again after `CleanupProcess`;
        /// `IsRunning` and every method check it before use.
        /// </summary>
        private Process? _hostProcess;
        private bool _isDisposed;

        // Host 可执行文件名
        private const string HostExeName = "MELVANOR.Hardware.RaySource.Comet.Host.exe";

        // NamedPipe 名称常量（管道1：命令管道 Client 向 Host 发送命令）
        private const string CmdPipeName = "MELVANOR.Hardware.RaySource.Comet.Cmd";

        // NamedPipe 名称常量（管道2：响应管道 Host 向 Client 发送响应）
        private const string RspPipeName = "MELVANOR.Hardware.RaySource.Comet.Rsp";

        // 等待管道就绪超时时间（毫秒）
        private const int PipeReadyTimeoutMs = 10000;

        // 关闭等待超时时间（毫秒）
        private const int ShutdownTimeoutMs = 5000;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="loggerService">日志服务</param>
        /// <param name="config">射线源配置</param>
        public CometHostManager(ILoggerService loggerService, RaySourceConfig config)
        {
            // Throws ArgumentNullException when `loggerService` is null or when its `ForModule`
            // returns null, because both cases fall through to the `??`.
            _logger = loggerService?.ForModule<CometHostManager>() ?? throw new ArgumentNullException(nameof(loggerService));
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Host 进程是否正在运行
        /// </summary>
        /// <returns>Host 进程运行状态</returns>
        public bool IsRunning => _hostProcess != null && !_hostProcess.HasExited;

        /// <summary>
        /// 确保 Host 进程正在运行，如果未运行则启动
        /// </summary>
        public void EnsureRunning()
        {
            // This early return keeps a single tracked host, so a second call while the process is
            // alive does not start another one.
            if (IsRunning)
            {
                _logger.Debug("Host 进程已在运行，PID={Pid}", _hostProcess!.Id);
                return;
            }

            // The path is resolved before the leftover cleanup, but its existence is checked only
            // after it, so a missing executable still terminates leftover hosts before the
            // FileNotFoundException is thrown.
            var hostExePath = GetHostExePath();

            // 启动前先清理孤立的同名 Host 进程（上次崩溃可能残留）
            var processName = Path.GetFileNameWithoutExtension(HostExeName);
            // `GetProcessesByName` expects the name without ".exe", hence the stripped extension.
            // It matches every process with that name on the machine, including ones this manager
            // did not start.
            var existingProcesses = System.Diagnostics.Process.GetProcessesByName(processName);
            foreach (var existing in existingProcesses)
            {
                try
                {
                    _logger.Info("发现残留的 Host 进程，正在终止，PID={Pid}", existing.Id);
                    existing.Kill();
                    // Each leftover gets up to 1500 ms to exit. A failure to kill one process is
                    // logged, and the loop moves on to the next.
                    existing.WaitForExit(1500);
                }
                catch (Exception ex)
                {
                    _logger.Warn("终止残留 Host 进程失败，PID={Pid}，{Message}", existing.Id, ex.Message);
                }
            }

            _logger.Info("启动 Host 进程：{Path}", hostExePath);

            if (!File.Exists(hostExePath))
            {
                throw new FileNotFoundException($"Host 可执行文件未找到：{hostExePath}", hostExePath);
            }

            // `UseShellExecute` must be false for stderr redirection to be allowed, and
            // `CreateNoWindow` keeps the host's console hidden.
            var startInfo = new ProcessStartInfo
            {
                FileName = hostExePath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };

            // `EnableRaisingEvents` must be true, otherwise the `Exited` handler attached below is
            // never raised.
            _hostProcess = new Process
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };

            _hostProcess.Exited += OnHostProcessExited;
            _hostProcess.ErrorDataReceived += OnHostErrorDataReceived;

            // Asynchronous stderr reading can begin only after `Start`. The `ErrorDataReceived`
            // handler is attached beforehand so that no early line is missed.
            _hostProcess.Start();
            _hostProcess.BeginErrorReadLine();

            _logger.Info("Host 进程已启动，PID={Pid}", _hostProcess.Id);

            // 等待 Host 进程启动
            WaitForPipeReady();
        }

        /// <summary>
        /// 关闭 Host 进程
        /// </summary>
        public void Shutdown()
        {
            // Also returns when the process has already exited on its own; in that case the field
            // is left as it is and not cleaned up.
            if (!IsRunning)
            {
                _logger.Debug("Host 进程未运行，无需关闭");
                return;
            }

            _logger.Info("正在关闭 Host 进程，PID={Pid}", _hostProcess!.Id);

            // No message is sent to the host here. The code waits up to `ShutdownTimeoutMs` (5000
            // ms) for the host to exit by itself, then kills it and waits a further 1000 ms.
            try
            {
                // 直接等待进程退出（Host 收到管道断开/EOF 后应自动退出）
                if (!_hostProcess.WaitForExit(ShutdownTimeoutMs))
                {
                    _logger.Warn("Host 进程未在超时时间内退出，强制终止");
                    _hostProcess.Kill();
                    _hostProcess.WaitForExit(1000);
                }

                _logger.Info("Host 进程已关闭");
            }
            catch (Exception ex)
            {
                _logger.Warn("关闭 Host 进程时发生异常：{Message}", ex.Message);
            }
            finally
            {
                // Runs even if `Kill` throws, so the handlers are detached and the field is
                // cleared in every case.
                CleanupProcess();
            }
        }

        /// <summary>
        /// 获取 Host 可执行文件路径
        /// </summary>
        private string GetHostExePath()
        {
            // A blank or whitespace config value falls back to the default. For example, if the
            // base directory is "D:\App\", the path becomes "D:\App\Host\" followed by
            // `HostExeName`.
            if (!string.IsNullOrWhiteSpace(_config.HostExePath))
            {
                return _config.HostExePath;
            }

            // 默认路径：当前应用程序目录下的 Host 文件夹
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(baseDir, "Host", HostExeName);
        }

        /// <summary>
        /// 等待 Host 进程启动并简单短暂等待
        /// Client 端在管道 Connect 时会阻塞等待 Host 建立监听，
        /// 因此这里只需确认 Host 进程已启动即可跳过等待。
        /// </summary>
        private void WaitForPipeReady()
        {
            // Trace: the process is alive, the loop sleeps 200 ms, and if the process is still
            // alive it returns. If the process exits during that sleep, the next pass throws
            // InvalidOperationException with its exit code. Readiness is therefore judged by the
            // process surviving one 200 ms interval.
            const int checkIntervalMs = 200;

            var startTime = DateTime.UtcNow;
            while ((DateTime.UtcNow - startTime).TotalMilliseconds < PipeReadyTimeoutMs)
            {
                if (_hostProcess!.HasExited)
                {
                    throw new InvalidOperationException($"Host 进程启动后立即退出，退出码={_hostProcess.ExitCode}");
                }

                Thread.Sleep(checkIntervalMs);

                // 简单检查：如果进程存活且超过 200ms，认为管道已就绪
                // Client.Connect() 会自动等待管道可用
                if (!_hostProcess.HasExited)
                {
                    _logger.Info("Host 进程正在运行，管道应已就绪");
                    return;
                }
            }

            // 即使超时，进程可能仍在运行，继续执行
            if (!_hostProcess.HasExited)
            {
                _logger.Warn("等待管道就绪超时，但 Host 进程仍在运行，继续");
                return;
            }

            throw new TimeoutException($"等待 Host 进程 NamedPipe 就绪超时（{PipeReadyTimeoutMs}ms）");
        }

        /// <summary>
        /// Host 进程退出事件处理
        /// </summary>
        private void OnHostProcessExited(object? sender, EventArgs e)
        {
            // Raised on a background thread because `EnableRaisingEvents` is set. It logs every
            // exit, including a forced kill during `Shutdown` that happens before the handlers are
            // detached.
            if (_hostProcess != null)
            {
                _logger.Warn("Host 进程已退出，退出码={ExitCode}", _hostProcess.ExitCode);
            }
        }

        /// <summary>
        /// Host 进程标准错误输出事件处理
        /// </summary>
        private void OnHostErrorDataReceived(object? sender, DataReceivedEventArgs e)
        {
            // Null or empty stderr lines are skipped; a null `Data` marks the end of the stream.
            if (!string.IsNullOrEmpty(e.Data))
            {
                _logger.Debug("[Host stderr] {Message}", e.Data);
            }
        }

        /// <summary>
        /// 清理进程资源
        /// </summary>
        private void CleanupProcess()
        {
            // The handlers are removed before disposing, so the disposed Process no longer invokes
            // this manager's methods.
            if (_hostProcess != null)
            {
                _hostProcess.Exited -= OnHostProcessExited;
                _hostProcess.ErrorDataReceived -= OnHostErrorDataReceived;
                _hostProcess.Dispose();
                _hostProcess = null;
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // `_isDisposed` is set after `Shutdown` returns, so repeated `Dispose` calls do
            // nothing.
            if (!_isDisposed)
            {
                Shutdown();
                _isDisposed = true;
            }
        }
    }
}
