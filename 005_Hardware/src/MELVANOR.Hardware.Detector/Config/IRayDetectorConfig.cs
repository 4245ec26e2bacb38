using MELVANOR.Hardware.Detector.Abstractions.Enums;

namespace MELVANOR.Hardware.Detector.Config
{
    /// <summary>
    /// iRay 探测器配置
    /// iRay detector configuration
    /// </summary>
    public class IRayDetectorConfig : DetectorConfig
    {
        /// <summary>采集模式 | Acquisition mode</summary>
        public AcquisitionMode AcquisitionMode { get; set; } = AcquisitionMode.Continuous;

        /// <summary>默认增益 | Default gain</summary>
        public double DefaultGain { get; set; } = 1.0;
    }
}
