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
