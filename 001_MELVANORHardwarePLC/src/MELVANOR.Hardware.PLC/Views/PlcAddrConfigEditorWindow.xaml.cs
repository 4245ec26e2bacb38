/*
 * A configuration editor window that takes its view model from the container, binds it, and lets
 * the view model close the window through CloseAction.
 */
using System.Windows;
using MELVANOR.Hardware.PLC.ViewModels;

namespace MELVANOR.Hardware.PLC.Views
{
    /// <summary>
    /// PLC 模块配置编辑窗口。
    /// </summary>
    public partial class PlcAddrConfigEditorWindow : Window
    {
        private readonly PlcAddrConfigEditorViewModel _viewModel;

        public PlcAddrConfigEditorWindow(PlcAddrConfigEditorViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;

            // The view model closes the window through this delegate without holding a window
            // reference.
            _viewModel.CloseAction = () => Close();

            // The icon is copied only when a main window exists.
            if (Application.Current?.MainWindow != null)
            {
                Icon = Application.Current.MainWindow.Icon;
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
        }
    }
}
