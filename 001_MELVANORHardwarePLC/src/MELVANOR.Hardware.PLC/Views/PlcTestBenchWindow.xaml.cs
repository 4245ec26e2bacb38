/*
 * A PLC test bench window that builds its own view model from the injected client and logger. It
 * keeps the log list scrolled to the newest entry and has the view model clean up when the window
 * closes.
 */
using System.Windows;
using MELVANOR.Common.Logging.Interfaces;
using MELVANOR.Hardware.Plc.Abstractions;
using MELVANOR.Hardware.PLC.ViewModels;

namespace MELVANOR.Hardware.PLC.Views
{
    /// <summary>
    /// PLC 测试台窗口。
    /// </summary>
    public partial class PlcTestBenchWindow : Window
    {
        private readonly PlcTestBenchViewModel _viewModel;

        public PlcTestBenchWindow(IPlcClient plcClient, ILoggerService logger)
        {
            InitializeComponent();
            _viewModel = new PlcTestBenchViewModel(plcClient, logger);
            DataContext = _viewModel;

            if (Application.Current?.MainWindow != null)
            {
                Icon = Application.Current.MainWindow.Icon;
            }

            _viewModel.LogEntries.CollectionChanged += LogEntries_CollectionChanged;
        }

        private void LogEntries_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only added items trigger a scroll; removals or resets are ignored, and the count
            // check keeps the last-index lookup valid.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add && _viewModel.LogEntries.Count > 0)
            {
                // Background priority runs the scroll after the list has rendered the new item.
                // InvokeAsync also runs it on the UI thread if the collection changed on another
                // thread.
                Dispatcher.InvokeAsync(() =>
                {
                    LogListBox.ScrollIntoView(_viewModel.LogEntries[_viewModel.LogEntries.Count - 1]);
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cleanup runs before the base closing logic, whether or not closing is later
            // cancelled.
            _viewModel?.Cleanup();
            base.OnClosing(e);
        }
    }
}
