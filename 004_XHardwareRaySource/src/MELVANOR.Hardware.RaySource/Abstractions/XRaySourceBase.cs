using System;
using MELVANOR.Common.Logging.Interfaces;


namespace MELVANOR.Hardware.RaySource.Abstractions
{
    /// <summary>
    /// X射线源基类
    /// X-Ray source base class
    /// </summary>
    public abstract class XRaySourceBase : IXRaySource
    {
        /// <summary>
        /// 射线源名称
        /// Source name
        /// </summary>
        public virtual string SourceName => "Generic X-Ray Source";

        /// <summary>
        /// 是否已释放
        /// Whether disposed
        /// </summary>
        protected bool _isDisposed = false;

        /// <summary>
        /// 是否已初始化
        /// Whether initialized
        /// </summary>
        protected bool _isInitialized = false;

        /// <summary>
        /// 是否已连接
        /// Whether connected
        /// </summary>
        protected bool _isConnected = false;

        /// <summary>
        /// 是否已连接
        /// Whether connected
        /// </summary>
        public virtual bool IsConnected => _isConnected && _isInitialized;

        #region 公共操作 Public Operations
        /// <summary>
        /// 初始化射线源
        /// Initialize X-Ray source
        /// </summary>
        public abstract XRayResult Initialize();

        /// <summary>
        /// 连接PLC变量
        /// Connect PLC variables
        /// </summary>
        public abstract XRayResult ConnectVariables();

        /// <summary>
        /// 开启射线
        /// Turn X-Ray ON
        /// </summary>
        public abstract XRayResult TurnOn();

        /// <summary>
        /// 关闭射线
        /// Turn X-Ray OFF
        /// </summary>
        public abstract XRayResult TurnOff();

        /// <summary>
        /// 完全关闭射线
        /// Completely close X-Ray
        /// </summary>
        public abstract XRayResult CloseOff();

        /// <summary>
        /// 设置电压
        /// Set voltage
        /// </summary>
        public abstract XRayResult SetVoltage(float voltage);

        /// <summary>
        /// 设置电流
        /// Set current
        /// </summary>
        public abstract XRayResult SetCurrent(float current);

        /// <summary>
        /// 设置焦点（微焦点模式）
        /// Set focus (micro-focus mode only)
        /// </summary>
        public abstract XRayResult SetFocus(float focus);
        #endregion

        #region 状态查询 Status Query
        /// <summary>
        /// 读取电压值
        /// Read Voltage Value
        /// </summary>
        public abstract XRayResult ReadVoltage();

        /// <summary>
        /// 读取电流值
        /// Read Current Value
        /// </summary>
        public abstract XRayResult ReadCurrent();

        /// <summary>
        /// 读取系统状态
        /// Read System Status
        /// </summary>
        public abstract XRayResult ReadSystemStatus();

        /// <summary>
        /// 检查错误
        /// Check for Errors
        /// </summary>
        public abstract XRayResult CheckErrors();
        #endregion

        #region 微焦点 Micro-Focus

        /// <summary>
        /// 开启TXI微焦点模式
        /// Turn on TXI micro-focus mode
        /// </summary>
        public abstract XRayResult TxiOn();

        /// <summary>
        /// 关闭TXI微焦点模式
        /// Turn off TXI micro-focus mode
        /// </summary>
        public abstract XRayResult TxiOff();

        #endregion

        #region 自动化流程 Automated Procedures
        /// <summary>
        /// 预热
        /// Warm Up
        /// </summary>
        public abstract XRayResult WarmUp();

        /// <summary>
        /// 训练
        /// Training
        /// </summary>
        public abstract XRayResult Training();

        /// <summary>
        /// 灯丝校准
        /// Filament Calibration
        /// </summary>
        public abstract XRayResult FilamentCalibration();

        /// <summary>
        /// 自动定心
        /// Auto Center
        /// </summary>
        public abstract XRayResult AutoCenter();

        /// <summary>
        /// 设置功率模式
        /// Set Power Mode
        /// </summary>
        public abstract XRayResult SetPowerMode(int mode);
        #endregion

        #region 资源管理 Resource Management
        /// <summary>
        /// 释放资源
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            // Managed cleanup, including CloseOff, runs first. Suppressing the finalizer
            // afterwards keeps Dispose(false) from running again later for an object that is
            // already disposed.
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 释放资源
        /// Dispose resources
        /// </summary>
        /// <param name="disposing">是否正在释放资源 (Whether disposing)</param>
        protected virtual void Dispose(bool disposing)
        {
            // This guard makes disposal idempotent. A second Dispose call, or the finalizer after
            // an explicit Dispose, does nothing, so the base class sends CloseOff at most once per
            // instance.
            if (!_isDisposed)
            {
                // The finalizer path skips hardware shutdown, because objects the source relies on
                // may already have been finalized. CloseOff is attempted only from an explicit
                // Dispose.
                if (disposing)
                {
                    // 确保射线源已关闭
                    // Ensure X-Ray source is closed
                    try
                    {
                        // A source that never completed initialization gets no CloseOff on
                        // dispose.
                        if (_isInitialized)
                        {
                            // 强制完全关闭射线
                            // Force complete X-ray shutdown
                            CloseOff();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Shutdown failures are only written to the console, so Dispose never
                        // throws from CloseOff. A failed CloseOff is not retried, because the
                        // instance is still marked disposed below.
                        Console.WriteLine($"[射线源关闭异常 | X-Ray Source Close Exception] {SourceName}: {ex.Message}");
                    }
                }

                // This is set even when CloseOff failed or when called from the finalizer, so
                // later calls cannot reach the shutdown step.
                _isDisposed = true;
            }
        }

        /// <summary>
        /// 析构函数
        /// Destructor
        /// </summary>
        ~XRaySourceBase()
        {
            // Reached only if Dispose was never called. The instance is marked disposed without
            // sending CloseOff.
            Dispose(disposing: false);
        }
        #endregion
    }
}
