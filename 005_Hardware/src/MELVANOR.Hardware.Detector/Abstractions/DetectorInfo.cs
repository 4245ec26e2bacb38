using System;
using MELVANOR.Hardware.Detector.Abstractions.Enums;

namespace MELVANOR.Hardware.Detector.Abstractions
{
    /// <summary>
    /// 探测器信息
    /// Detector information
    /// </summary>
    public class DetectorInfo
    {
        /// <summary>
        /// 探测器类型
        /// Detector type
        /// </summary>
        public DetectorType Type { get; set; }

        /// <summary>
        /// 型号
        /// Model
        /// </summary>
        public string? Model { get; set; }

        /// <summary>
        /// 序列号
        /// Serial number
        /// </summary>
        public string? SerialNumber { get; set; }

        /// <summary>
        /// 固件版本
        /// Firmware version
        /// </summary>
        public string? FirmwareVersion { get; set; }

        /// <summary>
        /// 最大宽度
        /// Maximum width
        /// </summary>
        public uint MaxWidth { get; set; }

        /// <summary>
        /// 最大高度
        /// Maximum height
        /// </summary>
        public uint MaxHeight { get; set; }

        /// <summary>
        /// 像素大小（微米）
        /// Pixel size (microns)
        /// </summary>
        public double PixelSize { get; set; }

        /// <summary>
        /// 位深度
        /// Bit depth
        /// </summary>
        public int BitDepth { get; set; }
    }
}
