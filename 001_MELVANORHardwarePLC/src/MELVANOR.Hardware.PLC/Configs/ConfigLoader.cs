/*
 * Builds a PlcConfig from appSettings keys named "{prefix}:Field", for example "Plc:Port" with the
 * default prefix. It starts from the defaults PlcConfig already holds and overwrites a field only
 * when its key is present and parses. After all the reads, ValidateConfig does two things. It
 * throws PlcException for an unusable address, port, rack, slot or timeout. For bad bulk-read
 * settings it logs a warning and puts the default back instead. PlcException passes through
 * unchanged, while any other exception is logged and wrapped in a new PlcException.
 */
using System;
using System.Configuration;
using MELVANOR.Common.Logging.Interfaces;
using MELVANOR.Hardware.Plc.Exceptions;

namespace MELVANOR.Hardware.PLC.Configs
{
    /// <summary>
    /// 配置加载器类，用于从 App.config 读取 PLC 配置
    /// Configuration loader class, used to read PLC configuration from App.config
    /// </summary>
    public class ConfigLoader
    {
        private readonly ILoggerService _logger;

        public ConfigLoader(ILoggerService logger)
        {
            // The constructor scopes the injected logger to this module. A null logger fails here,
            // because the code calls ForModule on it.
            _logger = logger.ForModule(nameof(ConfigLoader));
        }

        /// <summary>
        /// 从 App.config 读取 PLC 配置
        /// Reads PLC configuration from App.config
        /// </summary>
        /// <param name="prefix">配置项前缀 | Configuration item prefix</param>
        /// <returns>返回解析后的 PlcConfig 配置对象 | Returns the parsed PlcConfig object</returns>
        public PlcConfig LoadPlcConfig(string prefix = "Plc")
        {
            try
            {
                _logger.Info($"开始从 App.config 加载 PLC 配置，前缀: {prefix}");
                
                var config = new PlcConfig();

                // 读取 IpAddress
                var ipAddressValue = ConfigurationManager.AppSettings[$"{prefix}:IpAddress"];
                // An empty value keeps the default IP. A whitespace-only value is stored here and
                // then rejected by ValidateConfig.
                if (!string.IsNullOrEmpty(ipAddressValue))
                {
                    config.IpAddress = ipAddressValue;
                }

                // 读取 Port
                var portValue = ConfigurationManager.AppSettings[$"{prefix}:Port"];
                // "102" sets Port to 102, while "abc" or a missing key leaves 502. "70000" parses
                // but is rejected later by the range check.
                if (int.TryParse(portValue, out var port))
                {
                    config.Port = port;
                }

                // 读取 Rack
                var rackValue = ConfigurationManager.AppSettings[$"{prefix}:Rack"];
                // Rack and Slot parse as short, so text like "40000" overflows, fails the parse
                // and silently keeps the default instead of raising an error.
                if (short.TryParse(rackValue, out var rack))
                {
                    config.Rack = rack;
                }

                // 读取 Slot
                var slotValue = ConfigurationManager.AppSettings[$"{prefix}:Slot"];
                if (short.TryParse(slotValue, out var slot))
                {
                    config.Slot = slot;
                }

                // 读取 PlcType
                var plcTypeValue = ConfigurationManager.AppSettings[$"{prefix}:PlcType"];
                // The match ignores case, so "s1200" selects S1200. Enum.TryParse also accepts
                // numeric text.
                if (!string.IsNullOrEmpty(plcTypeValue) && Enum.TryParse<PlcType>(plcTypeValue, true, out var plcType))
                {
                    config.PlcType = plcType;
                }
                else if (!string.IsNullOrEmpty(plcTypeValue))
                {
                    // Only a non-empty value that fails to parse is reported. A missing or empty
                    // key falls back to the default silently.
                    _logger.Warn($"无效的 PLC 类型: {plcTypeValue}，使用默认值: {config.PlcType}");
                }

                // 读取 ReadDbBlock
                var readDbBlockValue = ConfigurationManager.AppSettings[$"{prefix}:ReadDbBlock"];
                if (!string.IsNullOrEmpty(readDbBlockValue))
                {
                    config.ReadDbBlock = readDbBlockValue;
                }

                // 读取 ReadStartAddress
                var readStartAddressValue = ConfigurationManager.AppSettings[$"{prefix}:ReadStartAddress"];
                // Negative offsets parse here and are reset to 0 in ValidateConfig.
                if (int.TryParse(readStartAddressValue, out var readStartAddress))
                {
                    config.ReadStartAddress = readStartAddress;
                }

                // 读取 ReadLength
                var readLengthValue = ConfigurationManager.AppSettings[$"{prefix}:ReadLength"];
                if (int.TryParse(readLengthValue, out var readLength))
                {
                    config.ReadLength = readLength;
                }

                // 读取 BulkReadIntervalMs
                var bulkReadIntervalMsValue = ConfigurationManager.AppSettings[$"{prefix}:BulkReadIntervalMs"];
                if (int.TryParse(bulkReadIntervalMsValue, out var bulkReadIntervalMs))
                {
                    config.BulkReadIntervalMs = bulkReadIntervalMs;
                }

                // 读取 ConnectTimeoutMs
                var connectTimeoutMsValue = ConfigurationManager.AppSettings[$"{prefix}:ConnectTimeoutMs"];
                if (int.TryParse(connectTimeoutMsValue, out var connectTimeoutMs))
                {
                    config.ConnectTimeoutMs = connectTimeoutMs;
                }

                // 读取 ReadTimeoutMs
                var readTimeoutMsValue = ConfigurationManager.AppSettings[$"{prefix}:ReadTimeoutMs"];
                if (int.TryParse(readTimeoutMsValue, out var readTimeoutMs))
                {
                    config.ReadTimeoutMs = readTimeoutMs;
                }

                // 读取 WriteTimeoutMs
                var writeTimeoutMsValue = ConfigurationManager.AppSettings[$"{prefix}:WriteTimeoutMs"];
                if (int.TryParse(writeTimeoutMsValue, out var writeTimeoutMs))
                {
                    config.WriteTimeoutMs = writeTimeoutMs;
                }

                // 读取 bReConnect
                var bReConnectValue = ConfigurationManager.AppSettings[$"{prefix}:bReConnect"];
                // bool.TryParse accepts only "true" or "false" in any case. Values like "1" or
                // "yes" leave the default false.
                if (bool.TryParse(bReConnectValue, out var bReConnect))
                {
                    config.bReConnect = bReConnect;
                }

                // 最终参数有效性校验
                ValidateConfig(config);

                _logger.Info($"成功加载 PLC 配置: {config.IpAddress}:{config.Port}, Rack={config.Rack}, Slot={config.Slot}, 型号={config.PlcType}");
                
                return config;
            }
            catch (PlcException)
            {
                // 直接传递 PlcException
                throw;
            }
            catch (Exception ex)
            {
                // This branch covers failures other than validation, such as ConfigurationManager
                // failing to read a malformed config file. The original error is logged and kept
                // as the inner exception.
                _logger.Error(ex, $"加载 PLC 配置失败: {ex.Message}");
                throw new PlcException("配置加载失败", ex);
            }
        }

