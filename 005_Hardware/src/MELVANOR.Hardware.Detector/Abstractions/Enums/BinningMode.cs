namespace MELVANOR.Hardware.Detector.Abstractions.Enums
{
    /// <summary>
    /// 合并模式（Varex）
    /// Binning mode (Varex)
    /// </summary>
    public enum BinningMode
    {
        /// <summary>
        /// 1x1 合并
        /// 1x1 binning
        /// </summary>
        Bin1x1 = 0,

        /// <summary>
        /// 2x2 合并
        /// 2x2 binning
        /// </summary>
        Bin2x2,

        /// <summary>
        /// 4x4 合并
        /// 4x4 binning
        /// </summary>
        Bin4x4
    }
}
