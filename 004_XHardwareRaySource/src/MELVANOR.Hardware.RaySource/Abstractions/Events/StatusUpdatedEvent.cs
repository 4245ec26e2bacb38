using System;
using Prism.Events;

namespace MELVANOR.Hardware.RaySource.Abstractions.Events
{
    /// <summary>
    /// 系统状态数据
    /// System status data
    /// </summary>
    public class SystemStatusData
    {
        /// <summary>
        /// 设定的电压值
        /// Set voltage value
        /// </summary>
        public float SetVoltage { get; set; }

        /// <summary>
        /// 实际电压值
        /// Actual voltage value
        /// </summary>
        public float ActualVoltage { get; set; }

        /// <summary>
        /// 设定的电流值
        /// Set current value
        /// </summary>
        public float SetCurrent { get; set; }

        /// <summary>
        /// 实际电流值
        /// Actual current value
        /// </summary>
        public float ActualCurrent { get; set; }

        /// <summary>
        /// X射线开启状态
        /// X-Ray ON status
        /// </summary>
        public bool IsXRayOn { get; set; }

        /// <summary>
        /// 预热状态
        /// Warm-up status
        /// </summary>
        public string WarmUpStatus { get; set; }

        /// <summary>
        /// 真空状态
        /// Vacuum status
        /// </summary>
        public string VacuumStatus { get; set; }

        /// <summary>
        /// 启动状态
        /// StartUp status
        /// </summary>
        public string StartUpStatus { get; set; }

        /// <summary>
        /// 自动定心状态
        /// Auto center status
        /// </summary>
        public string AutoCenterStatus { get; set; }

        /// <summary>
        /// 灯丝调整状态
        /// Filament adjust status
        /// </summary>
        public string FilamentAdjustStatus { get; set; }

        /// <summary>
        /// 联锁状态
        /// Interlock status
        /// </summary>
        public bool IsInterlockActive { get; set; }

        /// <summary>
        /// 看门狗状态
        /// Watchdog status
        /// </summary>
        public string WatchdogStatus { get; set; }

        /// <summary>
        /// 功率模式
        /// Power mode
        /// </summary>
        public string PowerMode { get; set; }

        /// <summary>
        /// TXI状态
        /// TXI status
        /// </summary>
        public string TxiStatus { get; set; }

        /// <summary>
        /// 状态时间戳
        /// Status timestamp
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// 状态更新事件（PubSubEvent<SystemStatusData>）
    /// Status updated event (PubSubEvent<SystemStatusData>)
    /// </summary>
    public class StatusUpdatedEvent : PubSubEvent<SystemStatusData>
    {
    }
}
