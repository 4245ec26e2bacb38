// Stand-in for Emgu.CV.CvEnum (Emgu.CV is not served): the enums the processors use, with OpenCV's values.
namespace Emgu.CV.CvEnum;

/// <summary>
/// Emgu also has Cv8S, Cv16S and Cv32S, absent here.
/// </summary>
public enum DepthType { Default = -1, Cv8U = 0, Cv16U = 2, Cv32F = 5, Cv64F = 6 }

public enum NormType { MinMax = 32 }

public enum BorderType { Constant = 0, Reflect = 2, Reflect101 = 4, Default = 4 }

[Flags]
public enum DxtType { Forward = 0, Inverse = 1, Scale = 2, InvScale = Inverse | Scale }

[Flags]
public enum ThresholdType { Binary = 0, ToZero = 3, Otsu = 8 }

public enum RetrType { External = 0, List = 1 }

public enum ChainApproxMethod { ChainApproxNone = 1, ChainApproxSimple = 2 }

public enum ElementShape { Rectangle = 0, Ellipse = 2 }

public enum MorphOp { Open = 2, Close = 3 }

public enum Inter { Nearest = 0, Linear = 1, Cubic = 2, Lanczos4 = 4 }

/// <summary>Emgu's names: Vertical flips around the x axis (OpenCV flipCode 0), Horizontal around the y axis (1).</summary>
public enum FlipType { Vertical = 0, Horizontal = 1, Both = -1 }

public enum Warp { Default = 0 }

public enum ColorConversion { Gray2Bgr = 8 }

public enum FontFace { HersheySimplex = 0 }

public enum ColorMapType
{
    Autumn = 0, Bone = 1, Jet = 2, Winter = 3, Rainbow = 4, Ocean = 5, Summer = 6, Spring = 7, Cool = 8, Hsv = 9,
    Hot = 11, Magma = 13, Inferno = 14, Plasma = 15, Turbo = 20
}
