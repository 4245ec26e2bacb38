/*
 * Debug window that takes the application main window's icon when one exists, and otherwise keeps
 * its own default icon.
 */
using System.Windows;

namespace MELVANOR.Hardware.MotionControl.Views
{
    public partial class MotionDebugWindow : Window
    {
        public MotionDebugWindow()
        {
            InitializeComponent();
            
            // 动态绑定主窗体的图标 | Dynamically bind the main window's icon
            if (Application.Current?.MainWindow != null)
            {
                this.Icon = Application.Current.MainWindow.Icon;
            }
        }
    }
}
