using Prism.Ioc;
using System;
using System.Threading.Tasks;
using MELVANOR.Hardware.Plc.Abstractions;
using MELVANOR.Hardware.Plc.Core;
using MELVANOR.Hardware.Plc.Services;
using MELVANOR.Hardware.PLC.Configs;

namespace MELVANOR.Hardware.PLC.Extensions
{
    /// <summary>
    /// PLC 服务扩展方法，用于 Prism 容器注册
    /// PLC service extension methods for Prism container registration
    /// </summary>
    public static class PlcServiceExtensions
    {
        /// <summary>
        /// 注册 PLC 相关服务到容器
        /// Register PLC related services to the container
        /// </summary>
        /// <param name="containerRegistry">容器注册器 | Container registry</param>
        /// <returns>容器注册器，支持链式调用 | Container registry, supports chaining</returns>
        public static IContainerRegistry RegisterPlcServices(this IContainerRegistry containerRegistry)
        {
            if (containerRegistry == null)
            {
                throw new ArgumentNullException(nameof(containerRegistry), "容器注册器不能为空 | Container registry cannot be null");
            }

            // 注册 PLC 核心服务（S7PlcClient 为瞬态，每次解析创建新实例）
            containerRegistry.Register<IPlcClient, S7PlcClient>();

            // 注册 PLC 服务（单例）
            containerRegistry.RegisterSingleton<PlcService>();

            // 注册 ConfigLoader（瞬态）
            containerRegistry.Register<ConfigLoader>();

            return containerRegistry;
        }

        /// <summary>
        /// 异步初始化 PLC 服务
        /// Asynchronously initialize PLC service
        /// </summary>
        /// <param name="containerProvider">容器提供者 | Container provider</param>
        /// <param name="config">PLC 配置 | PLC configuration</param>
        /// <returns>初始化结果 | Initialization result</returns>
        public static async Task<bool> InitializePlcServiceAsync(this IContainerProvider containerProvider, PlcConfig config)
        {
            if (containerProvider == null)
            {
                throw new ArgumentNullException(nameof(containerProvider), "容器提供者不能为空 | Container provider cannot be null");
            }

            if (config == null)
            {
                throw new ArgumentNullException(nameof(config), "PLC 配置不能为空 | PLC configuration cannot be null");
            }

            var plcService = containerProvider.Resolve<PlcService>();
            return await plcService.InitializeAsync(config);
        }

        /// <summary>
        /// 获取 PLC 服务实例
        /// Get PLC service instance
        /// </summary>
        /// <param name="containerProvider">容器提供者 | Container provider</param>
        /// <returns>PLC 服务 | PLC service</returns>
        public static PlcService GetPlcService(this IContainerProvider containerProvider)
        {
            if (containerProvider == null)
            {
                throw new ArgumentNullException(nameof(containerProvider), "容器提供者不能为空 | Container provider cannot be null");
            }

            return containerProvider.Resolve<PlcService>();
        }
    }
}
