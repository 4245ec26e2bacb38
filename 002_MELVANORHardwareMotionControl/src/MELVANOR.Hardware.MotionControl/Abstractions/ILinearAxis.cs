using MELVANOR.Hardware.MotionControl.Abstractions.Enums;

namespace MELVANOR.Hardware.MotionControl.Abstractions;

/// <summary>
/// 直线轴接口（源Z、探测器Z、台面X/Y）
/// </summary>
public interface ILinearAxis
{
    /// <summary>轴标识</summary>
    AxisId Id { get; }

    /// <summary>当前实际位置</summary>
    double ActualPosition { get; }

    /// <summary>当前运行状态</summary>
    AxisStatus Status { get; }

    /// <summary>正限位是否触发</summary>
    bool PositiveLimitHit { get; }

    /// <summary>负限位是否触发</summary>
    bool NegativeLimitHit { get; }

    /// <summary>移动到目标位置</summary>
    /// <param name="target">目标位置</param>
    /// <param name="speed">运行速度（可选）</param>
    MotionResult MoveToTarget(double target, double? speed = null);

    /// <summary>点动启动</summary>
    /// <param name="positive">true=正方向，false=负方向</param>
    MotionResult JogStart(bool positive);

    /// <summary>点动停止</summary>
    MotionResult JogStop();

    /// <summary>回零</summary>
    MotionResult Home();

    /// <summary>立即停止</summary>
    MotionResult Stop();

    /// <summary>设置点动速度</summary>
    /// <param name="speedPercent">速度百分比</param>
    MotionResult SetJogSpeed(double speedPercent);

    /// <summary>
    /// 轮询更新轴状态
    /// </summary>
    void UpdateStatus();
}
