namespace MELVANOR.Hardware.RaySource.Abstractions.Enums
{
    /// <summary>
    /// 射线源状态枚举
    /// RaySource status enumeration
    /// </summary>
    public enum RaySourceStatus
    {
        /// <summary>
        /// 不可用 - 射线源未连接或未初始化
        /// Unavailable - Not connected or initialized
        /// </summary>
        Unavailable = -1,

        /// <summary>
        /// 关闭 - 射线源已连接但未开启
        /// Closed - Connected but not enabled
        /// </summary>
        Closed = 0,

        /// <summary>
        /// 开启 - 射线源已开启并正在工作
        /// Opened - Enabled and working
        /// </summary>
        Opened = 1
    }
}
