using MELVANOR.Hardware.Detector.Abstractions;
using MELVANOR.Hardware.Detector.Abstractions.Events;

namespace MELVANOR.Hardware.Detector.Services
{
    /// <summary>
    /// 图像服务接口（处理采集图像的保存和访问）
    /// </summary>
    public interface IImageService
    {
        // ── 图像获取 ──────────────────────────────────────────────────────────────
        /// <summary>最近一张采集图像（采集未开始时为 null）</summary>
        ImageCapturedEventArgs? LatestFrame { get; }

        // ── 图像保存 ──────────────────────────────────────────────────────────────
        /// <summary>
        /// 将原始帧数据保存为 TIFF 文件
        /// </summary>
        Task<DetectorResult> SaveAsTiffAsync(
            ushort[] imageData, int width, int height,
            string filePath);

        /// <summary>
        /// 将原始帧数据保存为 TIFF 文件（自动生成文件名）
        /// </summary>
        Task<DetectorResult> SaveAsTiffAsync(
            ushort[] imageData, int width, int height,
            string saveDirectory, string prefix, int frameNumber);

        /// <summary>
        /// 将最近一帧保存为 TIFF
        /// </summary>
        Task<DetectorResult> SaveLatestFrameAsync(string saveDirectory, string prefix);

        /// <summary>
        /// 获取默认图像保存目录
        /// </summary>
        string GetDefaultSaveDirectory();
    }
}
