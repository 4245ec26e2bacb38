/*
 * Hosts module views. Each button handler resolves a module-supplied window type from the
 * container set at startup and shows it without blocking.
 */
using System.Windows;
using Prism.Ioc;

namespace XplorePlane
{
    /// <summary>
    /// 主窗口：承载各模块的视图；模块提供的窗口由按钮从容器取出并显示
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Needs ContainerLocator.Container to be set already. Whether a click reuses an open
        /// window or creates a new one depends on how the module registered the type.
        /// </summary>
        private static void ShowWindow<T>() where T : Window => ContainerLocator.Container.Resolve<T>().Show();

        private void OpenPlcTestBench_Click(object sender, RoutedEventArgs e) => ShowWindow<MELVANOR.Hardware.PLC.Views.PlcTestBenchWindow>();

        private void OpenPlcAddrConfigEditor_Click(object sender, RoutedEventArgs e) => ShowWindow<MELVANOR.Hardware.PLC.Views.PlcAddrConfigEditorWindow>();

        private void OpenDetectorImageWindow_Click(object sender, RoutedEventArgs e) => ShowWindow<MELVANOR.Hardware.Detector.Views.DetectorImageWindow>();

        private void OpenDetectorConfigWindow_Click(object sender, RoutedEventArgs e) => ShowWindow<MELVANOR.Hardware.Detector.Views.DetectorConfigWindow>();
    }
}
