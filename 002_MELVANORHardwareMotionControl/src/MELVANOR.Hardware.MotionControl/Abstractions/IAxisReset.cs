namespace MELVANOR.Hardware.MotionControl.Abstractions;

/// <summary>
/// 轴复位接口
/// </summary>
public interface IAxisReset
{
    /// <summary>复位是否完成</summary>
    bool IsResetDone { get; }

    /// <summary>执行复位</summary>
    MotionResult Reset();

    /// <summary>轮询更新状态</summary>
    void UpdateStatus();
}
