using MELVANOR.Hardware.MotionControl.Abstractions.Enums;

namespace MELVANOR.Hardware.MotionControl.Abstractions;

/// <summary>
/// 旋转轴接口（探测器转动、样品旋转、载物盒旋转）
/// </summary>
public interface IRotaryAxis
{
    /// <summary>轴标识</summary>
    RotaryAxisId Id { get; }

    /// <summary>当前实际角度</summary>
    double ActualAngle { get; }

    /// <summary>当前运行状态</summary>
    AxisStatus Status { get; }

    /// <summary>是否已使能</summary>
    bool Enabled { get; }

    /// <summary>移动到目标角度</summary>
    /// <param name="targetAngle">目标角度</param>
    /// <param name="speed">运行速度（可选）</param>
    MotionResult MoveToTarget(double targetAngle, double? speed = null);

    /// <summary>点动启动</summary>
    MotionResult JogStart(bool positive);

    /// <summary>点动停止</summary>
    MotionResult JogStop();

    /// <summary>回零</summary>
    MotionResult Home();

    /// <summary>立即停止</summary>
    MotionResult Stop();

    /// <summary>设置点动速度</summary>
    MotionResult SetJogSpeed(double speedPercent);

    /// <summary>
    /// 轮询更新轴状态
    /// </summary>
    void UpdateStatus();
}
