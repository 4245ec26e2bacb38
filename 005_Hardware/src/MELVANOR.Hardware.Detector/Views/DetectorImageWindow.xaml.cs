/*
 * Window shell that runs its generated component setup and, when the application has a main
 * window, reuses that window's icon.
 */
namespace MELVANOR.Hardware.Detector.Views
{
    /// <summary>
    /// 探测器图像窗口 | Detector image window
    /// </summary>
    public partial class DetectorImageWindow : System.Windows.Window
    {
        public DetectorImageWindow()
        {
            InitializeComponent();

            if (System.Windows.Application.Current?.MainWindow != null)
            {
                Icon = System.Windows.Application.Current.MainWindow.Icon;
            }
        }
    }
}
