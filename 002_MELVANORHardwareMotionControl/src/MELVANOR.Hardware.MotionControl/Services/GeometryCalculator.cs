using System;
using MELVANOR.Hardware.MotionControl.Abstractions;

namespace MELVANOR.Hardware.MotionControl.Services;

/// <summary>
/// 几何参数计算器（纯计算，无状态依赖）| Geometry parameter calculator (pure calculation, no state dependency)
/// </summary>
public class GeometryCalculator
{
    private const double FodZeroThreshold = 0.001;
    private const double AngleZeroThreshold = 0.001;

    /// <summary>
    /// 计算绝对坐标 = 当前位置 + 原点 | Calculate absolute position
    /// </summary>
    public double CalcAbsolutePosition(double currentPosition, double origin)
        => currentPosition + origin;

    /// <summary>
    /// 计算探测器中心 X 坐标（摆动半径延伸）| Calculate detector center X
    /// </summary>
    public double CalcDetectorCenterX(double swingAngleDeg, double swingRadius)
    {
        if (swingRadius <= 0 || Math.Abs(swingAngleDeg) < AngleZeroThreshold) return 0;
        double angleRad = swingAngleDeg * Math.PI / 180.0;
        return swingRadius * Math.Sin(angleRad);
    }

    /// <summary>
    /// 计算探测器中心 Z 坐标 = DetectorZAbs + SwingPivotOffset - R·cos(θ) | Calculate detector center Z
    /// </summary>
    public double CalcDetectorCenterZ(double detectorZAbsolute, double swingPivotOffset, double swingAngleDeg, double swingRadius)
    {
        double pivotZAbs = detectorZAbsolute + swingPivotOffset;
        if (swingRadius <= 0) return detectorZAbsolute;
        double angleRad = swingAngleDeg * Math.PI / 180.0;
        return pivotZAbs - swingRadius * Math.Cos(angleRad);
    }

    /// <summary>
    /// 计算 FDD（射线源到探测器的距离）| Calculate FDD
    /// </summary>
    public double CalcFDD(double sourceZAbsolute, double detectorZAbsolute, double swingPivotOffset, double swingAngleDeg, double swingRadius)
    {
        if (swingRadius <= 0 || Math.Abs(swingAngleDeg) < AngleZeroThreshold)
            return Math.Abs(sourceZAbsolute - detectorZAbsolute);

        double detCenterX = CalcDetectorCenterX(swingAngleDeg, swingRadius);
        double detCenterZ = CalcDetectorCenterZ(detectorZAbsolute, swingPivotOffset, swingAngleDeg, swingRadius);

        return Math.Sqrt(detCenterX * detCenterX + (detCenterZ - sourceZAbsolute) * (detCenterZ - sourceZAbsolute));
    }

    /// <summary>
    /// 计算 FOD（射线源到样品台旋转中心的距离）| Calculate FOD
    /// </summary>
    public double CalcFOD(double sourceZAbsolute, double stageRotationCenterZ, double detectorZAbsolute, double swingPivotOffset, double swingAngleDeg, double swingRadius)
    {
        if (swingRadius <= 0 || Math.Abs(swingAngleDeg) < AngleZeroThreshold)
            return Math.Abs(sourceZAbsolute - stageRotationCenterZ);

        double detCenterX = CalcDetectorCenterX(swingAngleDeg, swingRadius);
        double detCenterZ = CalcDetectorCenterZ(detectorZAbsolute, swingPivotOffset, swingAngleDeg, swingRadius);

        double deltaZ = detCenterZ - sourceZAbsolute;
        if (Math.Abs(deltaZ) < FodZeroThreshold) return double.NaN;

        double t = (stageRotationCenterZ - sourceZAbsolute) / deltaZ;
        double px = t * detCenterX;
        double pz = stageRotationCenterZ - sourceZAbsolute;

        return Math.Sqrt(px * px + pz * pz);
    }

    /// <summary>
    /// 计算放大倍数 = FDD / FOD | Calculate magnification = FDD / FOD
    /// </summary>
    public double CalcMagnification(double fdd, double fod)
    {
        if (double.IsNaN(fod) || fod < FodZeroThreshold) return double.NaN;
        return fdd / fod;
    }


