namespace MELVANOR.Hardware.Detector.Config
{
    /// <summary>
    /// Binning 选项（显示名 + 在配置列表中的索引）
    /// Binning option (display name + index in the configured list)
    /// </summary>
    public class BinningOption
    {
        /// <summary>
        /// ConfigLoader passes the entry's position in Detector:Binnings as index, so the same
        /// number also selects the matching image spec.
        /// </summary>
        public BinningOption(string displayName, int index)
        {
            DisplayName = displayName;
            Index = index;
        }

        /// <summary>显示名，如 "2×2" | Display name, e.g. "2×2"</summary>
        public string DisplayName { get; }

        /// <summary>索引（即下发的 Binning 索引）| Index (the binning index applied to the detector)</summary>
        public int Index { get; }
    }
}
