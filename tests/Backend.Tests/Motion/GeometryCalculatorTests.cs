using MELVANOR.Hardware.MotionControl.Services;
using Xunit;

namespace Backend.Tests.Motion;

public class GeometryCalculatorTests
{
    private readonly GeometryCalculator _calc = new();

    [Fact]
    public void Forward_FodFddMagnificationFromPositions()
    {
        // 射线源 100 + 原点 0，旋转中心 300，探测器 800 + 原点 100 | source at 100, rotation centre 300, detector at 900
        double src = _calc.CalcAbsolutePosition(100, 0), det = _calc.CalcAbsolutePosition(800, 100);
        // FDD = 900 - 100 = 800 when the detector is not swung.
        double fdd = _calc.CalcFDD(src, det, 0, 0, 0);
        // FOD = rotation centre 300 - source 100 = 200.
        double fod = _calc.CalcFOD(src, 300, det, 0, 0, 0);

        Assert.Equal(800, fdd, 6);
        Assert.Equal(200, fod, 6);
        // Magnification = FDD / FOD = 800 / 200 = 4.
        Assert.Equal(4, _calc.CalcMagnification(fdd, fod), 6);
    }

    [Fact]
    public void Inverse_AxisTargetsFromFodFdd()
    {
        // This is the inverse of the forward case. The results are axis positions before origins,
        // so detZ is 800, not 900.
        var (srcZ, detZ, error) = _calc.CalcAxisTargets(200, 800, 300, 0, 100, 0, 0, 0);
        Assert.Null(error);
        Assert.Equal(100, srcZ, 6);
        Assert.Equal(800, detZ, 6);

        // 摆动 30°：反算的探测器位置正向计算回到目标 FDD | swung 30°: the solved detector position gives back the target FDD
        (srcZ, detZ, error) = _calc.CalcAxisTargets(200, 800, 300, 0, 0, 50, 30, 400);
        Assert.Null(error);
        // The swung case is checked by feeding the result back through CalcFDD, not by fixed
        // numbers.
        Assert.Equal(800, _calc.CalcFDD(srcZ, detZ, 50, 30, 400), 6);

        // FDD 小于探测器 X 偏移（400·sin30° = 200）：不可达 | FDD below the detector X offset: unreachable
        Assert.NotNull(_calc.CalcAxisTargets(200, 150, 300, 0, 0, 50, 30, 400).Error);
    }

    [Fact]
    public void ValidateTargets_RejectsOutOfRange()
    {
        Assert.True(_calc.ValidateTargets(100, 800, 0, 500, 0, 1000).Success);

        // 1200 lies past the detector limit of 1000, and the message must name the axis.
        var result = _calc.ValidateTargets(100, 1200, 0, 500, 0, 1000);
        Assert.False(result.Success);
        Assert.Contains("DetectorZ", result.ErrorMessage);
    }
}
