/*
 * A Prism module that first registers the PLC types in RegisterTypes and then, in OnInitialized,
 * wires the shared PlcService singleton up. OnInitialized adds this assembly's resources to the
 * localization service, hands the write queue and the signal service's direct write channel to
 * PlcService, loads signal definitions from PlcAddrDfn.xml, and starts the connection with the
 * "Plc" config. The write components are bound before definitions load and the connection starts.
 * The file and connection steps each catch their own exceptions and only print them, so a failure
 * in one does not stop the other or the module's start-up.
 */
using Prism.Ioc;
using Prism.Modularity;
using MELVANOR.Common.Localization.Interfaces;
using MELVANOR.Hardware.Plc.Abstractions;
using MELVANOR.Hardware.Plc.Core;
using MELVANOR.Hardware.Plc.Services;
using MELVANOR.Hardware.PLC.Configs;
using MELVANOR.Hardware.PLC.Helpers;
using MELVANOR.Hardware.PLC.Services;
using MELVANOR.Hardware.PLC.Views;

namespace MELVANOR.Hardware.PLC
{
    /// <summary>
    /// PLC 硬件模块 — 负责 PLC 组件的初始化和注册。
    /// </summary>
    public class PLCModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
            // 注册 PLC 模块的资源到统一本地化服务
            var localizationService = containerProvider.Resolve<ILocalizationService>();
            // The base name must match the embedded resources path in this assembly, or lookups
            // under the "MELVANOR.Hardware.PLC" source find nothing.
            var resourceManager = new System.Resources.ResourceManager("MELVANOR.Hardware.PLC.Resources.Resources", typeof(PLCModule).Assembly);
            localizationService.RegisterResourceSource("MELVANOR.Hardware.PLC", resourceManager);
            MELVANOR.Common.Localization.LocalizationHelper.Initialize(localizationService);

            var plcService = containerProvider.Resolve<PlcService>();

            // 注册写入组件（队列化写入 + 直通写入通道）
            var writeQueue = containerProvider.Resolve<PlcWriteQueue>();
            // The cast yields null if ISignalDataService resolves to another implementation; then
            // null is passed as the direct write channel.
            var signalDataService = containerProvider.Resolve<MELVANOR.Hardware.Plc.Abstractions.ISignalDataService>() as SignalDataService;
            plcService.RegisterWriteComponents(writeQueue, signalDataService?.DirectWriteChannel);

            // 1. 加载信号定义 (PlcAddrDfn.xml)
            //    从 AppDomain.CurrentDomain.BaseDirectory/PlcAddrDfn.xml 加载外部配置
            try
            {
                // The file is looked up beside the running executable, not in the current working
                // directory.
                var addrDfnPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "PlcAddrDfn.xml");
                if (System.IO.File.Exists(addrDfnPath))
                {
                    plcService.LoadSignalDefinitions(addrDfnPath);
                    System.Console.WriteLine($"[PLCModule] 信号定义已加载: {addrDfnPath}");
                }
                else
                {
                    // A missing file only logs a warning; the connection step below still runs
                    // without signal definitions.
                    System.Console.WriteLine($"[PLCModule] 警告: PlcAddrDfn.xml 未找到: {addrDfnPath}");
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine($"[PLCModule] 加载信号定义异常: {ex.Message}");
            }

            // 2. 加载 PLC 配置并启动连接
            try
            {
                var configLoader = containerProvider.Resolve<ConfigLoader>();
                var plcConfig = configLoader.LoadPlcConfig("Plc");
                plcService.InitializeAsync(plcConfig);
                System.Console.WriteLine("[PLCModule] PLC 自动连接已启动");
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine($"[PLCModule] PLC 自动连接异常: {ex.Message}");
            }
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // 注册 PLC 核心服务
            containerRegistry.Register<IPlcClient, S7PlcClient>();
            containerRegistry.RegisterSingleton<PlcService>();
            // Resolving IPlcService returns the same singleton PlcService that OnInitialized
            // configures, not a second instance.
            containerRegistry.Register<IPlcService>(c => c.Resolve<PlcService>());
            containerRegistry.Register<ConfigLoader>();

            // 注册 PLC 测试台窗口
            containerRegistry.Register<PlcTestBenchWindow>();

            // 注册 XML 信号解析器
            containerRegistry.Register<XmlSignalParser>();

            // 注册 PLC 模块配置编辑窗口
            containerRegistry.Register<PlcAddrConfigEditorWindow>();

            // 队列化写入器（由 PlcService.RegisterWriteComponents 完成绑定）
            containerRegistry.RegisterSingleton<PlcWriteQueue>();

            // 信号数据中心
            containerRegistry.RegisterSingleton<MELVANOR.Hardware.Plc.Abstractions.ISignalDataService, SignalDataService>();
        }
    }
}
