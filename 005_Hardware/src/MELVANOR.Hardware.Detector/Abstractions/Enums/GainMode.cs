namespace MELVANOR.Hardware.Detector.Abstractions.Enums
{
    /// <summary>
    /// 增益模式（Varex）
    /// Gain mode (Varex)
    /// </summary>
    public enum GainMode
    {
        /// <summary>
        /// 低增益
        /// Low gain
        /// </summary>
        Low,

        /// <summary>
        /// 高增益
        /// High gain
        /// </summary>
        High
    }
}
