/*
 * Code-behind for a user control that only loads its XAML-defined content and adds no logic or
 * event handling of its own.
 */
using System.Windows.Controls;
using MELVANOR.Hardware.RaySource.ViewModels;

namespace MELVANOR.Hardware.RaySource.Views
{
    public partial class RaySourceConfigView : UserControl, System.Windows.Markup.IComponentConnector
    {
        public RaySourceConfigView()
        {
            InitializeComponent();
        }
    }
}
