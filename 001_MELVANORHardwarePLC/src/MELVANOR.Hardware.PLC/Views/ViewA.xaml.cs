using System.Windows.Controls;

namespace MELVANOR.Hardware.PLC.Views
{
    /// <summary>
    /// ViewA.xaml 的交互逻辑。
    /// </summary>
    public partial class ViewA : UserControl
    {
        /// <summary>
        /// 初始化 <see cref="ViewA"/> 类的新实例。
        /// </summary>
        public ViewA()
        {
            // Loads the XAML-defined content; named controls are null before this call.
            InitializeComponent();
        }
    }
}
