/*
 * Connection settings that S7PlcClient.ConnectAsync copies onto its client: address, port (102 by
 * default), rack, slot (1), millisecond timeouts and PLC model (S300).
 */
namespace MELVANOR.Hardware.PLC.Configs;

public class PlcConfig
{
    public string? IpAddress { get; set; }
    public int Port { get; set; } = 102;
    public ushort Rack { get; set; }
    public ushort Slot { get; set; } = 1;
    public int ConnectTimeoutMs { get; set; } = 3000;
    public int ReadTimeoutMs { get; set; } = 3000;

    /// <summary>
    /// PLC 类型
    /// </summary>
    public PlcType PlcType { get; set; } = PlcType.S300;
}
