using System.ComponentModel;
using System.Threading.Tasks;
using MELVANOR.Hardware.PLC.Configs;
using MELVANOR.Hardware.PLC.Helpers;
using MELVANOR.Hardware.PLC.Models;

namespace MELVANOR.Hardware.Plc.Abstractions;

/// <summary>
/// PLC服务接口（全局 PLC 连接管理）
/// </summary>
public interface IPlcService : INotifyPropertyChanged
{
    /// <summary>
    /// 是否已连接
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// 状态文本
    /// </summary>
    string StatusText { get; }

    /// <summary>
    /// 初始化并连接 PLC
    /// </summary>
    Task<bool> InitializeAsync(PlcConfig config);

    /// <summary>
    /// 加载从站 XML 信号定义
    /// </summary>
    void LoadSignalDefinitions(string xmlFilePath);

    /// <summary>
    /// 按名称查找信号条目（用于启动时构建 SignalGroup 缓存）
    /// </summary>
    SignalEntry? FindSignal(string signalName);

    /// <summary>
    /// 获取当前 PLC 数据缓存快照
    /// </summary>
    PlcDataBlock? GetCacheSnapshot();

    /// <summary>
    /// 释放资源
    /// </summary>
    void Dispose();
}

/// <summary>
/// 信号数据服务接口（支持抽象/单元测试 Mock）
/// </summary>
public interface ISignalDataService
{
    /// <summary>
    /// 按名称获取值
    /// </summary>
    object? GetValueByName(string signalName);

    /// <summary>
    /// 按名称获取强类型值
    /// </summary>
    T? GetValueByName<T>(string signalName);

    /// <summary>
    /// 入队写入（异步，置 Delay_Time）
    /// </summary>
    bool EnqueueWrite(string signalName, object value);

    /// <summary>
    /// 直接写入并验证（同步，用于 PLC 握手）
    /// </summary>
    Task<bool> WriteDirectWithVerify(string signalName, object value);
}
