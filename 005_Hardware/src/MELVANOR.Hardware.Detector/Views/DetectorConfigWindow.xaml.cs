namespace MELVANOR.Hardware.Detector.Views
{
    /// <summary>
    /// 探测器配置窗口 | Detector config window
    /// </summary>
    public partial class DetectorConfigWindow : System.Windows.Window
    {
        public DetectorConfigWindow()
        {
            InitializeComponent();

            // 从当前主窗口获取应用程序图标 | Get app icon from current main window
            if (System.Windows.Application.Current?.MainWindow != null)
            {
                Icon = System.Windows.Application.Current.MainWindow.Icon;
            }
        }
    }
}
