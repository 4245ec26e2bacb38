using System.Threading.Tasks;
using MELVANOR.Hardware.Detector.Abstractions.Enums;

namespace MELVANOR.Hardware.Detector.Abstractions
{
    /// <summary>
    /// Varex 面阵探测器接口
    /// Varex area detector interface
    /// </summary>
    public interface IVarexDetector : IAreaDetector
    {
        /// <summary>
        /// 设置合并模式
        /// Set binning mode
        /// </summary>
        /// <param name="mode">合并模式 | Binning mode</param>
        /// <returns>设置结果 | Setting result</returns>
        Task<DetectorResult> SetBinningModeAsync(BinningMode mode);

        /// <summary>
        /// 获取当前合并模式
        /// Get current binning mode
        /// </summary>
        /// <returns>合并模式 | Binning mode</returns>
        BinningMode GetBinningMode();

        /// <summary>
        /// 设置增益模式
        /// Set gain mode
        /// </summary>
        /// <param name="mode">增益模式 | Gain mode</param>
        /// <returns>设置结果 | Setting result</returns>
        Task<DetectorResult> SetGainModeAsync(GainMode mode);

        /// <summary>
        /// 获取当前增益模式
        /// Get current gain mode
        /// </summary>
        /// <returns>增益模式 | Gain mode</returns>
        GainMode GetGainMode();

        /// <summary>
        /// 设置曝光时间
        /// Set exposure time
        /// </summary>
        /// <param name="milliseconds">曝光时间（毫秒）| Exposure time in milliseconds</param>
        /// <returns>设置结果 | Setting result</returns>
        Task<DetectorResult> SetExposureTimeAsync(uint milliseconds);

        /// <summary>
        /// 获取曝光时间
        /// Get exposure time
        /// </summary>
        /// <returns>曝光时间（毫秒）| Exposure time in milliseconds</returns>
        uint GetExposureTime();

        /// <summary>
        /// 设置 ROI（感兴趣区域）
        /// Set ROI (Region of Interest)
        /// </summary>
        /// <param name="x">X 坐标 | X coordinate</param>
        /// <param name="y">Y 坐标 | Y coordinate</param>
        /// <param name="width">宽度 | Width</param>
        /// <param name="height">高度 | Height</param>
        /// <returns>设置结果 | Setting result</returns>
        Task<DetectorResult> SetROIAsync(uint x, uint y, uint width, uint height);

        /// <summary>
        /// 获取当前 ROI
        /// Get current ROI
        /// </summary>
        /// <returns>ROI 区域（x, y, width, height）| ROI region (x, y, width, height)</returns>
        (uint x, uint y, uint width, uint height) GetROI();
    }
}
