namespace MELVANOR.Hardware.Detector.Abstractions.Enums
{
    /// <summary>
    /// 校正类型
    /// Correction type
    /// </summary>
    public enum CorrectionType
    {
        /// <summary>
        /// 暗场校正
        /// Dark correction
        /// </summary>
        Dark,

        /// <summary>
        /// 增益校正
        /// Gain correction
        /// </summary>
        Gain,

        /// <summary>
        /// 自动校正
        /// Auto correction
        /// </summary>
        Auto,

        /// <summary>
        /// 坏像素校正
        /// Bad pixel correction
        /// </summary>
        BadPixel
    }
}
