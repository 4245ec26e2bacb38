/*
 * Covers the PLC ConfigLoader and XmlSignalParser. Configurations load by key prefix from the
 * tests' App.config, and the tests check three outcomes: falling back to defaults, replacing
 * out-of-range read settings, and throwing on invalid values. Signal files are round-tripped
 * through load, save and load on temporary files, and malformed ones must raise XmlException.
 */
using System.Xml;
using MELVANOR.Hardware.Plc.Exceptions;
using MELVANOR.Hardware.PLC.Configs;
using MELVANOR.Hardware.PLC.Helpers;
using Xunit;

namespace Backend.Tests.Plc;

/// <summary>ConfigLoader over the PlcTest* keys of the tests' App.config; XmlSignalParser on temp files.</summary>
public class PlcConfigAndSignalTests
{
    /// <summary>
    /// Reuses the client tests' logger, so both classes share one log setup.
    /// </summary>
    private static readonly ConfigLoader Loader = new(S7PlcClientTests.Logger);

    [Fact]
    public void ConfigLoader_GivesDefaults_WhenNoKeys()
    {
        // No key carries this prefix, so every value shown is the loader's default.
        var cfg = Loader.LoadPlcConfig("PlcTestUnset");
        Assert.Equal(("127.0.0.1", (short)0, (short)1, PlcType.S1200), (cfg.IpAddress, cfg.Rack, cfg.Slot, cfg.PlcType));
        Assert.Equal(("DB1", 0, 100, 100), (cfg.ReadDbBlock, cfg.ReadStartAddress, cfg.ReadLength, cfg.BulkReadIntervalMs));
        Assert.False(cfg.bReConnect);
    }

    [Fact]
    public void ConfigLoader_ReadsKeys_AndReplacesOutOfRangeReadSettings()
    {
        var cfg = Loader.LoadPlcConfig("PlcTest");
        Assert.Equal(("localhost", 102, (short)2, PlcType.S300, true), (cfg.IpAddress, cfg.Port, cfg.Slot, cfg.PlcType, cfg.bReConnect));
        // These equal the defaults seen for the unset prefix, so out-of-range read settings fall
        // back to them instead of failing.
        Assert.Equal((100, 0, 100), (cfg.ReadLength, cfg.ReadStartAddress, cfg.BulkReadIntervalMs));
    }

    [Fact]
    public void ConfigLoader_Throws_OnInvalidValue()
    {
        // Unlike out-of-range read settings, an invalid value under this prefix raises
        // PlcException.
        Assert.Throws<PlcException>(() => Loader.LoadPlcConfig("PlcTestBad"));
    }

    [Fact]
    public void XmlSignalParser_LoadSaveLoad_KeepsGroupsAndSignals()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, """
            <Config>
              <Group ID="MC" DBNumber="1">
                <Signal Name="MC_Door_Open" Type="bool" StartAddr="0" IndexOrLength=" 3 " Remark="开门" />
                <Signal Name="MC_Door_Status" Type="int" StartAddr="x" />
              </Group>
              <Group ID="TXT" DBNumber="7"><Signal Name="Text" Type="string" StartAddr="10" IndexOrLength="20" /></Group>
            </Config>
            """);
        var parser = new XmlSignalParser();
        // Saving what was loaded over the same file and loading it again checks that a save loses
        // or changes nothing.
        parser.SaveToFile(path, parser.LoadFromFile(path));
        var groups = parser.LoadFromFile(path);

        Assert.Equal(new[] { ("MC", 1, 2), ("TXT", 7, 1) }, groups.Select(g => (g.GroupId, g.DBNumber, g.Signals.Count)));
        var open = groups[0].Signals[0];
        // IndexOrLength comes back trimmed, and each signal carries the ID and DBNumber of its
        // group.
        Assert.Equal(("MC_Door_Open", "bool", 0, "3", "开门", "MC", 1), (open.Name, open.Type, open.StartAddr, open.IndexOrLength, open.Remark, open.GroupId, open.DBNumber));
        // The unparsable StartAddr becomes 0, and the missing Remark becomes an empty string.
        Assert.Equal((0, ""), (groups[0].Signals[1].StartAddr, groups[0].Signals[1].Remark));
        Assert.Equal((7, "20"), (groups[1].Signals[0].DBNumber, groups[1].Signals[0].IndexOrLength));
    }

    [Theory]
    [InlineData("<Config><Group ID=\"MC\"><Signal Name=\"A\" /></Group></Config>")]
    [InlineData("<Config><Group ID=\"MC\" DBNumber=\"one\" /></Config>")]
    [InlineData("<Config><Group DBNumber=\"1\" /></Config>")]
    [InlineData("<Config><Group ID=\"MC\" DBNumber=\"1\">")]
    public void XmlSignalParser_RejectsMalformedFile(string xml)
    {
        // The cases cover a missing or non-numeric DBNumber, a missing group ID and XML that is
        // not well formed, and each must end in XmlException.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, xml);
        Assert.Throws<XmlException>(() => new XmlSignalParser().LoadFromFile(path));
    }
}
