using System.Collections.Generic;
using MELVANOR.Hardware.Detector.Abstractions;
using MELVANOR.Hardware.Detector.Abstractions.Enums;
using MELVANOR.Hardware.Detector.Config;

namespace MELVANOR.Hardware.Detector.Factories
{
    /// <summary>
    /// 探测器工厂接口
    /// Detector factory interface
    /// </summary>
    public interface IDetectorFactory
    {
        /// <summary>
        /// 创建探测器（根据配置）
        /// Create detector (based on configuration)
        /// </summary>
        /// <param name="config">探测器配置 | Detector configuration</param>
        /// <returns>探测器实例 | Detector instance</returns>
        DetectorResult<IAreaDetector> CreateDetector(DetectorConfig config);

        /// <summary>
        /// 获取支持的探测器类型
        /// Get supported detector types
        /// </summary>
        /// <returns>支持的探测器类型列表 | List of supported detector types</returns>
        IEnumerable<DetectorType> GetSupportedTypes();
    }
}
