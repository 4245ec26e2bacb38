/*
 * Reads motion-control settings from application config key/value pairs into typed objects, with a
 * default for any key that is missing. LoadConfig picks the source, either a mapped config file or
 * the running application's App.config, and wraps it in a lookup delegate. LoadAll then fills each
 * section through LoadLinear, LoadRotary and the Dbl and Int parsers. Errors are logged and
 * swallowed, so callers always receive a config object.
 */
using System.Configuration;
using System.Globalization;
using System.IO;
using MELVANOR.Hardware.MotionControl.Abstractions.Enums;
using MELVANOR.Common.Logging.Interfaces;

namespace MELVANOR.Hardware.MotionControl.Config;

/// <summary>
/// 直线运动轴配置 | Linear axis configuration
/// </summary>
public class LinearAxisConfig
{
    public double Min { get; set; }
    public double Max { get; set; }
    public double Origin { get; set; }
}

/// <summary>
/// 旋转运动轴配置 | Rotary axis configuration
/// </summary>
public class RotaryAxisConfig
{
    public double Min { get; set; }
    public double Max { get; set; }
    public double Origin { get; set; }
    public bool Enabled { get; set; } = true;
}

/// <summary>
/// 几何联动参数配置 | Geometry linkage configuration
/// </summary>
public class GeometryConfig
{
    public double SourceZOrigin { get; set; }
    public double DetectorZOrigin { get; set; }
    public double StageRotationCenterZ { get; set; }
    public double SwingPivotOffset { get; set; }
    public double SwingRadius { get; set; }
}

/// <summary>
/// 源-探测器 Z 同步联动配置 | Source-Detector Z linkage configuration
/// </summary>
public class SourceDetectorZLinkageConfig
{
    /// <summary>
    /// 默认关闭 | Default off
    /// </summary>
    public bool Enabled { get; set; } = false;

    /// <summary>
    /// 摇杆死区阈值 | Joystick deadzone threshold
    /// </summary>
    public double TriggerThreshold { get; set; } = 1.0;

    /// <summary>
    /// 联动前载入目标轴的速度百分比 | Speed percentage loaded into the target axis before linkage moves
    /// </summary>
    public int SpeedPercent { get; set; } = 100;
}

/// <summary>
/// 运动控制总配置 | Motion control configuration
/// </summary>
public class MotionControlConfig
{
    public Dictionary<AxisId, LinearAxisConfig> LinearAxes { get; set; } = new();
    public Dictionary<RotaryAxisId, RotaryAxisConfig> RotaryAxes { get; set; } = new();
    public GeometryConfig Geometry { get; set; } = new();
    public int PollingInterval { get; set; } = 100;
    public int DefaultVelocity { get; set; } = 100;
    public SourceDetectorZLinkageConfig SourceDetectorZLinkage { get; set; } = new();
}

/// <summary>
/// 从App.config读取运动控制配置 | Load motion control config from App.config
/// </summary>
public class ConfigLoader
{
    /// <summary>
    /// Prefix shared by every key, so an axis limit is looked up as "MotionControl:StageX:Max" and
    /// a geometry value as "MotionControl:Geometry:SwingRadius".
    /// </summary>
    private const string P = "MotionControl";

    public static MotionControlConfig LoadConfig(string? configFilePath = null, ILoggerService? logger = null)
    {
        var config = new MotionControlConfig();
        try
        {
            // A path that is null, empty or names no existing file falls back silently to the
            // application's own App.config.
            if (!string.IsNullOrEmpty(configFilePath) && File.Exists(configFilePath))
            {
                var map = new ExeConfigurationFileMap { ExeConfigFilename = configFilePath };
                var cfg = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                // A key absent from the mapped file yields the supplied default string rather than
                // null.
                LoadAll(config, (k, d) => cfg.AppSettings.Settings[k]?.Value ?? d);
            }
            else
            {
                LoadAll(config, (k, d) => ConfigurationManager.AppSettings[k] ?? d);
            }
        }
        catch (Exception ex)
        {
            // Fields assigned before the exception keep their loaded values, and the rest keep
            // their initializer defaults.
            logger?.Error(ex, "运动控制配置加载失败，使用默认值 | MotionControl config load failed, using defaults: {Message}", ex.Message);
        }
        return config;
    }

