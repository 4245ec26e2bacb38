// Stand-in for HslCommunication's OperateResult (the real library is not served): result of one device operation.
namespace HslCommunication;

/// <summary>Outcome of one operation: success flag and error text.</summary>
public class OperateResult
{
    public OperateResult() { }

    public OperateResult(string msg) { Message = msg; }

    /// <summary>
    /// There is no ErrorCode here, unlike HslCommunication.
    /// </summary>
    public bool IsSuccess { get; set; }

    public string Message { get; set; } = "Unknown error";

    public static OperateResult CreateSuccessResult() => new() { IsSuccess = true, Message = "Success" };

    public static OperateResult<T> CreateSuccessResult<T>(T value) => new() { IsSuccess = true, Message = "Success", Content = value };
}

/// <summary>Outcome of one operation carrying a value.</summary>
public class OperateResult<T> : OperateResult
{
    public OperateResult() { }

    public OperateResult(string msg) : base(msg) { }

    public T Content { get; set; } = default!;
}
