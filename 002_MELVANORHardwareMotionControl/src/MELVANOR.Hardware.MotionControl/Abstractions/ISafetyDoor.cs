using MELVANOR.Hardware.MotionControl.Abstractions.Enums;

namespace MELVANOR.Hardware.MotionControl.Abstractions;

/// <summary>
/// 安全门接口
/// </summary>
public interface ISafetyDoor
{
    /// <summary>当前状态</summary>
    DoorStatus Status { get; }

    /// <summary>是否联锁</summary>
    bool IsInterlocked { get; }

    /// <summary>打开</summary>
    MotionResult Open();

    /// <summary>关闭</summary>
    MotionResult Close();

    /// <summary>停止</summary>
    MotionResult Stop();

    /// <summary>轮询更新状态</summary>
    void UpdateStatus();
}