    /// <summary>
    /// The get delegate takes a key and default text and returns text. Parsing happens afterwards,
    /// so a value that is present but malformed becomes 0, not the default: a TriggerThreshold of
    /// "abc" gives 0.0, not 1.0.
    /// </summary>
    private static void LoadAll(MotionControlConfig config, Func<string, string, string> get)
    {
        // The indexer assigns the fixed set of four linear and three rotary entries, replacing any
        // existing entry with the same key.
        config.LinearAxes[AxisId.SourceZ]   = LoadLinear("SourceZ", get);
        config.LinearAxes[AxisId.DetectorZ] = LoadLinear("DetectorZ", get);
        config.LinearAxes[AxisId.StageX]    = LoadLinear("StageX", get);
        config.LinearAxes[AxisId.StageY]    = LoadLinear("StageY", get);

        config.RotaryAxes[RotaryAxisId.DetectorSwing]  = LoadRotary("DetectorSwing", get);
        config.RotaryAxes[RotaryAxisId.StageRotation]  = LoadRotary("StageRotation", get);
        config.RotaryAxes[RotaryAxisId.FixtureRotation] = LoadRotary("FixtureRotation", get);

        config.Geometry.SourceZOrigin          = Dbl(get($"{P}:Geometry:SourceZOrigin", "0"));
        config.Geometry.DetectorZOrigin        = Dbl(get($"{P}:Geometry:DetectorZOrigin", "0"));
        config.Geometry.StageRotationCenterZ   = Dbl(get($"{P}:Geometry:StageRotationCenterZ", "0"));
        config.Geometry.SwingPivotOffset       = Dbl(get($"{P}:Geometry:SwingPivotOffset", "0"));
        config.Geometry.SwingRadius            = Dbl(get($"{P}:Geometry:SwingRadius", "0"));

        config.PollingInterval = Int(get($"{P}:PollingInterval", "100"));
        config.DefaultVelocity = Int(get($"{P}:DefaultVelocity", "100"));

        // bool.TryParse accepts only "true" or "false", ignoring case and surrounding whitespace,
        // so "1" or "yes" yields false.
        config.SourceDetectorZLinkage.Enabled        = bool.TryParse(get($"{P}:SourceDetectorZLinkage:Enabled", "false"), out var linkageEnabled) && linkageEnabled;
        config.SourceDetectorZLinkage.TriggerThreshold = Dbl(get($"{P}:SourceDetectorZLinkage:TriggerThreshold", "1.0"));
        config.SourceDetectorZLinkage.SpeedPercent     = Int(get($"{P}:SourceDetectorZLinkage:SpeedPercent", "100"));
    }

    private static LinearAxisConfig LoadLinear(string name, Func<string, string, string> get)
    {
        var prefix = $"{P}:{name}:";
        return new LinearAxisConfig
        {
            Min    = Dbl(get(prefix + "Min", "0")),
            Max    = Dbl(get(prefix + "Max", "0")),
            Origin = Dbl(get(prefix + "Origin", "0")),
        };
    }

    private static RotaryAxisConfig LoadRotary(string name, Func<string, string, string> get)
    {
        var prefix = $"{P}:{name}:";
        // Enabled defaults to true, but a present value such as "yes" fails to parse and disables
        // the axis.
        return new RotaryAxisConfig
        {
            Min     = Dbl(get(prefix + "Min", "0")),
            Max     = Dbl(get(prefix + "Max", "0")),
            Origin  = Dbl(get(prefix + "Origin", "0")),
            Enabled = bool.TryParse(get(prefix + "Enabled", "true"), out var en) && en,
        };
    }

    /// <summary>
    /// Uses the invariant culture with group separators allowed, so "1,250.5" parses to 1250.5
    /// whatever the machine locale is.
    /// </summary>
    private static double Dbl(string v) => double.TryParse(v, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var d) ? d : 0.0;
    /// <summary>
    /// Unlike Dbl, this uses the current culture and plain integer style, so "100.0" or "1,000"
    /// fail to parse and give 0.
    /// </summary>
    private static int Int(string v) => int.TryParse(v, out var i) ? i : 0;
}
