namespace MELVANOR.Hardware.Detector.Abstractions.Enums
{
    /// <summary>
    /// 探测器类型
    /// Detector type
    /// </summary>
    public enum DetectorType
    {
        /// <summary>
        /// Varex 探测器
        /// Varex detector
        /// </summary>
        Varex,

        /// <summary>
        /// iRay 探测器
        /// iRay detector
        /// </summary>
        IRay,

        /// <summary>
        /// 浜滃腑鍏変笢浜芥牸 Hamamatsu 浜ょ洿鍣ㄧ被鍨嬶細K12487-30S
        /// Hamamatsu detector, model: K12487-30S
        /// </summary>
        Hamamatsu,
    }
}
