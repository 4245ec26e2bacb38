/*
 * Code-behind for a window that loads its XAML content and, when the application already has a
 * main window, reuses that window's icon so both windows show the same one.
 */
using System.Windows;
using Prism.Ioc;

namespace MELVANOR.Hardware.RaySource.Views
{
    public partial class RaySourceConfigWindow : Window, System.Windows.Markup.IComponentConnector
    {
        public RaySourceConfigWindow()
        {
            InitializeComponent();

            if (Application.Current?.MainWindow != null)
            {
                Icon = Application.Current.MainWindow.Icon;
            }
        }
    }
}
