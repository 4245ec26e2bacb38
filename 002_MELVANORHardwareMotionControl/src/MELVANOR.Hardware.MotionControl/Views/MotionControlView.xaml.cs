using System.Windows.Controls;

namespace MELVANOR.Hardware.MotionControl.Views
{
    /// <summary>
    /// 轴控制视图 - 提供 MotionControl 轴卡的可视化配置和监控界面
    /// Axis Control View - Provides visual configuration and monitoring interface for MotionControl axis cards
    /// </summary>
    public partial class MotionControlView : UserControl
    {
        public MotionControlView()
        {
            InitializeComponent();
        }
    }
}
