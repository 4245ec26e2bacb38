using System;
using System.Threading.Tasks;
using MELVANOR.Hardware.PLC.Configs;

namespace MELVANOR.Hardware.Plc.Abstractions;

/// <summary>
/// PLC客户端抽象接口
/// </summary>
public interface IPlcClient : IDisposable
{
    /// <summary>
    /// 是否已连接PLC
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// 异步连接PLC
    /// </summary>
    Task<bool> ConnectAsync(PlcConfig config);

    /// <summary>
    /// 断开PLC连接
    /// </summary>
    void Disconnect();

    #region 读方法
    /// <summary>
    /// 通用读取PLC数据（无类型安全转换）
    /// </summary>
    /// <typeparam name="T">读取的数据类型(bool/byte/short/ushort/int/uint/float/double/string)</typeparam>
    Task<T> ReadAsync<T>(string address);

    /// <summary>
    /// 写入PLC数据
    /// </summary>
    /// <typeparam name="T">写入的数据类型</typeparam>
    Task<bool> WriteAsync<T>(string address, T value);

    /// <summary>
    /// 读取字符串
    /// </summary>
    Task<string> ReadStringAsync(string address, ushort length);

    /// <summary>
    /// 向PLC写入字符串
    /// </summary>
    Task<bool> WriteStringAsync(string address, string value, ushort length);
    #endregion

    #region 批量读写
    /// <summary>
    /// 批量读取PLC数据
    /// </summary>
    Task<byte[]> ReadBytesAsync(string dbBlock, int startAddress, int length);

    /// <summary>
    /// 批量写入PLC数据
    /// </summary>
    Task<bool> WriteBytesAsync(string dbBlock, int startAddress, byte[] data);
    #endregion

}
