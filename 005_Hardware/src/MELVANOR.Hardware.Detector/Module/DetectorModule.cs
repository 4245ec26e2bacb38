/*
 * Registers a detector factory and shared detector and image services with the Prism container,
 * then wires localization once the module is initialized. In OnInitialized, it resolves the
 * localization service, attaches this assembly's embedded resource set to it, and passes the
 * service to LocalizationHelper. Prism runs RegisterTypes before OnInitialized.
 */
using Prism.Ioc;
using Prism.Modularity;
using MELVANOR.Common.Localization;
using MELVANOR.Common.Localization.Interfaces;
using MELVANOR.Hardware.Detector.Factories;
using MELVANOR.Hardware.Detector.Services;

namespace MELVANOR.Hardware.Detector.Module
{
    /// <summary>
    /// 探测器模块 | Detector Module
    /// </summary>
    [Prism.Modularity.Module(ModuleName = "DetectorModule")]
    public class DetectorModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
            // 初始化本地化服务 | Initialize localization service
            var localizationService = containerProvider.Resolve<ILocalizationService>();

            // 注册资源源 | Register resource source
            var resourceManager = new System.Resources.ResourceManager("MELVANOR.Hardware.Detector.Resources.Resources", typeof(DetectorModule).Assembly);
            // Strings in the embedded Resources set become reachable through the localization
            // service under the key MELVANOR.Hardware.Detector.
            localizationService.RegisterResourceSource("MELVANOR.Hardware.Detector", resourceManager);

            // 初始化 LocalizationHelper | Initialize LocalizationHelper
            Common.Localization.LocalizationHelper.Initialize(localizationService);

            Console.WriteLine("[DetectorModule] 模块已初始化 | Module initialized");
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Plain Register yields a new factory on each resolve, whereas the two services below
            // are single shared instances for the container's lifetime.
            containerRegistry.Register<IDetectorFactory, DetectorFactory>();
            containerRegistry.RegisterSingleton<IDetectorService, DetectorService>();
            containerRegistry.RegisterSingleton<IImageService, ImageService>();
            Console.WriteLine("[DetectorModule] 类型注册完成 | Type registration completed");
        }
    }
}
