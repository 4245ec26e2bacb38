using System;

namespace MELVANOR.Hardware.RaySource.Abstractions
{
    /// <summary>
    /// X射线源操作结果
    /// X-Ray source operation result
    /// </summary>
    public class XRayResult
    {
        /// <summary>
        /// 操作是否成功
        /// Whether operation is successful
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// 错误信息（失败时）
        /// Error message (when failed)
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// 返回的数据（成功时）
        /// Returned data (when successful)
        /// </summary>
        public object Data { get; set; }

        /// <summary>
        /// 创建成功结果
        /// Create successful result
        /// </summary>
        public static XRayResult Ok(object data = null) => new XRayResult
        {
            Success = true,
            Data = data
        };

        /// <summary>
        /// 创建失败结果
        /// Create failed result
        /// </summary>
        public static XRayResult Error(string message) => new XRayResult
        {
            Success = false,
            ErrorMessage = message
        };

        /// <summary>
        /// 获取浮点数值（如果Data是float类型）
        /// Get float value (if Data is float type)
        /// </summary>
        public float GetFloat() => Data != null ? Convert.ToSingle(Data) : 0f;

        /// <summary>
        /// 获取整数值（如果Data是int类型）
        /// Get int value (if Data is int type)
        /// </summary>
        public int GetInt() => Data != null ? Convert.ToInt32(Data) : 0;
    }
}
