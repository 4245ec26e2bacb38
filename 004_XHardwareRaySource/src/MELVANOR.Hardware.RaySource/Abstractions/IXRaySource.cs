using System;

namespace MELVANOR.Hardware.RaySource.Abstractions
{
    /// <summary>
    /// X射线源接口
    /// X-Ray source interface
    /// 定义所有X射线源的通用操作
    /// </summary>
    public interface IXRaySource : IDisposable
    {
        /// <summary>
        /// X射线源是否已连接
        /// Whether X-ray source is connected
        /// </summary>
        bool IsConnected { get; }
        #region 公共操作 Public Operations
        /// <summary>
        /// 初始化射线源
        /// Initialize X-Ray source
        /// </summary>
        XRayResult Initialize();

        /// <summary>
        /// 连接PLC变量
        /// Connect PLC variables
        /// </summary>
        XRayResult ConnectVariables();

        /// <summary>
        /// 开启射线
        /// Turn X-Ray ON
        /// </summary>
        XRayResult TurnOn();

        /// <summary>
        /// 关闭射线
        /// Turn X-Ray OFF
        /// </summary>
        XRayResult TurnOff();

        /// <summary>
        /// 完全关闭射线
        /// Completely close X-Ray
        /// </summary>
        XRayResult CloseOff();

        /// <summary>
        /// 设置电压
        /// Set voltage
        /// </summary>
        /// <param name="voltage">电压值 (kV, 千伏)</param>
        XRayResult SetVoltage(float voltage);

        /// <summary>
        /// 设置电流
        /// Set current
        /// </summary>
        XRayResult SetCurrent(float current);

        /// <summary>
        /// 设置焦点（微焦点模式）
        /// Set focus (micro-focus mode only)
        /// </summary>
        XRayResult SetFocus(float focus);

        /// <summary>
        /// 读取电压
        /// Read Voltage
        /// </summary>
        XRayResult ReadVoltage();

        /// <summary>
        /// 读取电流
        /// Read Current
        /// </summary>
        XRayResult ReadCurrent();

        /// <summary>
        /// 读取系统状态
        /// Read System Status
        /// </summary>
        XRayResult ReadSystemStatus();

        /// <summary>
        /// 检查错误
        /// Check for Errors
        /// </summary>
        XRayResult CheckErrors();

        /// <summary>
        /// 开启TXI微焦点模式
        /// Turn on TXI micro-focus mode
        /// </summary>
        XRayResult TxiOn();

        /// <summary>
        /// 关闭TXI微焦点模式
        /// Turn off TXI micro-focus mode
        /// </summary>
        XRayResult TxiOff();

        /// <summary>
        /// 预热
        /// Warm Up
        /// </summary>
        XRayResult WarmUp();

        /// <summary>
        /// 训练
        /// Training
        /// </summary>
        XRayResult Training();

        /// <summary>
        /// 灯丝校准
        /// Filament Calibration
        /// </summary>
        XRayResult FilamentCalibration();

        /// <summary>
        /// 自动定心
        /// Auto Center
        /// </summary>
        XRayResult AutoCenter();

        /// <summary>
        /// 设置功率模式
        /// Set Power Mode
        /// </summary>
        XRayResult SetPowerMode(int mode);
        #endregion
    }
}
