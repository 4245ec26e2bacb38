using Prism.Events;

namespace MELVANOR.Hardware.RaySource.Abstractions.Events
{
    /// <summary>
    /// 操作结果数据
    /// Operation result data
    /// </summary>
    public class OperationResultData
    {
        /// <summary>
        /// 操作名称
        /// Operation name
        /// </summary>
        public string OperationName { get; set; }
        
        /// <summary>
        /// 是否成功
        /// Is success
        /// </summary>
        public bool IsSuccess { get; set; }
        
        /// <summary>
        /// 消息
        /// Message
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 构造函数
        /// Constructor
        /// </summary>
        public OperationResultData(string operationName, bool isSuccess, string message = null)
        {
            // No argument is checked. A null name or message is stored as given, and Message stays
            // null unless passed, so subscribers must handle a null Message before showing it.
            OperationName = operationName;
            IsSuccess = isSuccess;
            Message = message;
        }
    }

    /// <summary>
    /// 操作结果事件（PubSubEvent<OperationResultData>）
    /// Operation result event (PubSubEvent<OperationResultData>)
    /// </summary>
    public class OperationResultEvent : PubSubEvent<OperationResultData>
    {
    }
}
