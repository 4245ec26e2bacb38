/*
 * Starts an external executable. When a process with the same file name is already running, it can
 * instead bring that process's main window to the front. Failures, including a blank path or a
 * missing file, come back as a result with an error message instead of as exceptions.
 */
using System.Diagnostics;
using System.IO;

namespace MELVANOR.Common.Helpers
{
    /// <summary>
    /// 进程启动结果
    /// </summary>
    public class ProcessStartResult
    {
        public bool Success { get; set; }
        public bool IsNewlyStarted { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
    }

    /// <summary>
    /// 外部程序帮助类：已运行则激活，未运行则启动
    /// </summary>
    public static class ProcessHelper
    {
        public static ProcessStartResult StartOrActivate(string exePath, bool activateIfRunning)
        {
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                return new ProcessStartResult { ErrorMessage = $"程序不存在: {exePath}" };
            try
            {
                // Matching uses only the file name without its extension, so any running process
                // with that name counts, whatever its path.
                var running = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath)).FirstOrDefault();
                if (running != null)
                {
                    // Activation is skipped when the process has no main window handle, but the
                    // result still reports success and no new start.
                    if (activateIfRunning && OperatingSystem.IsWindows() && running.MainWindowHandle != IntPtr.Zero)
                    {
                        ShowWindow(running.MainWindowHandle, 9 /* SW_RESTORE */);
                        SetForegroundWindow(running.MainWindowHandle);
                    }
                    return new ProcessStartResult { Success = true };
                }
                // The executable's own folder is used as the working directory.
                Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exePath) });
                return new ProcessStartResult { Success = true, IsNewlyStarted = true };
            }
            catch (Exception ex)
            {
                return new ProcessStartResult { ErrorMessage = ex.Message };
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
