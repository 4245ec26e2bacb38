namespace MELVANOR.Hardware.Detector.Abstractions.Enums
{
    /// <summary>
    /// 探测器状态
    /// Detector status
    /// </summary>
    public enum DetectorStatus
    {
        /// <summary>
        /// 未初始化
        /// Uninitialized
        /// </summary>
        Uninitialized,

        /// <summary>
        /// 初始化中
        /// Initializing
        /// </summary>
        Initializing,

        /// <summary>
        /// 就绪
        /// Ready
        /// </summary>
        Ready,

        /// <summary>
        /// 采集中
        /// Acquiring
        /// </summary>
        Acquiring,

        /// <summary>
        /// 校正中
        /// Correcting
        /// </summary>
        Correcting,

        /// <summary>
        /// 错误
        /// Error
        /// </summary>
        Error,

        /// <summary>
        /// 未连接（服务中无探测器实例）
        /// Disconnected (no detector instance in the service)
        /// </summary>
        Disconnected
    }
}
