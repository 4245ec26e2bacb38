using System;
using System.Windows;
using MELVANOR.Hardware.RaySourceTest.ViewModels;

namespace MELVANOR.Hardware.RaySourceTest.Views
{
    /// <summary>
    /// 射线源测试工具主窗口；关闭时释放全部 PVI 资源 | main window; releases all PVI resources when closed
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Closed += OnClosed;
        }

        /// <summary>
        /// Nothing is released unless DataContext is this view model. Because the handles are
        /// static, this closes the shared PLC connection.
        /// </summary>
        private void OnClosed(object? sender, EventArgs e)
        {
            (DataContext as MainWindowViewModel)?.DisposeAllResources();
        }
    }
}
