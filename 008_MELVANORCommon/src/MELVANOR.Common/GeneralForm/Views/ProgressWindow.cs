/*
 * Builds a fixed-width, non-resizable window in code that shows a wrapping message above a 0–100
 * progress bar, centred on the application's main window. UpdateProgress may be called from any
 * thread and re-posts itself to the window's dispatcher. The hiding Close marks the close as
 * coming from code, which OnClosing needs before it lets a non-cancelable window shut.
 */
using System.Windows;
using System.Windows.Controls;
using MELVANOR.Common.Logging.Interfaces;

namespace MELVANOR.Common.GeneralForm.Views
{
    /// <summary>
    /// 通用进度窗口：显示消息和 0~100 的进度；isCancelable 为 false 时用户不能关闭
    /// </summary>
    public class ProgressWindow : Window
    {
        private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap };
        private readonly ProgressBar _progress = new() { Height = 18, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 8, 0, 0) };
        private readonly ILoggerService _logger;
        private readonly bool _isCancelable;
        /// <summary>
        /// Set by Close so that OnClosing can allow a close that comes from code.
        /// </summary>
        private bool _closingByCode;

        public ProgressWindow(string title, string message, bool isCancelable, ILoggerService logger)
        {
            Title = title;
            _isCancelable = isCancelable;
            _logger = logger.ForModule<ProgressWindow>();
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current?.MainWindow;
            _message.Text = message;
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(_message);
            panel.Children.Add(_progress);
            Content = panel;
        }

        /// <summary>
        /// 更新消息和进度（可从任意线程调用）
        /// </summary>
        public void UpdateProgress(string message, double progress)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => UpdateProgress(message, progress));
                return;
            }
            _message.Text = message;
            // Out-of-range input is clamped, so 130 shows as 100 and -5 shows as 0, while the log
            // line records the raw value.
            _progress.Value = Math.Clamp(progress, 0, 100);
            _logger.Debug("{Title}: {Message} {Progress}%", Title, message, progress);
        }

        /// <summary>
        /// Declared with new, so it runs only through a ProgressWindow reference. A call through a
        /// Window reference skips the flag, and a non-cancelable window then stays open.
        /// </summary>
        public new void Close()
        {
            _closingByCode = true;
            if (Dispatcher.CheckAccess()) base.Close();
            else Dispatcher.BeginInvoke(base.Close);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!_isCancelable && !_closingByCode) e.Cancel = true;
            base.OnClosing(e);
        }
    }
}
