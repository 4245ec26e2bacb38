namespace MELVANOR.Hardware.PLC.Configs
{
    /// <summary>
    /// PLC配置类，用于存储西门子PLC连接相关的参数信息
    /// PLC configuration class, used to store Siemens PLC connection related parameter information
    /// </summary>
    public class PlcConfig
    {
        /// <summary>
        /// PLC IP地址 | PLC IP address
        /// </summary>
        public string IpAddress { get; set; } = "127.0.0.1";

        /// <summary>
        /// PLC端口号 | PLC port number
        /// </summary>
        public int Port { get; set; } = 502;

        /// <summary>
        /// PLC机架号 | PLC rack number
        /// </summary>
        public short Rack { get; set; } = 0;

        /// <summary>
        /// PLC插槽号 | PLC slot number
        /// </summary>
        public short Slot { get; set; } = 1;

        /// <summary>
        /// PLC型号 | PLC type
        /// </summary>
        public PlcType PlcType { get; set; } = PlcType.S1200;

        /// <summary>
        /// 批量读取的 DB 块名称，例如 "DB1"
        /// Bulk read DB block name, e.g., "DB1"
        /// </summary>
        public string ReadDbBlock { get; set; } = "DB1";

        /// <summary>
        /// 批量读取的起始偏移量 | Bulk read start offset
        /// </summary>
        public int ReadStartAddress { get; set; } = 0;

        /// <summary>
        /// 批量读取的长度（字节） | Bulk read length (bytes)
        /// </summary>
        public int ReadLength { get; set; } = 100;

        /// <summary>
        /// 批量读取的轮询间隔（毫秒） | Bulk read polling interval (milliseconds)
        /// </summary>
        public int BulkReadIntervalMs { get; set; } = 100;

        /// <summary>
        /// 连接超时时间（毫秒） | Connection timeout (milliseconds)
        /// </summary>
        public int ConnectTimeoutMs { get; set; } = 3000;

        /// <summary>
        /// 读取超时时间（毫秒） | Read timeout (milliseconds)
        /// </summary>
        public int ReadTimeoutMs { get; set; } = 3000;

        /// <summary>
        /// 写入超时时间（毫秒） | Write timeout (milliseconds)
        /// </summary>
        public int WriteTimeoutMs { get; set; } = 3000;
        public bool bReConnect { get; set; } = false;
    }
}
