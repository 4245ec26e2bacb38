/*
 * Builds a Unity container and publishes it through ContainerLocator. It registers shared
 * singletons for logging, localization, SQLite access and events, then runs a fixed list of
 * hardware modules before showing the main window. The modules are created directly in code, not
 * discovered.
 */
using System.Windows;
using MELVANOR.Common.Database.Implementations;
using MELVANOR.Common.Database.Interfaces;
using MELVANOR.Common.Helpers;
using MELVANOR.Common.Localization.Implementations;
using MELVANOR.Common.Localization.Interfaces;
using MELVANOR.Common.Logging.Implementations;
using MELVANOR.Common.Logging.Interfaces;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;

namespace XplorePlane
{
    /// <summary>
    /// 程序入口：建立容器，注册公共服务，加载各硬件模块，显示主窗口
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var container = new UnityContainerExtension();
            // Set before any registration, so code that resolves through ContainerLocator, such as
            // the main window's buttons, sees this container.
            ContainerLocator.Container = container;

            var logger = new SerilogLoggerService(ConfigLoader.LoadSerilogConfig());
            container.RegisterInstance<ILoggerService>(logger);
            container.RegisterInstance<ILocalizationService>(new LocalizationService());
            // The database context shares the root logger.
            container.RegisterInstance<IDbContext>(new SqliteContext(ConfigLoader.LoadSqliteConfig(), logger));
            container.RegisterInstance<IEventAggregator>(new EventAggregator());

            IModule[] modules =
            {
                /* modules: */
                new MELVANOR.Hardware.PLC.PLCModule(),
                new MELVANOR.Hardware.MotionControl.Module.MotionControlModule(),
                new MELVANOR.Hardware.RaySource.Module.RaySourceModule(),
                new MELVANOR.Hardware.Detector.Module.DetectorModule(),
            };
            // Every module registers its types before any module is initialized, so initialization
            // in one module can resolve types that another module registered.
            foreach (var module in modules)
                module.RegisterTypes(container);
            foreach (var module in modules)
                module.OnInitialized(container);

            MainWindow = new MainWindow();
            MainWindow.Show();
        }
    }
}
