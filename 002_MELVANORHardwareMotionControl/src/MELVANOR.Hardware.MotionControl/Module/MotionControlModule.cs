/*
 * Registers the motion control types with the Prism container. Once the module is initialized, it
 * hooks up its localized resources and starts status polling. The config is loaded once at
 * registration and shared as an instance, and the motion system and service are singletons, so
 * every consumer sees the same axes.
 */
using System;
using Prism.Ioc;
using Prism.Modularity;
using MELVANOR.Common.Localization;
using MELVANOR.Common.Localization.Interfaces;
using MELVANOR.Hardware.MotionControl.Config;
using MELVANOR.Hardware.MotionControl.Services;

namespace MELVANOR.Hardware.MotionControl.Module
{
    /// <summary>
    /// 运动控制模块 — 遵循 PLC 模块相同的加载模式
    /// Motion control module — follows the same pattern as PLC module
    /// </summary>
    [Prism.Modularity.Module(ModuleName = "MotionControlModule")]
    public class MotionControlModule : IModule
    {
        /// <summary>
        /// 注册依赖注入类型 | Register dependency injection types
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // The config is loaded eagerly during registration rather than when first resolved.
            var config = ConfigLoader.LoadConfig();
            containerRegistry.RegisterInstance<MotionControlConfig>(config);

            containerRegistry.RegisterSingleton<GeometryCalculator>();

            containerRegistry.RegisterSingleton<Abstractions.IMotionSystem, Implementations.PlcMotionSystem>();
            containerRegistry.RegisterSingleton<IMotionControlService, MotionControlService>();

            System.Console.WriteLine("[MotionControlModule] 类型注册完成 | Type registration completed");
        }

        /// <summary>
        /// 模块初始化完成 | Module initialization complete
        /// </summary>
        public void OnInitialized(IContainerProvider containerProvider)
        {
            var localizationService = containerProvider.Resolve<ILocalizationService>();
            // The base name must match the embedded resource's full name, or lookups fail with a
            // MissingManifestResourceException.
            var resources = new System.Resources.ResourceManager(
                "MELVANOR.Hardware.MotionControl.Resources.Resources",
                typeof(MotionControlModule).Assembly);
            localizationService.RegisterResourceSource("MELVANOR.Hardware.MotionControl", resources);
            LocalizationHelper.Initialize(localizationService);

            var service = containerProvider.Resolve<IMotionControlService>();
            // Polling starts only after the resource source and LocalizationHelper have been set
            // up.
            service.StartPolling();

            System.Console.WriteLine("[MotionControlModule] 模块已初始化 | Module initialized");
        }
    }
}
