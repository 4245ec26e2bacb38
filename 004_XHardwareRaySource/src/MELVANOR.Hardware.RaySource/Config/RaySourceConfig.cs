namespace MELVANOR.Hardware.RaySource.Config
{
    /// <summary>
    /// 射线源配置类
    /// X-ray source configuration class
    /// 统一管理所有类型射线源的配置参数
    /// </summary>
    public class RaySourceConfig
    {
        /// <summary>
        /// 射线源类型
        /// X-ray source type
        /// </summary>
        public string SourceType { get; set; } = "Comet225";

        /// <summary>
        /// 宿主进程 EXE 路径
        /// Path to the host subprocess EXE
        /// </summary>
        public string HostExePath { get; set; }

        /// <summary>
        /// PLC IP地址
        /// PLC IP address
        /// </summary>
        public string PlcIpAddress { get; set; } = "192.168.12.10";

        /// <summary>
        /// PLC端口号
        /// PLC port number
        /// </summary>
        public int PlcPort { get; set; } = 11159;

        /// <summary>
        /// 站点编号
        /// Station number
        /// </summary>
        public int StationNumber { get; set; } = 1;

        /// <summary>
        /// 端口号
        /// Port number
        /// </summary>
        public int PortNumber { get; set; } = 11;

        /// <summary>
        /// CPU名称
        /// CPU name
        /// </summary>
        public string CpuName { get; set; } = "cpu";

        /// <summary>
        /// 连接超时时间（毫秒）
        /// Connection timeout (ms)
        /// </summary>
        public int ConnectionTimeout { get; set; } = 5000;

        /// <summary>
        /// 最小电压值（kV - 千伏）
        /// Minimum voltage value (kV - kilovolts)
        /// </summary>
        public float MinVoltage { get; set; } = 20;

        /// <summary>
        /// 最大电压值（kV - 千伏）
        /// Maximum voltage value (kV - kilovolts)
        /// </summary>
        public float MaxVoltage { get; set; } = 225;

        /// <summary>
        /// 最小电流值（μA - 微安）
        /// Minimum current value (μA - microamperes)
        /// </summary>
        public float MinCurrent { get; set; } = 10;

        /// <summary>
        /// 最大电流值（μA - 微安）
        /// Maximum current value (μA - microamperes)
        /// </summary>
        public float MaxCurrent { get; set; } = 1000;

        /// <summary>
        /// Advance软件路径（用于拉起Advance软件）
        /// Advance software path (used to launch Advance software)
        /// </summary>
        public string AdvanceExePath { get; set; } = @"C:\Program Files (x86)\Feinfocus\FXEControl_3.1.1.65\FXEControl.exe";

        /// <summary>
        /// 初始化超时时间（毫秒）
        /// Initialization timeout (ms)
        /// </summary>
        public int InitializationTimeout { get; set; } = 30000;

        /// <summary>
        /// 预热超时时间（毫秒）
        /// Warm-up timeout (ms)
        /// </summary>
        public int WarmUpTimeout { get; set; } = 300000;

        /// <summary>
        /// 启动超时时间（毫秒）
        /// Startup timeout (ms)
        /// </summary>
        public int StartUpTimeout { get; set; } = 180000;

        /// <summary>
        /// 自动定心超时时间（毫秒）
        /// Auto center timeout (ms)
        /// </summary>
        public int AutoCenterTimeout { get; set; } = 120000;

        /// <summary>
        /// 灯丝调整超时时间（毫秒）
        /// Filament adjust timeout (ms)
        /// </summary>
        public int FilamentAdjustTimeout { get; set; } = 120000;

        /// <summary>
        /// 通用操作超时时间（毫秒）
        /// General operation timeout (ms)
        /// </summary>
        public int GeneralOperationTimeout { get; set; } = 10000;

        /// <summary>
        /// 设备序列号
        /// Device serial number
        /// </summary>
        public string SerialNumber { get; set; } = "";

        /// <summary>
        /// 灯丝寿命阈值
        /// Filament lifetime threshold
        /// </summary>
        public int TotalLifeThreshold { get; set; } = 1000;

        /// <summary>
        /// 验证配置的有效性
        /// Validate configuration validity
        /// </summary>
        public (bool IsValid, string ErrorMessage) Validate()
        {
            // Only presence is checked, not address format, so a whitespace-only value fails but
            // any other text passes.
            if (string.IsNullOrWhiteSpace(PlcIpAddress))
                return (false, "PLC IP地址不能为空");

            // The valid range is 1 to 65535 inclusive, so 0 and negative ports are rejected.
            if (PlcPort <= 0 || PlcPort > 65535)
                return (false, "PLC端口号必须在1-65535之间");

            // Equal limits are rejected, and negative values are not checked. The defaults pass
            // because 20 kV is less than 225 kV.
            if (MinVoltage >= MaxVoltage)
                return (false, "最小电压必须小于最大电压");

            // Same rule as voltage. The defaults of 10 µA and 1000 µA pass.
            if (MinCurrent >= MaxCurrent)
                return (false, "最小电流必须小于最大电流");

            // Of the timeouts, only this one is validated. The others, and StationNumber,
            // PortNumber and the paths, are accepted as they are. Checks run in this order and
            // return at the first failure.
            if (ConnectionTimeout <= 0)
                return (false, "连接超时时间必须大于0");

            // On success ErrorMessage is null, not an empty string.
            return (true, null);
        }
    }
}
