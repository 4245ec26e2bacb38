using System;

namespace MELVANOR.Hardware.Detector.Abstractions
{
    /// <summary>
    /// 探测器操作结果
    /// Detector operation result
    /// </summary>
    public class DetectorResult
    {
        /// <summary>
        /// 是否成功
        /// Whether succeeded
        /// </summary>
        public bool IsSuccess { get; }

        /// <summary>
        /// 错误消息
        /// Error message
        /// </summary>
        public string? ErrorMessage { get; }

        /// <summary>
        /// 异常信息
        /// Exception information
        /// </summary>
        public Exception? Exception { get; }

        /// <summary>
        /// 错误码
        /// Error code
        /// </summary>
        public int ErrorCode { get; }

        /// <summary>
        /// 初始化探测器操作结果
        /// Initialize detector operation result
        /// </summary>
        protected DetectorResult(bool isSuccess, string? errorMessage = null, 
            Exception? exception = null, int errorCode = 0)
        {
            // Protected, so instances come only from the Success and Failure factories or a
            // derived type. All four values are fixed after construction.
            IsSuccess = isSuccess;
            ErrorMessage = errorMessage;
            Exception = exception;
            ErrorCode = errorCode;
        }

        /// <summary>
        /// 成功结果
        /// Success result
        /// </summary>
        public static DetectorResult Success(string? message = null)
        {
            // A success always has code 0 and no exception. The optional message is stored in
            // ErrorMessage, so a non-null ErrorMessage does not mean failure; check IsSuccess.
            return new DetectorResult(true, message, null, 0);
        }

        /// <summary>
        /// 失败结果
        /// Failure result
        /// </summary>
        public static DetectorResult Failure(string errorMessage, Exception? exception = null, int errorCode = -1)
        {
            // Failures default to code -1 so they differ from a success's 0. A caller may still
            // pass 0, so IsSuccess is the only reliable flag.
            return new DetectorResult(false, errorMessage, exception, errorCode);
        }
    }

    /// <summary>
    /// 探测器操作结果（带数据）
    /// Detector operation result (with data)
    /// </summary>
    /// <typeparam name="T">数据类型 | Data type</typeparam>
    public class DetectorResult<T> : DetectorResult
    {
        /// <summary>
        /// 结果数据
        /// Result data
        /// </summary>
        public T? Data { get; }

        /// <summary>
        /// 初始化探测器操作结果（带数据）
        /// Initialize detector operation result (with data)
        /// </summary>
        private DetectorResult(bool isSuccess, T? data, string? errorMessage = null, 
            Exception? exception = null, int errorCode = 0) 
            : base(isSuccess, errorMessage, exception, errorCode)
        {
            Data = data;
        }

        /// <summary>
        /// 成功结果（带数据）
        /// Success result (with data)
        /// </summary>
        public static DetectorResult<T> Success(T data, string? message = null)
        {
            return new DetectorResult<T>(true, data, message, null, 0);
        }

        /// <summary>
        /// 失败结果（带数据）
        /// Failure result (with data)
        /// </summary>
        public new static DetectorResult<T> Failure(string errorMessage, Exception? exception = null, int errorCode = -1)
        {
            // On failure, Data is default(T), which for value types is a real value such as 0.
            return new DetectorResult<T>(false, default, errorMessage, exception, errorCode);
        }
    }
}
