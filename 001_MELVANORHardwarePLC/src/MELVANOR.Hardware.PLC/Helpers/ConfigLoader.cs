/*
 * Builds a PlcConfig from appSettings keys named "{prefix}:Name", overriding only those properties
 * whose setting is present and parses, so a missing or malformed value keeps whatever the new
 * PlcConfig starts with. After all keys are read, ValidateConfig rejects bad connection values
 * with PlcException and patches read/write layout values to fallbacks, logging a warning for each.
 * Any other exception during loading is logged and wrapped in a PlcException, while PlcExceptions
 * raised by validation pass through unchanged.
 */
using System;
using MELVANOR.Common.Logging.Interfaces;
using MELVANOR.Hardware.PLC.Configs;
using MELVANOR.Hardware.Plc.Exceptions;
using System.Configuration;

namespace MELVANOR.Hardware.PLC.Helpers
{
    public class ConfigLoader
    {
        private readonly ILoggerService _logger;

        /// <summary>
        /// 初始化 <see cref="ConfigLoader"/> 类的新实例。
        /// </summary>
        /// <param name="logger">logger参数。</param>
        public ConfigLoader(ILoggerService logger)
        {
            // The module-scoped logger returned by ForModule is kept and used for every log call
            // in this class.
            _logger = logger.ForModule("ConfigLoader");
        }
        /// <summary>
        /// 从 App.config 加载 PLC 配置。
        /// </summary>
        /// <param name="prefix">配置项前缀（默认：Plc）。</param>
        /// <returns>PLC 配置对象。</returns>
        /// <exception cref="PlcException">配置加载失败时抛出。</exception>
        public PlcConfig LoadPlcConfig(string prefix = "Plc")
        {
            try
            {
                _logger.Info($"开始从 App.config 加载 PLC 配置，前缀: {prefix}");

                var config = new PlcConfig();

                // 加载所有配置项
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings[$"{prefix}:IpAddress"]))
                {
                    config.IpAddress = ConfigurationManager.AppSettings[$"{prefix}:IpAddress"];
                }

                // A missing key makes the lookup return null, and TryParse then returns false
                // instead of throwing, so Port keeps its existing value. A text value such as
                // "abc" is handled the same way, and validation later judges whatever value
                // remains.
                if (int.TryParse(ConfigurationManager.AppSettings[$"{prefix}:Port"], out int port))
                {
                    config.Port = port;
                }

                if (short.TryParse(ConfigurationManager.AppSettings[$"{prefix}:Rack"], out short rack))
                {
                    config.Rack = rack;
                }

