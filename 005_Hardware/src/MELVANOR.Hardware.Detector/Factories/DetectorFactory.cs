/*
 * Maps the configured DetectorType to a detector instance and passes the shared event aggregator
 * to each one; an unknown type or a mismatched config comes back as a failed result, not an
 * exception.
 */
using System;
using System.Collections.Generic;
using MELVANOR.Hardware.Detector.Abstractions;
using MELVANOR.Hardware.Detector.Abstractions.Enums;
using MELVANOR.Hardware.Detector.Config;
using MELVANOR.Hardware.Detector.Implementations;
using Prism.Events;

namespace MELVANOR.Hardware.Detector.Factories
{
    /// <summary>
    /// 探测器工厂：按配置中的类型创建探测器
    /// Detector factory: creates the detector of the configured type
    /// </summary>
    public class DetectorFactory : IDetectorFactory
    {
        /// <summary>
        /// Each detector this factory creates receives this same aggregator.
        /// </summary>
        private readonly IEventAggregator _eventAggregator;

        public DetectorFactory(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
        }

        /// <inheritdoc />
        public DetectorResult<IAreaDetector> CreateDetector(DetectorConfig config)
        {
            if (config == null)
                return DetectorResult<IAreaDetector>.Failure("探测器配置为空 | Detector configuration is null");

            switch (config.Type)
            {
                case DetectorType.Varex:
                    return DetectorResult<IAreaDetector>.Success(new VarexDetector(config, _eventAggregator));
                // This case must stay above the plain IRay case, which catches an iRay type whose
                // config is not an IRayDetectorConfig.
                case DetectorType.IRay when config is IRayDetectorConfig iRayConfig:
                    return DetectorResult<IAreaDetector>.Success(new IRayDetector(iRayConfig, _eventAggregator));
                case DetectorType.IRay:
                    return DetectorResult<IAreaDetector>.Failure("iRay 探测器需要 IRayDetectorConfig | iRay detector requires IRayDetectorConfig");
                default:
                    return DetectorResult<IAreaDetector>.Failure($"不支持的探测器类型：{config.Type} | Unsupported detector type: {config.Type}");
            }
        }

        /// <inheritdoc />
        public IEnumerable<DetectorType> GetSupportedTypes()
        {
            // These are the two types that the switch above can build.
            return new[] { DetectorType.Varex, DetectorType.IRay };
        }
    }
}
