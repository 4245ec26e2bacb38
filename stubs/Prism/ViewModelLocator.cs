// Plain stand-in of Prism's ViewModelLocator (Prism is not served): AutoWireViewModel sets a view's DataContext
// to ...ViewModels.<Name>ViewModel (or <Name without "View">ViewModel) resolved from the container.
using System.Windows;
using Prism.Ioc;

[assembly: System.Windows.Markup.XmlnsDefinition("http://prismlibrary.com/", "Prism.Mvvm")]

namespace Prism.Mvvm
{
    public static class ViewModelLocator
    {
        public static readonly DependencyProperty AutoWireViewModelProperty = DependencyProperty.RegisterAttached(
            "AutoWireViewModel", typeof(bool), typeof(ViewModelLocator), new PropertyMetadata(false, OnAutoWireChanged));

        public static bool GetAutoWireViewModel(DependencyObject obj) => (bool)obj.GetValue(AutoWireViewModelProperty);
        public static void SetAutoWireViewModel(DependencyObject obj, bool value) => obj.SetValue(AutoWireViewModelProperty, value);

        private static void OnAutoWireChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is not true || d is not FrameworkElement view || ContainerLocator.Container == null) return;
            var viewType = view.GetType();
            var name = viewType.FullName!.Replace(".Views.", ".ViewModels.");
            // Besides Prism's rule of adding ViewModel, a trailing "Window" is also stripped here,
            // so MainWindow can wire to MainViewModel.
            var vmType = viewType.Assembly.GetType(name + "ViewModel")
                         ?? (name.EndsWith("View") ? viewType.Assembly.GetType(name[..^4] + "ViewModel") : null)
                         ?? (name.EndsWith("Window") ? viewType.Assembly.GetType(name[..^6] + "ViewModel") : null);
            if (vmType != null)
                view.DataContext = ContainerLocator.Container.Resolve(vmType);
        }
    }
}
