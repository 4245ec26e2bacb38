/*
 * Reads detector settings from the "Detector:*" appSettings keys into a DetectorConfig, and keeps
 * four user parameters in the same appSettings section. LoadConfiguration reports every problem as
 * a failed DetectorResult instead of throwing. SaveParameters writes the four "Detector:Saved:*"
 * keys to the executable's config file and reloads the section, so a later LoadSavedParameters
 * call sees the new values.
 */
using System;
using System.Configuration;
using System.Globalization;
using MELVANOR.Hardware.Detector.Abstractions;
using MELVANOR.Hardware.Detector.Abstractions.Enums;

namespace MELVANOR.Hardware.Detector.Config
{
    /// <summary>
    /// 探测器配置加载器：读取 App.config appSettings 中的 "Detector:*" 键，并保存/恢复用户参数
    /// Detector configuration loader: reads the "Detector:*" appSettings of App.config, saves and restores the user's parameters
    /// </summary>
    public static class ConfigLoader
    {
        /// <summary>
        /// SaveParameters and LoadSavedParameters both use these four keys, so a rename here
        /// changes both of them together.
        /// </summary>
        private const string SavedBinningKey = "Detector:Saved:BinningIndex";
        private const string SavedPgaKey = "Detector:Saved:Pga";
        private const string SavedFrameRateKey = "Detector:Saved:FrameRate";
        private const string SavedAvgFramesKey = "Detector:Saved:AvgFrames";

        /// <summary>
        /// 加载探测器配置
        /// Load detector configuration
        /// Detector:Binnings 每项为 "名称,宽,高,像素X(mm),像素Y(mm),最大帧率"，以 ';' 分隔，顺序即 Binning 索引
        /// Detector:Binnings entries are "name,width,height,pixelX(mm),pixelY(mm),maxFps" separated by ';', in binning index order
        /// </summary>
        public static DetectorResult<DetectorConfig> LoadConfiguration()
        {
            try
            {
                var settings = ConfigurationManager.AppSettings;
                var typeText = settings["Detector:Type"];
                // The match ignores case; a missing key gives null, the parse fails, and the load
                // ends with a failure.
                if (!Enum.TryParse(typeText, true, out DetectorType type))
                    return DetectorResult<DetectorConfig>.Failure($"探测器类型配置无效：{typeText} | Invalid detector type: {typeText}");

                // iRay gets the subclass, because DetectorFactory rejects an iRay config of any
                // other class; a missing or unparsable mode or gain falls back to Continuous and
                // 1.0.
                var config = type == DetectorType.IRay
                    ? new IRayDetectorConfig
                    {
                        AcquisitionMode = Enum.TryParse(settings["Detector:IRay:AcquisitionMode"], true, out AcquisitionMode mode) ? mode : AcquisitionMode.Continuous,
                        DefaultGain = double.TryParse(settings["Detector:IRay:DefaultGain"], NumberStyles.Float, CultureInfo.InvariantCulture, out var gain) ? gain : 1.0
                    }
                    : new DetectorConfig();
                config.Type = type;
                config.Model = settings["Detector:Model"] ?? type.ToString();
                config.SavePath = settings["Detector:SavePath"] ?? "";

                // Blank and whitespace-only entries are dropped, so a trailing ';' is harmless and
                // a missing key gives empty lists.
                var split = StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries;
                foreach (var entry in (settings["Detector:Binnings"] ?? "").Split(';', split))
                {
                    // Fields are trimmed but empty ones are kept and counted, so
                    // "1x1,3072,3072,0.139,0.139,7.5" has 6 fields, while
                    // "1x1,3072,,0.139,0.139,7.5" passes the count and then fails in int.Parse.
                    var f = entry.Split(',', StringSplitOptions.TrimEntries);
                    if (f.Length != 6)
                        return DetectorResult<DetectorConfig>.Failure($"Binning 配置格式错误：{entry} | Invalid binning entry: {entry}");
                    // The index is the list count before the add: the first entry gets 0, the
                    // second gets 1. This keeps Binnings and ImageSpecs parallel, which
                    // GetImageSpec relies on.
                    config.Binnings.Add(new BinningOption(f[0], config.Binnings.Count));
                    config.ImageSpecs.Add(new BinningImageSpec
                    {
                        ImageWidth = int.Parse(f[1], CultureInfo.InvariantCulture),
                        ImageHeight = int.Parse(f[2], CultureInfo.InvariantCulture),
                        PixelX = double.Parse(f[3], CultureInfo.InvariantCulture),
                        PixelY = double.Parse(f[4], CultureInfo.InvariantCulture),
                        MaxFrameRate = decimal.Parse(f[5], CultureInfo.InvariantCulture)
                    });
                }
                // A value that is not an integer throws here and ends up in the catch below.
                foreach (var pga in (settings["Detector:PgaValues"] ?? "").Split(',', split))
                    config.PgaValues.Add(int.Parse(pga, CultureInfo.InvariantCulture));

                return DetectorResult<DetectorConfig>.Success(config);
            }
            catch (Exception ex)
            {
                // Any parse exception, including those from int/double/decimal.Parse above,
                // discards the partly built config and returns a failure that carries the
                // exception.
                return DetectorResult<DetectorConfig>.Failure($"加载探测器配置失败：{ex.Message} | Failed to load detector configuration: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 保存用户参数到 App.config
        /// Save the user's parameters into App.config
        /// </summary>
        public static void SaveParameters(int binningIndex, int pga, decimal frameRate, int avgFrames)
        {
            // Unlike ConfigurationManager.AppSettings, this opens the executable's config file in
            // a form that can be edited and saved.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var settings = config.AppSettings.Settings;

            void SetSetting(string key, string value)
            {
                // This adds the key on the first save and overwrites its value on later saves.
                if (settings[key] == null)
                    settings.Add(key, value);
                else
                    settings[key].Value = value;
            }

            SetSetting(SavedBinningKey, binningIndex.ToString(CultureInfo.InvariantCulture));
            SetSetting(SavedPgaKey, pga.ToString(CultureInfo.InvariantCulture));
            SetSetting(SavedFrameRateKey, frameRate.ToString(CultureInfo.InvariantCulture));
            SetSetting(SavedAvgFramesKey, avgFrames.ToString(CultureInfo.InvariantCulture));

            // Modified mode saves only the settings that changed.
            config.Save(ConfigurationSaveMode.Modified);
            // Without this refresh, ConfigurationManager.AppSettings would keep serving the values
            // cached before the save.
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// 读取已保存的用户参数，未保存过时为 null
        /// Read the saved user parameters, null when none were saved
        /// </summary>
        public static (int BinningIndex, int Pga, decimal FrameRate, int AvgFrames)? LoadSavedParameters()
        {
            var settings = ConfigurationManager.AppSettings;
            // Every key must parse. A missing key reads as null and fails TryParse, so a partial
            // save gives null, not partly filled values.
            if (int.TryParse(settings[SavedBinningKey], NumberStyles.Integer, CultureInfo.InvariantCulture, out var binning) &&
                int.TryParse(settings[SavedPgaKey], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pga) &&
                decimal.TryParse(settings[SavedFrameRateKey], NumberStyles.Number, CultureInfo.InvariantCulture, out var frameRate) &&
                int.TryParse(settings[SavedAvgFramesKey], NumberStyles.Integer, CultureInfo.InvariantCulture, out var avgFrames))
            {
                return (binning, pga, frameRate, avgFrames);
            }
            return null;
        }
    }
}
