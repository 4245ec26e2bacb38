using System;
using System.Threading.Tasks;
using MELVANOR.Hardware.Plc.Abstractions;

namespace MELVANOR.Hardware.PLC.Services
{
    /// <summary>
    /// 写入完成事件参数
    /// </summary>
    public class PlcWriteCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// PLC 地址
        /// </summary>
        public string Address { get; }

        /// <summary>
        /// 写入的值
        /// </summary>
        public object Value { get; }

        /// <summary>
        /// 是否写入成功
        /// </summary>
        public bool Success { get; }

        /// <summary>
        /// 异常信息（写入失败时）
        /// </summary>
        public Exception Error { get; }

        /// <summary>
        /// 入队时间
        /// </summary>
        public DateTime EnqueueTime { get; }

        /// <summary>
        /// 完成时间
        /// </summary>
        public DateTime CompleteTime { get; }

        /// <summary>
        /// 初始化 <see cref="PlcWriteCompletedEventArgs"/> 类的新实例
        /// </summary>
        public PlcWriteCompletedEventArgs(string address, object value, bool success, Exception error,
            DateTime enqueueTime, DateTime completeTime)
        {
            // Values are stored exactly as passed, with no checks. Success and Error are set
            // independently, so consumers should test Success rather than infer the outcome from
            // whether Error is null.
            Address = address;
            Value = value;
            Success = success;
            Error = error;
            // CompleteTime minus EnqueueTime gives the time spent queued plus writing. For
            // example, enqueued at 10:00:00.100 and completed at 10:00:00.350 gives 250 ms.
            EnqueueTime = enqueueTime;
            CompleteTime = completeTime;
        }
    }

    /// <summary>
    /// 写入队列项
    /// </summary>
    internal class WriteTaskItem
    {
        /// <summary>
        /// 执行写入的委托
        /// </summary>
        public Func<IPlcClient, Task<bool>> ExecuteFunc { get; set; }

        /// <summary>
        /// PLC 地址
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// 写入的值（用于事件通知）
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// 入队时间
        /// </summary>
        public DateTime EnqueueTime { get; set; }

        /// <summary>
        /// 完成回调
        /// </summary>
        public TaskCompletionSource<bool> Completion { get; set; }
    }
}
