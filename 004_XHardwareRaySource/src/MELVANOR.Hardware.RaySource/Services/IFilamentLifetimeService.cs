namespace MELVANOR.Hardware.RaySource.Services
{
    /// <summary>
    /// 灯丝寿命服务接口
    /// Filament lifetime service interface
    /// </summary>
    public interface IFilamentLifetimeService
    {
        /// <summary>
        /// 是否已初始化
        /// Whether service is initialized
        /// </summary>
        bool IsInitialized { get; }

        /// <summary>
        /// 灯丝是否已开启
        /// Whether filament is currently on
        /// </summary>
        bool IsFilamentOn { get; }

        /// <summary>
        /// 初始化寿命服务
        /// Initialize lifetime service
        /// </summary>
        bool Initialize();

        /// <summary>
        /// 灯丝开启时调用：开始计时
        /// Call when filament turns ON: start timing
        /// </summary>
        bool StartFilamentUsage();

        /// <summary>
        /// 灯丝关闭时调用：停止计时
        /// Call when filament turns OFF: stop timing
        /// </summary>
        bool StopFilamentUsage();

        /// <summary>
        /// 获取累计总寿命（秒）
        /// Get total accumulated lifetime (seconds)
        /// </summary>
        double GetTotalLifeSeconds();

        /// <summary>
        /// 获取当前累计总寿命，已开启时包含当前单次计时
        /// Get current total lifetime including current in-progress session if ON
        /// </summary>
        double GetCurrentTotalLifeSeconds();

        /// <summary>
        /// 获取寿命阈值（秒），超过该值触发警告
        /// Get lifetime threshold (seconds), triggers warning when exceeded
        /// </summary>
        double GetThresholdSeconds();

        /// <summary>
        /// 获取寿命百分比（0.0 ~ 100.0+），阈值为 0 时返回 0
        /// Get lifetime percentage (0.0 ~ 100.0+), 0 when threshold is zero
        /// </summary>
        double GetLifetimePercentage();

        /// <summary>
        /// 判断是否应显示寿命预警（占比> 80%）
        /// Whether lifetime warning should be displayed (percentage > 80%)
        /// </summary>
        bool ShouldShowLifetimeWarning();
    }
}
