/*
 * Describes the operations a detector backend must offer: connection lifecycle, continuous and
 * single-frame acquisition, calibration, applying and saving parameters, and status and
 * configuration queries. Every async operation returns a DetectorResult for the caller to check,
 * and the optional CancellationToken parameters default to none. Status, Type and IsConnected
 * expose the current state without any call into the hardware.
 */
using MELVANOR.Hardware.Detector.Abstractions;
using MELVANOR.Hardware.Detector.Abstractions.Enums;
using MELVANOR.Hardware.Detector.Config;

namespace MELVANOR.Hardware.Detector.Services
{
    /// <summary>
    /// 探测器服务抽象接口。
    /// </summary>
    public interface IDetectorService
    {
        // ── 状态 ─────────────────────────────────────────────────────────────────
        /// <summary>当前状态</summary>
        DetectorStatus Status { get; }

        /// <summary>探测器类型（未初始化时为 null）</summary>
        DetectorType? Type { get; }

        /// <summary>是否已连接</summary>
        bool IsConnected { get; }

        // ── 生命周期 ──────────────────────────────────────────────────────────────
        Task<DetectorResult> InitializeAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Unlike InitializeAsync, this takes no CancellationToken, so a caller cannot cancel a
        /// disconnect.
        /// </summary>
        Task<DetectorResult> DisconnectAsync();

        // ── 采集控制 ──────────────────────────────────────────────────────────────
        Task<DetectorResult> StartAcquisitionAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// StartAcquisitionAsync and StopAcquisitionAsync bracket continuous acquisition, and each
        /// reports its own DetectorResult.
        /// </summary>
        Task<DetectorResult> StopAcquisitionAsync(CancellationToken cancellationToken = default);
        Task<DetectorResult> AcquireSingleFrameAsync(CancellationToken cancellationToken = default);

        // ── 参数校正和设置 ────────────────────────────────────────────────────────
        /// <summary>
        /// 执行暗校正（采集暗场帧计算偏移图）。
        /// </summary>
        Task<DetectorResult> DarkCorrectionAsync(
            int frameCount = 10,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// 执行增益校正。
        /// </summary>
        Task<DetectorResult> GainCorrectionAsync(
            int frameCount = 10,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// 执行坏点校正。
        /// </summary>
        Task<DetectorResult> BadPixelCorrectionAsync(
            CancellationToken cancellationToken = default);

        /// <summary>
        /// 一键校正（依次执行暗校正、增益校正、坏点校正）。
        /// </summary>
        Task<DetectorResult> AutoCorrectionAsync(
            int frameCount = 10,
            CancellationToken cancellationToken = default);

        // ── 参数应用和保存 ────────────────────────────────────────────────────────
        Task<DetectorResult> ApplyParametersAsync(
            int binningIndex,
            int pga,
            decimal frameRate,
            CancellationToken cancellationToken = default);
        /// <summary>
        /// This is synchronous and returns nothing, so failures are not reported as a
        /// DetectorResult. It also takes avgFrames, which ApplyParametersAsync does not.
        /// </summary>
        void SaveParameters(int binningIndex, int pga, decimal frameRate, int avgFrames);

        // ── 信息查询 ──────────────────────────────────────────────────────────────
        DetectorInfo GetInfo();
        /// <summary>
        /// This returns a DetectorResult synchronously, the same type that the async operations
        /// return.
        /// </summary>
        DetectorResult GetLastError();

        /// <summary>
        /// 获取当前完整配置
        /// </summary>
        DetectorConfig GetCurrentConfig();
    }
}
