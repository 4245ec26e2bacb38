/*
 * Creates IXRaySource instances by type name and passes its configuration, event aggregator and
 * logger to the objects it builds. CreateRaySource checks the name, matches it case-insensitively
 * against the supported types and hands off to a builder for that type. Each failure is logged and
 * then rethrown unchanged, so callers see the original exception. GetSupportedSourceTypes lists
 * the names the switch accepts.
 */
using System;
using System.Collections.Generic;
using MELVANOR.Hardware.RaySource.Abstractions;
using MELVANOR.Hardware.RaySource.Config;
using MELVANOR.Hardware.RaySource.Implementations;
using Prism.Events;
using MELVANOR.Common.Logging.Interfaces;

namespace MELVANOR.Hardware.RaySource.Factories
{
    /// <summary>
    /// X射线源工厂实现
    /// X-ray source factory implementation
    /// </summary>
    public class RaySourceFactory : IRaySourceFactory
    {
        private readonly RaySourceConfig _config;
        private readonly IEventAggregator _eventAggregator;
        private readonly ILoggerService _logger;

        /// <summary>
        /// 初始化射线源工厂
        /// Initialize X-ray source factory
        /// </summary>
        public RaySourceFactory(RaySourceConfig config, IEventAggregator eventAggregator, ILoggerService logger)
        {
            // All three dependencies are required: a null argument throws at construction rather
            // than on the first CreateRaySource call. The stored logger is the module-scoped one
            // returned by ForModule.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForModule("RaySource.Factory");
            _logger.Info("射线源工厂已创建 | X-ray source factory created");
        }

        /// <summary>
        /// 创建射线源实例
        /// Create X-ray source instance
        /// </summary>
        public IXRaySource CreateRaySource(string sourceType)
        {
            // Null, empty and whitespace-only names are logged and rejected with
            // ArgumentException. This happens outside the try, so none of the catch clauses below
            // logs it again.
            if (string.IsNullOrWhiteSpace(sourceType))
            {
                _logger.Error(null, "射线源类型不能为空 | X-ray source type cannot be empty");
                throw new ArgumentException("射线源类型不能为空", nameof(sourceType));
            }

            _logger.Info($"创建射线源实例，类型: {sourceType} | Creating X-ray source instance, type: {sourceType}");

            try
            {
                // ToUpperInvariant makes the match case-insensitive and culture-independent, so
                // "comet225" and "Comet225" both select the Comet225 builder. Any other name
                // throws NotSupportedException inside the try.
                IXRaySource source = sourceType.ToUpperInvariant() switch
                {
                    "COMET225" => CreateComet225RaySource(),
                    _ => throw new NotSupportedException($"不支持的射线源类型: {sourceType}")
                };

                _logger.Info($"射线源实例创建成功: {sourceType} | X-ray source instance created successfully: {sourceType}");
                return source;
            }
            catch (NotSupportedException ex)
            {
                _logger.Error(ex, $"不支持的射线源类型: {sourceType} | Unsupported X-ray source type: {sourceType}");
                // throw; rethrows the same exception object with its stack trace intact.
                throw;
            }
            catch (System.TypeLoadException ex)
            {
                // 跨框架类型加载问题
                // 检查 BR.AN.PviServices.dll 是否正确部署到输出目录
                _logger.Error(ex, "跨框架类型加载失败，请检查 BR.AN.PviServices.dll 是否正确部署：{Message}", ex.Message);
                throw;
            }
            catch (System.IO.FileNotFoundException ex)
            {
                // SDK 程序集缺失
                _logger.Error(ex, "跨框架程序集未找到，请检查 MELVANOR.Hardware.RaySource.Comet.dll 和 BR.AN.PviServices.dll 是否存在：{Message}", ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                // The catch clauses are checked from most to least specific, so each exception is
                // logged once here with the message for its type before being rethrown.
                _logger.Error(ex, $"创建射线源实例失败: {sourceType} | Failed to create X-ray source instance: {sourceType}");
                throw;
            }
        }

        /// <summary>
        /// 获取支持的射线源类型
        /// Get supported X-ray source types
        /// </summary>
        public IEnumerable<string> GetSupportedSourceTypes()
        {
            // A new list is built on each call, and its entries must match the switch cases above
            // after upper-casing.
            return new List<string>
            {
                "Comet225"
            };
        }

        /// <summary>
        /// 创建Comet225射线源实例
        /// Create Comet225 X-ray source instance
        /// </summary>
        private IXRaySource CreateComet225RaySource()
        {
            // Both collaborators receive the factory's shared config and logger, and the IPC
            // client also gets the event aggregator. The factory keeps no reference to either
            // after passing them to Comet225RaySource.
            try
            {
                // 创建 Host 进程管理器
                var hostManager = new CometHostManager(_logger, _config);

                // 创建 Comet IPC 客户端
                var client = new CometIpcClient(_config, _eventAggregator, _logger);

                return new Comet225RaySource(hostManager, client, _logger);
            }
            catch (Exception ex)
            {
                // A failure here is logged in this method and then, after the rethrow, again by
                // the general catch in CreateRaySource.
                _logger.Error(ex, "创建 Comet225 射线源实例失败：{Message}", ex.Message);
                throw;
            }
        }
    }
}
