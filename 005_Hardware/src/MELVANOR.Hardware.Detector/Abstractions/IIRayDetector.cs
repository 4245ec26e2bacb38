using System.Threading.Tasks;
using MELVANOR.Hardware.Detector.Abstractions.Enums;

namespace MELVANOR.Hardware.Detector.Abstractions
{
    /// <summary>
    /// iRay 面阵探测器接口
    /// iRay area detector interface
    /// </summary>
    public interface IIRayDetector : IAreaDetector
    {
        /// <summary>
        /// 设置采集模式
        /// Set acquisition mode
        /// </summary>
        /// <param name="mode">采集模式 | Acquisition mode</param>
        /// <returns>设置结果 | Setting result</returns>
        Task<DetectorResult> SetAcquisitionModeAsync(AcquisitionMode mode);

        /// <summary>
        /// 获取当前采集模式
        /// Get current acquisition mode
        /// </summary>
        /// <returns>采集模式 | Acquisition mode</returns>
        AcquisitionMode GetAcquisitionMode();

        /// <summary>
        /// 设置增益
        /// Set gain
        /// </summary>
        /// <param name="gain">增益值 | Gain value</param>
        /// <returns>设置结果 | Setting result</returns>
        Task<DetectorResult> SetGainAsync(double gain);

        /// <summary>
        /// 获取增益
        /// Get gain
        /// </summary>
        /// <returns>增益值（平场时返回 gmax）| Gain value (returns gmax during flat-field)</returns>
        double GetGain();
    }
}
