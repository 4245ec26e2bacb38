using System;

namespace MELVANOR.Common.Controls;

/// <summary>
/// 摇杆数值计算辅助类 | Joystick Value Calculator Helper
/// 负责所有数学计算，与UI完全解耦
/// </summary>
public static class JoystickCalculator
{
    /// <summary>
    /// 将手柄偏移量限制在圆形范围内 | Clamps the thumb offset within the circular area
    /// </summary>
    public static (double dx, double dy) ClampToRadius(double dx, double dy, double radius)
    {
        // A zero or negative radius is rejected because the scale step below divides by the
        // distance and the result would be meaningless.
        if (radius <= 0.0)
            throw new ArgumentOutOfRangeException(nameof(radius), "半径必须大于 0 | Radius must be greater than 0");

        double distance = Math.Sqrt(dx * dx + dy * dy);
        // A centred thumb (distance 0) always returns here, so the division below never sees a
        // zero distance.
        if (distance <= radius)
            return (dx, dy);

        // Example: radius 50 and offset (60, 80) give distance 100 and scale 0.5, so the result is
        // (30, 40).
        double scale = radius / distance;
        return (dx * scale, dy * scale);
    }

    /// <summary>
    /// 计算最终输出值（死区 + 轴约束 + 归一化）| Calculates final output value with dead zone + axis constraint + normalization
    /// </summary>
    public static (double dx, double dy) CalculateOutput(
        double dx, double dy,
        double radius,
        double deadZone,
        JoystickMode mode)
    {
        if (radius <= 0.0)
            throw new ArgumentOutOfRangeException(nameof(radius), "半径必须大于 0 | Radius must be greater than 0");

        if (deadZone < 0.0 || deadZone >= 1.0)
            throw new ArgumentOutOfRangeException(nameof(deadZone), "死区比例必须在 [0.0, 1.0) 范围内 | Dead zone must be in range [0.0, 1.0)");

        // Clamping first keeps each normalised axis within [-1, 1], so the dead-zone output stays
        // within [-1, 1] too.
        var (clampedDx, clampedDy) = ClampToRadius(dx, dy, radius);

        double rawDx = clampedDx / radius;
        double rawDy = clampedDy / radius;

        // The dead zone is applied to each axis separately, not to the radial length.
        double dxAfterDeadZone = ApplyDeadZone(rawDx, deadZone);
        double dyAfterDeadZone = ApplyDeadZone(rawDy, deadZone);

        // Only SingleAxisY drops X; every other mode keeps both axes.
        if (mode == JoystickMode.SingleAxisY)
            dxAfterDeadZone = 0.0;

        return (dxAfterDeadZone, dyAfterDeadZone);
    }

    /// <summary>
    /// 应用死区并重新缩放到剩余范围 | Apply dead zone and rescale to remaining range
    /// 死区内输出固定 0.0，超出后线性映射到 [0,1] 或 [-1,0]
    /// </summary>
    internal static double ApplyDeadZone(double ratio, double deadZone)
    {
        double absRatio = Math.Abs(ratio);
        if (absRatio < deadZone)
            return 0.0;

        // Example: ratio 0.6 with dead zone 0.2 gives (0.6 - 0.2) / 0.8 = 0.5, and a ratio equal
        // to the dead zone gives 0. Callers must keep deadZone below 1, or the divisor becomes
        // zero.
        return Math.Sign(ratio) * (absRatio - deadZone) / (1.0 - deadZone);
    }
}
