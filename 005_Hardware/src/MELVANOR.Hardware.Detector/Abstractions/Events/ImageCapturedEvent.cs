using System;
using Prism.Events;

namespace MELVANOR.Hardware.Detector.Abstractions.Events
{
    /// <summary>
    /// 图像捕获事件参数
    /// Image captured event arguments
    /// </summary>
    public class ImageCapturedEventArgs : EventArgs
    {
        /// <summary>
        /// 图像数据
        /// Image data
        /// </summary>
        public ushort[] ImageData { get; set; } = null!;

        /// <summary>
        /// 图像宽度
        /// Image width
        /// </summary>
        public uint Width { get; set; }

        /// <summary>
        /// 图像高度
        /// Image height
        /// </summary>
        public uint Height { get; set; }

        /// <summary>
        /// 帧编号
        /// Frame number
        /// </summary>
        public int FrameNumber { get; set; }

        /// <summary>
        /// 图像保存路径
        /// Image save path
        /// </summary>
        public string SavePath { get; set; } = null!;

        /// <summary>
        /// 曝光时间（毫秒）
        /// Exposure time (milliseconds)
        /// </summary>
        public uint ExposureTime { get; set; }

        /// <summary>
        /// 拍摄时间
        /// Capture time
        /// </summary>
        public DateTime CaptureTime { get; set; }
    }

    /// <summary>
    /// 图像捕获事件
    /// Image captured event
    /// </summary>
    public class ImageCapturedEvent : PubSubEvent<ImageCapturedEventArgs>
    {
    }
}
