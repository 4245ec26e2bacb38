using System;
using System.Threading.Tasks;
using MELVANOR.Hardware.RaySource.Abstractions;
using MELVANOR.Hardware.RaySource.Abstractions.Enums;

namespace MELVANOR.Hardware.RaySource.Services
{
    /// <summary>
    /// X射线源服务接口
    /// </summary>
    public interface IRaySourceService : IDisposable
    {
        /// <summary>
        /// 当前X射线源设备
        /// </summary>
        IXRaySource CurrentSource { get; }

        /// <summary>
        /// 设备是否已初始化
        /// </summary>
        bool IsInitialized { get; }

        /// <summary>
        /// 设备是否已连接
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// X射线是否已开启
        /// </summary>
        bool IsXRayOn { get; }

        /// <summary>
        /// 当前状态
        /// </summary>
        RaySourceStatus CurrentStatus { get; }

        /// <summary>
        /// 初始化设备
        /// </summary>
        XRayResult Initialize();

        /// <summary>
        /// 连接设备
        /// </summary>
        XRayResult ConnectVariables();

        /// <summary>
        /// 断开设备连接
        /// </summary>
        XRayResult Disconnect();

        /// <summary>
        /// 开启X射线
        /// </summary>
        XRayResult TurnOn();

        /// <summary>
        /// 关闭X射线
        /// </summary>
        XRayResult TurnOff();

        /// <summary>
        /// 紧急停止
        /// </summary>
        XRayResult EmergencyShutdown();

        /// <summary>
        /// 设置管电压
        /// </summary>
        XRayResult SetVoltage(float voltage);

        /// <summary>
        /// 设置管电流
        /// </summary>
        XRayResult SetCurrent(float current);

        /// <summary>
        /// 读取当前管电压
        /// </summary>
        XRayResult ReadVoltage();

        /// <summary>
        /// 读取当前管电流
        /// </summary>
        XRayResult ReadCurrent();

        /// <summary>
        /// 读取系统状态
        /// </summary>
        XRayResult ReadSystemStatus();

        /// <summary>
        /// 检查错误
        /// </summary>
        XRayResult CheckErrors();

        /// <summary>
        /// 清除错误
        /// </summary>
        XRayResult ClearErrors();

        /// <summary>
        /// TXI开启操作
        /// </summary>
        XRayResult TxiOn();

        /// <summary>
        /// TXI关闭操作
        /// </summary>
        XRayResult TxiOff();

        /// <summary>
        /// 预热
        /// </summary>
        XRayResult WarmUp();

        /// <summary>
        /// 系统调试
        /// </summary>
        XRayResult Training();

        /// <summary>
        /// 灯丝校准
        /// </summary>
        XRayResult FilamentCalibration();

        /// <summary>
        /// 自动对中
        /// </summary>
        XRayResult AutoCenter();

        /// <summary>
        /// 设置功率模式
        /// </summary>
        XRayResult SetPowerMode(int mode);

        /// <summary>
        /// 初始化并连接设备（异步）
        /// </summary>
        Task<XRayResult> InitializeAndConnectAsync();
    }

    /// <summary>
    /// Lists the four maintenance procedures that IRaySourceService also exposes as methods of the
    /// same names: WarmUp, Training, FilamentCalibration and AutoCenter. The members have no
    /// explicit values, so they are numbered 0 to 3 in declaration order. Inserting or reordering a
    /// member changes those numbers for any code that stores or compares them as integers.
    /// </summary>
    public enum OperationType
    {
        /// <summary>
        /// Value 0, which is also what an unassigned OperationType field holds.
        /// </summary>
        WarmUp,
        Training,
        FilamentCalibration,
        /// <summary>
        /// Value 3. A member appended after this one gets 4 and leaves the existing values
        /// unchanged.
        /// </summary>
        AutoCenter
    }
}
