using System.Collections.Generic;

namespace MELVANOR.Hardware.RaySource.Abstractions
{
    /// <summary>
    /// X射线源工厂接口
    /// X-ray source factory interface
    /// 负责创建不同类型的射线源实例
    /// </summary>
    public interface IRaySourceFactory
    {
        /// <summary>
        /// 创建射线源实例
        /// Create X-ray source instance
        /// </summary>
        /// <param name="sourceType">射线源类型（如 Comet225）</param>
        /// <returns>射线源实例</returns>
        IXRaySource CreateRaySource(string sourceType);

        /// <summary>
        /// 获取支持的射线源类型
        /// Get supported X-ray source types
        /// </summary>
        /// <returns>支持的射线源类型列表</returns>
        IEnumerable<string> GetSupportedSourceTypes();
    }
}
