using Prism.Mvvm;

namespace MELVANOR.Hardware.PLC.ViewModels
{
    /// <summary>
    /// ViewAViewModel。
    /// </summary>
    public class ViewAViewModel : BindableBase
    {
        private string _message;
        /// <summary>
        /// 获取或设置Message。
        /// </summary>
        public string Message
        {
            get { return _message; }
            // SetProperty raises PropertyChanged only when the value actually changes, so bindings
            // refresh only then.
            set { SetProperty(ref _message, value); }
        }


        /// <summary>
        /// 初始化 <see cref="ViewAViewModel"/> 类的新实例。
        /// </summary>
        public ViewAViewModel()
        {
            Message = "View A from your Prism Module";
        }
    }
}
