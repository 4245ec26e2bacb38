using System.Windows.Controls;

namespace MELVANOR.Hardware.Detector.Views
{
    /// <summary>
    /// 探测器配置视图 | Detector config view
    /// </summary>
    public partial class DetectorConfigView : UserControl
    {
        public DetectorConfigView()
        {
            // Loads the XAML-defined content, so it must run before any named element is used.
            InitializeComponent();
        }
    }
}
