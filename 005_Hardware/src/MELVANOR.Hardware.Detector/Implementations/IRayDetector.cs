using System;
using System.Threading;
using System.Threading.Tasks;
using MELVANOR.Hardware.Detector.Abstractions;
using MELVANOR.Hardware.Detector.Abstractions.Enums;
using MELVANOR.Hardware.Detector.Config;
using Prism.Events;

namespace MELVANOR.Hardware.Detector.Implementations
{
    /// <summary>
    /// iRay 探测器（占位符实现）| iRay detector (placeholder implementation)
    /// </summary>
    public class IRayDetector : AreaDetectorBase, IIRayDetector
    {
        private readonly IRayDetectorConfig _config;
        private AcquisitionMode _acquisitionMode;
        private double _gain;

        /// <summary>
        /// 探测器类型 | Detector type
        /// </summary>
        public override DetectorType Type => DetectorType.IRay;

        /// <summary>
        /// 构造函数 | Constructor
        /// </summary>
        /// <param name="config">探测器配置 | Detector configuration</param>
        /// <param name="eventAggregator">事件聚合器 | Event aggregator</param>
        public IRayDetector(IRayDetectorConfig config, IEventAggregator eventAggregator)
            : base(eventAggregator)
        {
            // A null config fails here, at construction, so the detector can never exist without
            // settings.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // Mode and gain start from the config and afterwards live only in these fields; the
            // setters below change the fields, never the config object.
            _acquisitionMode = config.AcquisitionMode;
            _gain = config.DefaultGain;
        }

        /// <summary>
        /// 内部初始化实现 | Internal initialization implementation
        /// 占位符实现 | Placeholder implementation
        /// </summary>
        protected override Task<DetectorResult> InitializeInternalAsync(CancellationToken cancellationToken)
        {
            throw new NotImplementedException("iRay 探测器初始化尚未实现 | iRay detector initialization not implemented yet");
        }

        /// <summary>
        /// 内部启动采集实现 | Internal start acquisition implementation
        /// 占位符实现 | Placeholder implementation
        /// </summary>
        protected override Task<DetectorResult> StartAcquisitionInternalAsync(CancellationToken cancellationToken)
        {
            throw new NotImplementedException("iRay 探测器启动采集尚未实现 | iRay detector start acquisition not implemented yet");
        }

        /// <summary>
        /// 内部停止采集实现 | Internal stop acquisition implementation
        /// 占位符实现 | Placeholder implementation
        /// </summary>
        protected override Task<DetectorResult> StopAcquisitionInternalAsync(CancellationToken cancellationToken)
        {
            throw new NotImplementedException("iRay 探测器停止采集尚未实现 | iRay detector stop acquisition not implemented yet");
        }

        /// <summary>
        /// 内部采集单帧图像实现 | Internal acquire single frame implementation
        /// 占位符实现 | Placeholder implementation
        /// </summary>
        protected override Task<DetectorResult> AcquireSingleFrameInternalAsync(CancellationToken cancellationToken)
        {
            throw new NotImplementedException("iRay 探测器单帧采集尚未实现 | iRay detector single frame acquisition not implemented yet");
        }

        /// <summary>
        /// 内部执行暗场校正实现 | Internal dark correction implementation
        /// 占位符实现 | Placeholder implementation
        /// </summary>
        protected override Task<DetectorResult> DarkCorrectionInternalAsync(int frameCount, CancellationToken cancellationToken)
        {
            throw new NotImplementedException("iRay 探测器暗场校正尚未实现 | iRay detector dark correction not implemented yet");
        }

        /// <summary>
        /// 内部执行增益校正实现 | Internal gain correction implementation
        /// 占位符实现 | Placeholder implementation
        /// </summary>
        protected override Task<DetectorResult> GainCorrectionInternalAsync(int frameCount, CancellationToken cancellationToken)
        {
            throw new NotImplementedException("iRay 探测器增益校正尚未实现 | iRay detector gain correction not implemented yet");
        }

        /// <summary>
        /// 内部执行自动校正实现 | Internal auto correction implementation
        /// 占位符实现 | Placeholder implementation
        /// </summary>
        protected override Task<DetectorResult> AutoCorrectionInternalAsync(int frameCount, CancellationToken cancellationToken)
        {
            throw new NotImplementedException("iRay 探测器自动校正尚未实现 | iRay detector auto correction not implemented yet");
        }

        /// <summary>
        /// 内部坏像素校正实现 | Internal bad pixel correction implementation
        /// 占位符实现 | Placeholder implementation
        /// </summary>
        protected override Task<DetectorResult> BadPixelCorrectionInternalAsync(CancellationToken cancellationToken)
        {
            throw new NotImplementedException("iRay 探测器坏像素校正尚未实现 | iRay detector bad pixel correction not implemented yet");
        }

        /// <summary>
        /// 获取探测器信息 | Get detector information
        /// 占位符实现 | Placeholder implementation
        /// </summary>
        public override DetectorInfo GetInfo()
        {
            // Every value is fixed and none is read from a device. With MaxWidth 0 and MaxHeight
            // 0, a caller sizing a frame as width × height × (16 / 8) bytes gets 0 × 0 × 2 = 0.
            return new DetectorInfo
            {
                Type = DetectorType.IRay,
                Model = "iRay (待实现 | To be implemented)",
                SerialNumber = "N/A",
                FirmwareVersion = "N/A",
                MaxWidth = 0,
                MaxHeight = 0,
                PixelSize = 0,
                BitDepth = 16
            };
        }

        /// <summary>
        /// 设置采集模式 | Set acquisition mode
        /// 占位符实现 | Placeholder implementation
        /// </summary>
        public Task<DetectorResult> SetAcquisitionModeAsync(AcquisitionMode mode)
        {
            // Any mode is accepted and the call always reports success. Nothing is sent to
            // hardware, so the only effect is what GetAcquisitionMode returns next.
            _acquisitionMode = mode;
            return Task.FromResult(DetectorResult.Success($"采集模式已设置为 {mode}（占位符实现）| Acquisition mode set to {mode} (placeholder implementation)"));
        }

        /// <summary>
        /// 获取采集模式 | Get acquisition mode
        /// 占位符实现 | Placeholder implementation
        /// </summary>
        public AcquisitionMode GetAcquisitionMode()
        {
            return _acquisitionMode;
        }

        /// <summary>
        /// 设置增益值 | Set gain value
        /// 占位符实现 | Placeholder implementation
        /// </summary>
        public Task<DetectorResult> SetGainAsync(double gain)
        {
            // Any double is stored unchanged, including zero, negative values and NaN, and success
            // is always reported; GetGain returns exactly this value.
            _gain = gain;
            return Task.FromResult(DetectorResult.Success($"增益已设置为 {gain}（占位符实现）| Gain set to {gain} (placeholder implementation)"));
        }

        /// <summary>
        /// 获取增益值 | Get gain value
        /// 占位符实现 | Placeholder implementation
        /// </summary>
        public double GetGain()
        {
            return _gain;
        }

        /// <summary>
        /// 释放资源 | Dispose resources
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The _disposed guard makes repeated Dispose calls do this class's own work only once.
            if (!_disposed)
            {
                if (disposing)
                {
                }
                _disposed = true;
            }
            // This runs on every call, even after _disposed is set, so any repeat-call handling in
            // the base belongs to the base.
            base.Dispose(disposing);
        }
    }
}
