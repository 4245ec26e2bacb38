using System.Windows;

namespace MELVANOR.Hardware.RaySourceTest
{
    /// <summary>
    /// 射线源测试工具入口 | X-ray source test tool entry
    /// </summary>
    public partial class App : Application
    {
    }
}
