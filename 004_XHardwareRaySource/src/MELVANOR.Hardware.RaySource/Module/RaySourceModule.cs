/*
 * Prism module that wires the X-ray source services into the container and starts them once the
 * application is up. Prism calls RegisterTypes first, which loads the configuration once and
 * registers it along with the factory, filament lifetime and ray source services. OnInitialized
 * then runs against the built container: it hooks this assembly's resource strings into
 * localization and starts the filament lifetime service.
 */
using System;
using Prism.Ioc;
using Prism.Modularity;
using MELVANOR.Common.Localization;
using MELVANOR.Common.Localization.Interfaces;
using MELVANOR.Hardware.RaySource.Abstractions;
using MELVANOR.Hardware.RaySource.Config;
using MELVANOR.Hardware.RaySource.Factories;
using MELVANOR.Hardware.RaySource.Services;

namespace MELVANOR.Hardware.RaySource.Module
{
    /// <summary>
    /// 射线源模块 — 遵循 PLC / 运动控制模块相同的加载模式
    /// X-ray source module — follows the same pattern as the PLC and motion control modules
    /// </summary>
    [Prism.Modularity.Module(ModuleName = "RaySourceModule")]
    public class RaySourceModule : IModule
    {
        /// <summary>
        /// 注册依赖注入类型 | Register dependency injection types
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // The configuration is loaded once at registration, and every consumer resolving
            // RaySourceConfig receives this same object.
            var config = ConfigLoader.LoadConfig();
            containerRegistry.RegisterInstance<RaySourceConfig>(config);

            // Registered as singletons, so each interface resolves to one shared instance for the
            // container's lifetime.
            containerRegistry.RegisterSingleton<IRaySourceFactory, RaySourceFactory>();
            containerRegistry.RegisterSingleton<IFilamentLifetimeService, FilamentLifetimeService>();
            containerRegistry.RegisterSingleton<IRaySourceService, RaySourceService>();

            Console.WriteLine("[RaySourceModule] 类型注册完成 | Type registration completed");
        }

        /// <summary>
        /// 模块初始化完成：注册资源，启动灯丝寿命服务 | Module initialized: register resources, start the filament lifetime service
        /// </summary>
        public void OnInitialized(IContainerProvider containerProvider)
        {
            var localizationService = containerProvider.Resolve<ILocalizationService>();
            var resources = new System.Resources.ResourceManager(
                "MELVANOR.Hardware.RaySource.Resources.Resources",
                typeof(RaySourceModule).Assembly);
            localizationService.RegisterResourceSource("MELVANOR.Hardware.RaySource", resources);
            // The static helper is initialized only after the resource source is registered, so
            // lookups through it can reach this module's strings.
            LocalizationHelper.Initialize(localizationService);

            // Resolving here creates the singleton and its dependencies, and Initialize runs only
            // after localization is set up.
            containerProvider.Resolve<IFilamentLifetimeService>().Initialize();

            Console.WriteLine("[RaySourceModule] 模块已初始化 | Module initialized");
        }
    }
}