                if (short.TryParse(ConfigurationManager.AppSettings[$"{prefix}:Slot"], out short slot))
                {
                    config.Slot = slot;
                }

                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings[$"{prefix}:PlcType"]))
                {
                    // The enum name is matched case-insensitively. An unrecognised value only logs
                    // a warning and keeps the default instead of failing the load.
                    if (Enum.TryParse<PlcType>(ConfigurationManager.AppSettings[$"{prefix}:PlcType"], true, out PlcType plcType))
                    {
                        config.PlcType = plcType;
                    }
                    else
                    {
                        _logger.Warn($"无效的 PLC 类型: {ConfigurationManager.AppSettings[$"{prefix}:PlcType"]}，使用默认值: {config.PlcType}");
                    }
                }

                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings[$"{prefix}:ReadDbBlock"]))
                {
                    config.ReadDbBlock = ConfigurationManager.AppSettings[$"{prefix}:ReadDbBlock"];
                }
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings[$"{prefix}:WriteDbBlock"]))
                {
                    config.WriteDbBlock = ConfigurationManager.AppSettings[$"{prefix}:WriteDbBlock"];
                }
                if (int.TryParse(ConfigurationManager.AppSettings[$"{prefix}:ReadStartAddress"], out int startAddr))
                {
                    config.ReadStartAddress = startAddr;
                }
                if (int.TryParse(ConfigurationManager.AppSettings[$"{prefix}:ReadLength"], out int length))
                {
                    config.ReadLength = length;
                }

                if (int.TryParse(ConfigurationManager.AppSettings[$"{prefix}:ConnectTimeoutMs"], out int connectTimeout))
                {
                    config.ConnectTimeoutMs = connectTimeout;
                }

                if (int.TryParse(ConfigurationManager.AppSettings[$"{prefix}:ReadTimeoutMs"], out int readTimeout))
                {
                    config.ReadTimeoutMs = readTimeout;
                }

                if (int.TryParse(ConfigurationManager.AppSettings[$"{prefix}:WriteTimeoutMs"], out int writeTimeout))
                {
                    config.WriteTimeoutMs = writeTimeout;
                }

                // bool.TryParse accepts only "true" or "false" in any letter case, so a value like
                // "1" or "yes" leaves bReConnect unchanged.
                if (bool.TryParse(ConfigurationManager.AppSettings[$"{prefix}:bReConnect"], out bool bReConnect))
                {
                    config.bReConnect = bReConnect;
                }

                // 验证配置
                ValidateConfig(config);
                // This line runs only after validation, so the logged values include any fallbacks
                // that ValidateConfig applied.
                _logger.Info($"成功加载 PLC 配置: {config.IpAddress}:{config.Port}, Rack={config.Rack}, Slot={config.Slot}, 型号={config.PlcType}");

                return config;
            }
            catch (PlcException)
            {
                // Rethrowing here keeps the specific validation message instead of wrapping it in
                // the generic "配置加载失败" exception below.
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"加载 PLC 配置失败: {ex.Message}");
                // The original exception is kept as the inner exception, so callers can still
                // inspect the underlying failure.
                throw new PlcException("配置加载失败", ex);
            }
        }
        /// <summary>
        /// 验证配置有效性]。
        /// </summary>
        /// <param name="config">config参数。</param>
        /// <exception cref="PlcException">参数验证失败时抛出。</exception>
        private void ValidateConfig(PlcConfig config)
        {
            // 验证 IP 地址
            if (string.IsNullOrWhiteSpace(config.IpAddress))
            {
                // The checks run in order and the first failure throws. For example, a config with
                // a blank address and port 0 reports only the address.
                throw new PlcException("PLC IP 地址不能为空");
            }

            // 验证端口
            if (config.Port < 1 || config.Port > 65535)
            {
                throw new PlcException($"PLC 端口号无效: {config.Port}，有效范围: 1-65535");
            }

            // 验证 Rack 和 Slot
            if (config.Rack < 0 || config.Rack > 7)
            {
                // Both ranges are inclusive: Rack=7 and Slot=31 pass, while Rack=8 or Slot=32
                // throws.
                throw new PlcException($"Rack 参数无效: {config.Rack}，有效范围: 0-7");
            }

            if (config.Slot < 0 || config.Slot > 31)
            {
                throw new PlcException($"Slot 参数无效: {config.Slot}，有效范围: 0-31");
            }

            // 验证超时时间
            if (config.ConnectTimeoutMs <= 0)
            {
                // A timeout of zero or below is fatal, and unlike the block and length settings
                // below, it gets no fallback.
                throw new PlcException($"连接超时时间无效: {config.ConnectTimeoutMs}，必须大于 0");
            }

            if (config.ReadTimeoutMs <= 0)
            {
                throw new PlcException($"读取超时时间无效: {config.ReadTimeoutMs}，必须大于 0");
            }

            if (config.WriteTimeoutMs <= 0)
            {
                throw new PlcException($"写入超时时间无效: {config.WriteTimeoutMs}，必须大于 0");
            }
            // 验证DbBlock
            if (string.IsNullOrWhiteSpace(config.ReadDbBlock))
            {
                // From here on, values are repaired in place rather than rejected. Because the
                // passed config object is changed directly, the instance that LoadPlcConfig
                // returns carries these defaults.
                _logger.Warn("ReadDbBlock 未配置，使用默认值: DB1");
                config.ReadDbBlock = "DB1";
            }
            if (string.IsNullOrWhiteSpace(config.WriteDbBlock))
            {
                _logger.Warn("WriteDbBlock 未配置，使用默认值: DB1");
                config.WriteDbBlock = "DB1";
            }
            // 验证读取长度
            if (config.ReadLength <= 0)
            {
                _logger.Warn($"ReadLength 无效: {config.ReadLength}，使用默认值: 100");
                // A value of zero or below is replaced, so ReadLength=-5 becomes 100. Likewise, a
                // negative ReadStartAddress becomes 0.
                config.ReadLength = 100;
            }

            if (config.ReadStartAddress < 0)
            {
                _logger.Warn($"ReadStartAddress 无效: {config.ReadStartAddress}，使用默认值: 0");
                config.ReadStartAddress = 0;
            }
        }
    }
}
