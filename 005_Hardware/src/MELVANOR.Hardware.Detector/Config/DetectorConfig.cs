using System.Collections.Generic;
using MELVANOR.Hardware.Detector.Abstractions.Enums;

namespace MELVANOR.Hardware.Detector.Config
{
    /// <summary>
    /// 探测器配置（由 ConfigLoader 从 App.config 加载）
    /// Detector configuration (loaded from App.config by ConfigLoader)
    /// </summary>
    public class DetectorConfig
    {
        /// <summary>探测器类型 | Detector type</summary>
        public DetectorType Type { get; set; }

        /// <summary>探测器型号 | Detector model</summary>
        public string Model { get; set; } = "";

        /// <summary>图像保存路径（空则使用程序目录下的 Images）| Image save path (empty: Images under the program folder)</summary>
        public string SavePath { get; set; } = "";

        /// <summary>
        /// These lists are filled by ConfigLoader. Binnings and ImageSpecs are kept index-aligned,
        /// one spec per binning.
        /// </summary>
        internal List<BinningOption> Binnings { get; } = new List<BinningOption>();
        internal List<BinningImageSpec> ImageSpecs { get; } = new List<BinningImageSpec>();
        internal List<int> PgaValues { get; } = new List<int>();

        /// <summary>支持的 Binning 列表 | Supported binnings</summary>
        public List<BinningOption> GetSupportedBinnings() => Binnings;

        /// <summary>支持的 PGA（增益）值 | Supported PGA (gain) values</summary>
        public List<int> GetSupportedPgaValues() => PgaValues;

        /// <summary>指定 Binning 索引的图像规格，索引无效时为 null | Image spec of a binning index, null when out of range</summary>
        public BinningImageSpec? GetImageSpec(int binningIndex) =>
            binningIndex >= 0 && binningIndex < ImageSpecs.Count ? ImageSpecs[binningIndex] : null;

        /// <summary>指定 Binning 索引的最大帧率（未配置时 15 fps）| Max frame rate of a binning index (15 fps when not configured)</summary>
        public decimal GetMaxFrameRate(int binningIndex) => GetImageSpec(binningIndex)?.MaxFrameRate ?? 15m;
    }
}