    /// <summary>
    /// 根据目标几何参数反解 SourceZ 和 DetectorZ 轴坐标（考虑摆动角度和摆动中心偏移）
    /// Back-solve SourceZ and DetectorZ axis coordinates from target geometry (considering swing angle and pivot offset)
    /// </summary>
    public (double SourceZTarget, double DetectorZTarget, string? Error) CalcAxisTargets(
        double targetFOD, double targetFDD,
        double stageRotationCenterZ, double sourceZOrigin, double detectorZOrigin,
        double swingPivotOffset, double swingAngleDeg, double swingRadius)
    {
        // 角度为 0 时退化为简单模式 | Degenerate to simple mode when angle is 0
        if (swingRadius <= 0 || Math.Abs(swingAngleDeg) < AngleZeroThreshold)
        {
            double sourceZAbs0 = stageRotationCenterZ - targetFOD;
            double detectorZAbs0 = sourceZAbs0 + targetFDD;
            return (sourceZAbs0 - sourceZOrigin, detectorZAbs0 - detectorZOrigin, null);
        }

        double angleRad = swingAngleDeg * Math.PI / 180.0;
        double sinA = Math.Sin(angleRad);
        double cosA = Math.Cos(angleRad);

        double detCenterX = swingRadius * sinA;
        double pivotZOffset = swingPivotOffset - swingRadius * cosA;  // DetCenterZ = DetZAbs + pivotZOffset
        double pz = stageRotationCenterZ - targetFOD;               // SourceZ 绝对位置 | SourceZ absolute position
        double fdd2 = targetFDD * targetFDD;
        double detX2 = detCenterX * detCenterX;

        double discriminant = fdd2 - detX2;
        if (discriminant < 0)
        {
            // FDD 无法到达 | FDD unreachable
            var err = $"目标 FDD={targetFDD:F3}mm 小于探测器 X 偏移={Math.Abs(detCenterX):F3}mm，目标不可达 | " +
                      $"Target FDD={targetFDD:F3}mm less than detector X offset={Math.Abs(detCenterX):F3}mm, target unreachable";
            return (0, 0, err);
        }

        double sqrtTerm = Math.Sqrt(discriminant);

        // DetZAbs 取较大的解：pz - pivotZOffset + sqrt(FDD² - detX²) | Take the larger DetZAbs solution
        double detZAbs1 = pz - pivotZOffset + sqrtTerm;
        double sourceZAbs = pz;  // SourceZ 绝对位置

        double sourceZTarget = sourceZAbs - sourceZOrigin;
        double detectorZTarget = detZAbs1 - detectorZOrigin;

        return (sourceZTarget, detectorZTarget, null);
    }


    /// <summary>
    /// 验证几何目标位置是否在合法范围内 | Validate geometry target positions are within legal range
    /// </summary>
    public MotionResult ValidateTargets(double sourceZTarget, double detectorZTarget,
        double sourceZMin, double sourceZMax, double detectorZMin, double detectorZMax)
    {
        if (sourceZTarget < sourceZMin || sourceZTarget > sourceZMax)
        {
            return MotionResult.Fail(
                $"SourceZ 目标位置 {sourceZTarget:F3} 超出范围 [{sourceZMin:F3}, {sourceZMax:F3}] | " +
                $"SourceZ target {sourceZTarget:F3} out of range [{sourceZMin:F3}, {sourceZMax:F3}]");
        }
        if (detectorZTarget < detectorZMin || detectorZTarget > detectorZMax)
        {
            return MotionResult.Fail(
                $"DetectorZ 目标位置 {detectorZTarget:F3} 超出范围 [{detectorZMin:F3}, {detectorZMax:F3}] | " +
                $"DetectorZ target {detectorZTarget:F3} out of range [{detectorZMin:F3}, {detectorZMax:F3}]");
        }
        return MotionResult.Ok();
    }


    /// <summary>
    /// 3 轴模式计算 FOD（射线源到样品台旋转中心的距离，无旋转轴）
    /// </summary>
    public double CalcFOD(double sourceZAbsolute, double stageRotationCenterZ)
        => Math.Abs(sourceZAbsolute - stageRotationCenterZ);

    /// <summary>
    /// 3 轴模式计算 FDD（射线源到探测器的距离，无旋转轴）
    /// </summary>
    public double CalcFDD(double sourceZAbsolute, double detectorZAbsolute)
        => Math.Abs(sourceZAbsolute - detectorZAbsolute);

    /// <summary>
    /// 3 轴模式下根据目标 FOD/FDD 反向计算 SourceZ/DetectorZ 目标位置
    /// </summary>
    public (double SourceZTarget, double DetectorZTarget) CalcAxisTargetsSimple(
        double targetFOD, double targetFDD,
        double stageRotationCenterZ, double sourceZOrigin, double detectorZOrigin)
    {
        double sourceZAbs = stageRotationCenterZ - targetFOD;
        double detectorZAbs = sourceZAbs + targetFDD;
        return (sourceZAbs - sourceZOrigin, detectorZAbs - detectorZOrigin);
    }

}
