namespace MELVANOR.Hardware.PLC.Configs;

/// <summary>
/// PLC 类型枚举
/// </summary>
public enum PlcType
{
    /// <summary>
    /// S7-200 Smart
    /// </summary>
    S200Smart,
    /// <summary>
    /// S7-300
    /// </summary>
    S300,
    /// <summary>
    /// S7-400
    /// </summary>
    S400,
    /// <summary>
    /// S7-1200
    /// </summary>
    S1200,
    /// <summary>
    /// S7-1500
    /// </summary>
    S1500
}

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
