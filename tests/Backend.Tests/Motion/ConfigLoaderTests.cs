/*
 * Checks the motion-control ConfigLoader. The default load reads axis limits, geometry, polling
 * and linkage settings from the tests' App.config and fills missing keys with defaults. A load
 * from an explicit path reads decimal limits the same way whatever the current culture is.
 */
using System.Globalization;
using MELVANOR.Hardware.MotionControl.Abstractions.Enums;
using MELVANOR.Hardware.MotionControl.Config;
using Xunit;

namespace Backend.Tests.Motion;

public class ConfigLoaderTests
{
    [Fact]
    public void LoadConfig_ReadsAppSettings()
    {
        // 键见 tests/Backend.Tests/App.config 的 MotionControl 段 | keys: the MotionControl block of the tests' App.config
        var config = ConfigLoader.LoadConfig();

        Assert.Equal(-10, config.LinearAxes[AxisId.SourceZ].Min);
        Assert.Equal(600, config.LinearAxes[AxisId.SourceZ].Max);
        Assert.Equal(0, config.LinearAxes[AxisId.StageY].Max);                        // 缺省 | missing key → 0
        Assert.True(config.RotaryAxes[RotaryAxisId.DetectorSwing].Enabled);          // 缺省 | missing key → true
        Assert.False(config.RotaryAxes[RotaryAxisId.FixtureRotation].Enabled);
        Assert.Equal(350, config.Geometry.StageRotationCenterZ);
        Assert.Equal(400, config.Geometry.SwingRadius);
        Assert.Equal(50, config.PollingInterval);
        Assert.True(config.SourceDetectorZLinkage.Enabled);
    }

    [Fact]
    public void LoadConfig_DecimalLimit_ReadAlikeUnderCommaCulture()
    {
        // A fresh temporary folder keeps this file apart from other runs, and the file sets only
        // SourceZ:Max.
        var path = Path.Combine(Directory.CreateTempSubdirectory("motion-config").FullName, "app.config");
        File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>" +
            "<add key=\"MotionControl:SourceZ:Max\" value=\"250.5\" /></appSettings></configuration>");
        // The culture is swapped, then restored in finally, so later code on this thread sees the
        // original culture even when the assertion fails. Under de-DE a culture-dependent parse
        // would not read 250.5.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");   // 小数点为逗号 | ',' is the decimal separator
        try
        {
            Assert.Equal(250.5, ConfigLoader.LoadConfig(path).LinearAxes[AxisId.SourceZ].Max);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
