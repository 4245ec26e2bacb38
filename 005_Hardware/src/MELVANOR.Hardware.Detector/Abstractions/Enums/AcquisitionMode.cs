namespace MELVANOR.Hardware.Detector.Abstractions.Enums
{
    /// <summary>
    /// 采集模式
    /// Acquisition mode
    /// </summary>
    public enum AcquisitionMode
    {
        /// <summary>
        /// 连续采集
        /// Continuous acquisition
        /// </summary>
        Continuous,

        /// <summary>
        /// 单帧采集
        /// Single frame acquisition
        /// </summary>
        SingleFrame
    }
}
