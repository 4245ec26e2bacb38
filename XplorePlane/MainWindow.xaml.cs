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

        private static void ShowWindow<T>() where T : Window => ContainerLocator.Container.Resolve<T>().Show();
    }
}
