namespace MELVANOR.Hardware.MotionControl.Abstractions.Enums;

/// <summary>
/// 安全门状态
/// </summary>
public enum DoorStatus
{
    /// <summary>未知/未初始化</summary>
    Unknown = 0,

    /// <summary>打开中</summary>
    Opening,

    /// <summary>已打开</summary>
    Open,

    /// <summary>关闭中</summary>
    Closing,

    /// <summary>已关闭</summary>
    Closed,

    /// <summary>锁定</summary>
    Locked,

    /// <summary>错误</summary>
    Error
}
