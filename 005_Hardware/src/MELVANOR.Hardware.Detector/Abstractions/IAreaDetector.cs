using System;
using System.Threading;
using System.Threading.Tasks;
using MELVANOR.Hardware.Detector.Abstractions.Enums;

namespace MELVANOR.Hardware.Detector.Abstractions
{
    /// <summary>
    /// 平板探测器公共接口
    /// Common interface for area detectors
    /// </summary>
    public interface IAreaDetector : IDisposable
    {
        /// <summary>
        /// 探测器状态
        /// Detector status
        /// </summary>
        DetectorStatus Status { get; }

        /// <summary>
        /// 探测器类型
        /// Detector type
        /// </summary>
        DetectorType Type { get; }

        /// <summary>
        /// 初始化探测器（异步）
        /// Initialize detector (async)
        /// </summary>
        /// <param name="cancellationToken">取消令牌 | Cancellation token</param>
        /// <returns>初始化结果 | Initialization result</returns>
        Task<DetectorResult> InitializeAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// 启动连续采集（异步）
        /// Start continuous acquisition (async)
        /// </summary>
        /// <param name="cancellationToken">取消令牌 | Cancellation token</param>
        /// <returns>启动结果 | Start result</returns>
        Task<DetectorResult> StartAcquisitionAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// 停止采集（异步）
        /// Stop acquisition (async)
        /// </summary>
        /// <param name="cancellationToken">取消令牌 | Cancellation token</param>
        /// <returns>停止结果 | Stop result</returns>
        Task<DetectorResult> StopAcquisitionAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// 单帧采集（异步）
        /// Single frame acquisition (async)
        /// </summary>
        /// <param name="cancellationToken">取消令牌 | Cancellation token</param>
        /// <returns>采集结果 | Acquisition result</returns>
        Task<DetectorResult> AcquireSingleFrameAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// 暗场校正（异步）
        /// Dark correction (async)
        /// </summary>
        /// <param name="frameCount">帧数 | Frame count</param>
        /// <param name="cancellationToken">取消令牌 | Cancellation token</param>
        /// <returns>校正结果 | Correction result</returns>
        Task<DetectorResult> DarkCorrectionAsync(int frameCount, CancellationToken cancellationToken = default);

        /// <summary>
        /// 增益校正（异步）
        /// Gain correction (async)
        /// </summary>
        /// <param name="frameCount">帧数 | Frame count</param>
        /// <param name="cancellationToken">取消令牌 | Cancellation token</param>
        /// <returns>校正结果 | Correction result</returns>
        Task<DetectorResult> GainCorrectionAsync(int frameCount, CancellationToken cancellationToken = default);

        /// <summary>
        /// 自动校正（异步）
        /// Auto correction (async)
        /// </summary>
        /// <param name="frameCount">帧数 | Frame count</param>
        /// <param name="cancellationToken">取消令牌 | Cancellation token</param>
        /// <returns>校正结果 | Correction result</returns>
        Task<DetectorResult> AutoCorrectionAsync(int frameCount, CancellationToken cancellationToken = default);

        /// <summary>
        /// 坏像素校正（异步）
        /// Bad pixel correction (async)
        /// </summary>
        /// <param name="cancellationToken">取消令牌 | Cancellation token</param>
        /// <returns>校正结果 | Correction result</returns>
        Task<DetectorResult> BadPixelCorrectionAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// 获取探测器详细信息
        /// Get detector detailed information
        /// </summary>
        /// <returns>探测器信息 | Detector information</returns>
        DetectorInfo GetInfo();
    }
}