        /// <summary>
        /// 校验配置参数有效性
        /// Validates the configuration parameters validity
        /// </summary>
        private void ValidateConfig(PlcConfig config)
        {
            // 校验 IP 地址
            if (string.IsNullOrWhiteSpace(config.IpAddress))
            {
                // Only the connection fields below are hard errors. The read settings further down
                // are repaired instead of rejected.
                throw new PlcException("PLC IP 地址不能为空");
            }

            // 校验端口号
            if (config.Port < 1 || config.Port > 65535)
            {
                throw new PlcException($"PLC 端口号无效: {config.Port}，有效范围: 1-65535");
            }

            // 校验 Rack 参数
            if (config.Rack < 0 || config.Rack > 7)
            {
                // Rack must be 0–7 and Slot 0–31, so the default slot 1 passes.
                throw new PlcException($"Rack 参数无效: {config.Rack}，有效范围: 0-7");
            }

            // 校验 Slot 参数
            if (config.Slot < 0 || config.Slot > 31)
            {
                throw new PlcException($"Slot 参数无效: {config.Slot}，有效范围: 0-31");
            }

            // 校验超时时间
            if (config.ConnectTimeoutMs <= 0)
            {
                // All three timeouts must be strictly positive, so a configured "0" is rejected
                // rather than read as "no timeout".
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

            // 校验读取参数
            if (string.IsNullOrWhiteSpace(config.ReadDbBlock))
            {
                // This can only happen for a whitespace-only setting. The default is "DB1", and
                // LoadPlcConfig overwrites it only with non-empty text.
                _logger.Warn("ReadDbBlock 未配置，使用默认值: DB1");
                config.ReadDbBlock = "DB1";
            }

            if (config.ReadLength <= 0)
            {
                _logger.Warn($"ReadLength 无效: {config.ReadLength}，使用默认值: 100");
                // For example, ReadLength "0" or "-8" becomes 100.
                config.ReadLength = 100;
            }

            if (config.ReadStartAddress < 0)
            {
                _logger.Warn($"ReadStartAddress 无效: {config.ReadStartAddress}，使用默认值: 0");
                // For example, ReadStartAddress "-5" becomes 0.
                config.ReadStartAddress = 0;
            }

            if (config.BulkReadIntervalMs <= 0)
            {
                _logger.Warn($"BulkReadIntervalMs 无效: {config.BulkReadIntervalMs}，使用默认值: 100");
                // A non-positive polling interval is replaced with 100 ms.
                config.BulkReadIntervalMs = 100;
            }
        }
    }
}
