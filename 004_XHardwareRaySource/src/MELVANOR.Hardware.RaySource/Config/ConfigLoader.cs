/*
 * Reads and writes ray-source settings stored as appSettings entries whose keys start with
 * "RaySource:". LoadConfig starts from a RaySourceConfig that holds its property defaults. It then
 * overwrites each property whose key is present and parses, reading the entries either from a
 * named config file or from the running application's App.config. The typed GetAppSetting and
 * GetSetting overloads all follow one rule: a missing key or unparsable text yields the default
 * they are given. SaveConfig writes every property back as text, with floats in invariant culture
 * so the loaders' invariant parsing reads them back unchanged.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using MELVANOR.Common.Logging.Interfaces;


namespace MELVANOR.Hardware.RaySource.Config
{
    /// <summary>
    /// 配置加载器
    /// Configuration loader utility
    /// </summary>
    public class ConfigLoader
    {
        /// <summary>
        /// 配置节名称
        /// Configuration section name
        /// </summary>
        private const string CONFIG_SECTION = "RaySource";

        /// <summary>
        /// 从配置文件或App.config加载射线源配置
        /// Load RaySource configuration from file or App.config
        /// </summary>
        /// <param name="configFilePath">配置文件路径（可选）</param>
        /// <returns>射线源配置对象</returns>
        public static RaySourceConfig LoadConfig(string configFilePath = null, ILoggerService logger = null)
        {
            // Created before the try so a caller always gets an object back. If an exception is
            // raised partway through, the properties already assigned keep their loaded values and
            // the rest keep the class defaults.
            var config = new RaySourceConfig();

            try
            {
                // 如果指定了配置文件路径，从文件加载
                if (!string.IsNullOrEmpty(configFilePath) && File.Exists(configFilePath))
                {
                    // A path that is empty or names no existing file is not treated as an error:
                    // control falls to the else branch and App.config is read instead.
                    // ExeConfigurationFileMap lets an arbitrary file be opened through the same
                    // API as the exe's own config, and only its appSettings collection is used.
                    var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = configFilePath };
                    var config_file = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

                    // Each property's current value is passed as the fallback, so keys absent from
                    // this file keep the class defaults; App.config is not consulted on this
                    // branch.
                    LoadFromConfiguration(config, config_file.AppSettings.Settings, logger);
                }
                else
                {
                    // 从默认App.config加载
                    LoadFromAppSettings(config, logger);
                }
            }
            catch (Exception ex)
            {
                // 如果加载失败，使用默认配置
                Console.WriteLine($"[配置加载警告 | Config Load Warning] 使用默认配置: {ex.Message}");
            }

            // Returned on every path, including after a caught exception, which is reported only
            // on the console.
            return config;
        }

        /// <summary>
        /// 从App.config的appSettings节加载配置
        /// Load configuration from App.config appSettings
        /// </summary>
        private static void LoadFromAppSettings(RaySourceConfig config, ILoggerService logger = null)
        {
            // Each call resolves to the overload that matches the property's type and passes the
            // current value as the fallback. For example, with RaySource:PlcPort set to "abc",
            // int.TryParse fails and PlcPort stays 11159; with the key absent, AppSettings returns
            // null and the same fallback applies.
            config.SourceType = GetAppSetting("RaySource:SourceType", config.SourceType);
            config.HostExePath = GetAppSetting("RaySource:HostExePath", config.HostExePath);
            config.PlcIpAddress = GetAppSetting("RaySource:PlcIpAddress", config.PlcIpAddress);
            config.PlcPort = GetAppSetting("RaySource:PlcPort", config.PlcPort);
            config.StationNumber = GetAppSetting("RaySource:StationNumber", config.StationNumber);
            config.PortNumber = GetAppSetting("RaySource:PortNumber", config.PortNumber);
            config.CpuName = GetAppSetting("RaySource:CpuName", config.CpuName);
            config.ConnectionTimeout = GetAppSetting("RaySource:ConnectionTimeout", config.ConnectionTimeout);
            // The float keys use the invariant-culture overload, so "22.5" reads as 22.5 whatever
            // the machine's regional settings. No range check happens here; the Min < Max rules
            // live in RaySourceConfig.Validate.
            config.MinVoltage = GetAppSetting("RaySource:MinVoltage", config.MinVoltage);
            config.MaxVoltage = GetAppSetting("RaySource:MaxVoltage", config.MaxVoltage);
            config.MinCurrent = GetAppSetting("RaySource:MinCurrent", config.MinCurrent);
            config.MaxCurrent = GetAppSetting("RaySource:MaxCurrent", config.MaxCurrent);
            config.AdvanceExePath = GetAppSetting("RaySource:AdvanceExePath", config.AdvanceExePath);
            config.InitializationTimeout = GetAppSetting("RaySource:InitializationTimeout", config.InitializationTimeout);
            config.WarmUpTimeout = GetAppSetting("RaySource:WarmUpTimeout", config.WarmUpTimeout);
            config.StartUpTimeout = GetAppSetting("RaySource:StartUpTimeout", config.StartUpTimeout);
            config.AutoCenterTimeout = GetAppSetting("RaySource:AutoCenterTimeout", config.AutoCenterTimeout);
            config.FilamentAdjustTimeout = GetAppSetting("RaySource:FilamentAdjustTimeout", config.FilamentAdjustTimeout);
            config.GeneralOperationTimeout = GetAppSetting("RaySource:GeneralOperationTimeout", config.GeneralOperationTimeout);
            // Only a missing key falls back, so a key present with an empty value also yields an
            // empty string.
            config.SerialNumber = GetAppSetting("RaySource:SerialNumber", config.SerialNumber);
            config.TotalLifeThreshold = GetAppSetting("RaySource:TotalLifeThreshold", config.TotalLifeThreshold);
        }

        /// <summary>
        /// 从自定义配置文件加载配置
        /// Load configuration from custom configuration file
        /// </summary>
        private static void LoadFromConfiguration(RaySourceConfig config, KeyValueConfigurationCollection settings, ILoggerService logger = null)
        {
            // Same key set and fallback rule as LoadFromAppSettings, but the values come from the
            // given collection, where an absent key returns a null element that the GetSetting
            // overloads turn into the default.
            config.SourceType = GetSetting(settings, "RaySource:SourceType", config.SourceType);
            config.HostExePath = GetSetting(settings, "RaySource:HostExePath", config.HostExePath);
            config.PlcIpAddress = GetSetting(settings, "RaySource:PlcIpAddress", config.PlcIpAddress);
            config.PlcPort = GetSetting(settings, "RaySource:PlcPort", config.PlcPort);
            config.StationNumber = GetSetting(settings, "RaySource:StationNumber", config.StationNumber);
            config.PortNumber = GetSetting(settings, "RaySource:PortNumber", config.PortNumber);
            config.CpuName = GetSetting(settings, "RaySource:CpuName", config.CpuName);
            config.ConnectionTimeout = GetSetting(settings, "RaySource:ConnectionTimeout", config.ConnectionTimeout);
            config.MinVoltage = GetSetting(settings, "RaySource:MinVoltage", config.MinVoltage);
            config.MaxVoltage = GetSetting(settings, "RaySource:MaxVoltage", config.MaxVoltage);
            config.MinCurrent = GetSetting(settings, "RaySource:MinCurrent", config.MinCurrent);
            config.MaxCurrent = GetSetting(settings, "RaySource:MaxCurrent", config.MaxCurrent);
            config.AdvanceExePath = GetSetting(settings, "RaySource:AdvanceExePath", config.AdvanceExePath);
            config.InitializationTimeout = GetSetting(settings, "RaySource:InitializationTimeout", config.InitializationTimeout);
            config.WarmUpTimeout = GetSetting(settings, "RaySource:WarmUpTimeout", config.WarmUpTimeout);
            config.StartUpTimeout = GetSetting(settings, "RaySource:StartUpTimeout", config.StartUpTimeout);
            config.AutoCenterTimeout = GetSetting(settings, "RaySource:AutoCenterTimeout", config.AutoCenterTimeout);
            config.FilamentAdjustTimeout = GetSetting(settings, "RaySource:FilamentAdjustTimeout", config.FilamentAdjustTimeout);
            config.GeneralOperationTimeout = GetSetting(settings, "RaySource:GeneralOperationTimeout", config.GeneralOperationTimeout);
            config.SerialNumber = GetSetting(settings, "RaySource:SerialNumber", config.SerialNumber);
            config.TotalLifeThreshold = GetSetting(settings, "RaySource:TotalLifeThreshold", config.TotalLifeThreshold);
        }

        /// <summary>
        /// 保存配置到App.config的appSettings节
        /// Save configuration to App.config appSettings
        /// </summary>
        public static void SaveConfigToAppSettings(RaySourceConfig config)
        {
            // 获取程序配置文件路径
            // Get application configuration file path
            var assembly = System.Reflection.Assembly.GetEntryAssembly() ??
                          System.Reflection.Assembly.GetExecutingAssembly();
            var exePath = assembly.Location;
            // OpenExeConfiguration with ConfigurationUserLevel.None resolves to the running
            // executable's own .config file, so saving goes through the same SaveConfig path as
            // any named file.
            var configPath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;

            // SaveConfig wraps any failure in an InvalidOperationException, so RefreshSection is
            // reached only after a successful save. It drops the cached appSettings so that the
            // next ConfigurationManager.AppSettings read, as in LoadFromAppSettings, sees the new
            // values.
            SaveConfig(config, configPath);

            // 刷新配置
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// 保存配置到指定配置文件
        /// Save configuration to specified configuration file
        /// </summary>
        public static void SaveConfig(RaySourceConfig config, string configFilePath)
        {
            try
            {
                // A new Configuration object is opened for each call, and nothing is kept between
                // saves.
                var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = configFilePath };
                var configFile = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

                // SetSetting adds missing keys and overwrites existing ones, so after one save
                // every property key is present in the file.
                SetSetting(configFile.AppSettings.Settings, "RaySource:SourceType", config.SourceType);
                // HostExePath has no default and can be null, so null is written as an empty
                // string and reads back later as "" rather than null.
                SetSetting(configFile.AppSettings.Settings, "RaySource:HostExePath", config.HostExePath ?? "");
                SetSetting(configFile.AppSettings.Settings, "RaySource:PlcIpAddress", config.PlcIpAddress);
                SetSetting(configFile.AppSettings.Settings, "RaySource:PlcPort", config.PlcPort.ToString());
                SetSetting(configFile.AppSettings.Settings, "RaySource:StationNumber", config.StationNumber.ToString());
                SetSetting(configFile.AppSettings.Settings, "RaySource:PortNumber", config.PortNumber.ToString());
                SetSetting(configFile.AppSettings.Settings, "RaySource:CpuName", config.CpuName);
                SetSetting(configFile.AppSettings.Settings, "RaySource:ConnectionTimeout", config.ConnectionTimeout.ToString());
                // Formatted with CultureInfo.InvariantCulture to match the loaders' parsing: 22.5
                // is stored as "22.5" even where the current culture would write "22,5".
                SetSetting(configFile.AppSettings.Settings, "RaySource:MinVoltage", config.MinVoltage.ToString(CultureInfo.InvariantCulture));
                SetSetting(configFile.AppSettings.Settings, "RaySource:MaxVoltage", config.MaxVoltage.ToString(CultureInfo.InvariantCulture));
                SetSetting(configFile.AppSettings.Settings, "RaySource:MinCurrent", config.MinCurrent.ToString(CultureInfo.InvariantCulture));
                SetSetting(configFile.AppSettings.Settings, "RaySource:MaxCurrent", config.MaxCurrent.ToString(CultureInfo.InvariantCulture));
                SetSetting(configFile.AppSettings.Settings, "RaySource:AdvanceExePath", config.AdvanceExePath);
                SetSetting(configFile.AppSettings.Settings, "RaySource:InitializationTimeout", config.InitializationTimeout.ToString());
                SetSetting(configFile.AppSettings.Settings, "RaySource:WarmUpTimeout", config.WarmUpTimeout.ToString());
                SetSetting(configFile.AppSettings.Settings, "RaySource:StartUpTimeout", config.StartUpTimeout.ToString());
                SetSetting(configFile.AppSettings.Settings, "RaySource:AutoCenterTimeout", config.AutoCenterTimeout.ToString());
                SetSetting(configFile.AppSettings.Settings, "RaySource:FilamentAdjustTimeout", config.FilamentAdjustTimeout.ToString());
                SetSetting(configFile.AppSettings.Settings, "RaySource:GeneralOperationTimeout", config.GeneralOperationTimeout.ToString());
                SetSetting(configFile.AppSettings.Settings, "RaySource:SerialNumber", config.SerialNumber);
                SetSetting(configFile.AppSettings.Settings, "RaySource:TotalLifeThreshold", config.TotalLifeThreshold.ToString());

                // ConfigurationSaveMode.Modified writes only the changed entries back to the file.
                configFile.Save(ConfigurationSaveMode.Modified);
            }
            catch (Exception ex)
            {
                // The original exception is kept as InnerException, so callers can still reach the
                // underlying configuration error.
                throw new InvalidOperationException($"保存配置失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 获取App.config设置值
        /// Get App.config setting value
        /// </summary>
        private static string GetAppSetting(string key, string defaultValue)
        {
            // Only a missing key (null) falls back; an entry present with an empty value returns
            // the empty string.
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }

        /// <summary>
        /// 获取App.config整数设置值
        /// Get App.config integer setting value
        /// </summary>
        private static int GetAppSetting(string key, int defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            // int.TryParse fails on null, empty or non-numeric text and on values outside the int
            // range, such as "3000000000", all of which yield defaultValue.
            return int.TryParse(value, out int result) ? result : defaultValue;
        }

        /// <summary>
        /// 获取App.config浮点数设置值
        /// Get App.config float setting value
        /// </summary>
        private static float GetAppSetting(string key, float defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            // NumberStyles.Float allows a sign, surrounding whitespace, a '.' decimal point and an
            // exponent, and AllowThousands accepts ',' group separators. So "1,000.5" reads as
            // 1000.5 and "2.25E2" reads as 225.
            return float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float result) ? result : defaultValue;
        }

        /// <summary>
        /// 获取App.config布尔设置值
        /// Get App.config boolean setting value
        /// </summary>
        private static bool GetAppSetting(string key, bool defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            // bool.TryParse accepts "true" or "false" in any letter case; text such as "1" or
            // "yes" falls back to defaultValue.
            return bool.TryParse(value, out bool result) ? result : defaultValue;
        }

        /// <summary>
        /// 获取配置文件设置值
        /// Get configuration file setting value
        /// </summary>
        private static string GetSetting(KeyValueConfigurationCollection settings, string key, string defaultValue)
        {
            // The indexer returns null for an absent key, so the null-conditional yields null and
            // the default applies; a present key with an empty value returns the empty string.
            return settings[key]?.Value ?? defaultValue;
        }

        /// <summary>
        /// 获取配置文件整数设置值
        /// Get configuration file integer setting value
        /// </summary>
        private static int GetSetting(KeyValueConfigurationCollection settings, string key, int defaultValue)
        {
            string value = settings[key]?.Value;
            // Same parse rules as the App.config int overload; only the source of the text
            // differs.
            return int.TryParse(value, out int result) ? result : defaultValue;
        }

        /// <summary>
        /// 获取配置文件浮点数设置值
        /// Get configuration file float setting value
        /// </summary>
        private static float GetSetting(KeyValueConfigurationCollection settings, string key, float defaultValue)
        {
            string value = settings[key]?.Value;
            // Same invariant-culture float rules as the App.config overload, so a value saved by
            // SaveConfig parses back to the same number.
            return float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float result) ? result : defaultValue;
        }

        /// <summary>
        /// 获取配置文件布尔设置值
        /// Get configuration file boolean setting value
        /// </summary>
        private static bool GetSetting(KeyValueConfigurationCollection settings, string key, bool defaultValue)
        {
            string value = settings[key]?.Value;
            // Same case-insensitive "true"/"false" rule as the App.config bool overload.
            return bool.TryParse(value, out bool result) ? result : defaultValue;
        }

        /// <summary>
        /// 设置配置文件值
        /// Set configuration file value
        /// </summary>
        private static void SetSetting(KeyValueConfigurationCollection settings, string key, string value)
        {
            // The indexer returns null for a key not yet in the file, so the entry is added.
            // Otherwise its Value is replaced in place, which keeps the key from appearing twice.
            if (settings[key] == null)
                settings.Add(key, value);
            else
                settings[key].Value = value;
        }
    }
}
