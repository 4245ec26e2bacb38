// Stand-in for Emgu.CV.Structure (Emgu.CV is not served): colour types and the small value structs the processors use.
using System.Drawing;

namespace Emgu.CV
{
    /// <summary>A colour type of an <see cref="Image{TColor,TDepth}"/>: its channel count and its value as a scalar.</summary>
    public interface IColor
    {
        int Dimension { get; }
        Structure.MCvScalar MCvScalar { get; }
    }
}

namespace Emgu.CV.Structure
{
    public struct MCvScalar
    {
        public double V0, V1, V2, V3;

        public MCvScalar(double v0, double v1 = 0, double v2 = 0, double v3 = 0)
        {
            V0 = v0; V1 = v1; V2 = v2; V3 = v3;
        }

        internal OpenCvSharp.Scalar ToScalar() => new(V0, V1, V2, V3);
    }

    /// <summary>One-channel gray colour.</summary>
    public struct Gray : IColor
    {
        public Gray(double intensity) { Intensity = intensity; }

        public double Intensity { get; set; }

        public int Dimension => 1;

        public MCvScalar MCvScalar => new(Intensity, Intensity, Intensity, Intensity);
    }

    /// <summary>Three-channel colour in OpenCV's order (blue, green, red).</summary>
    public struct Bgr : IColor
    {
        /// <summary>
        /// Emgu's Bgr also has a (blue, green, red) constructor; here set the properties.
        /// </summary>
        public double Blue { get; set; }
        public double Green { get; set; }
        public double Red { get; set; }

        public int Dimension => 3;

        public MCvScalar MCvScalar => new(Blue, Green, Red);
    }

    public struct RotatedRect
    {
        public PointF Center;
        public SizeF Size;
        public float Angle;

        public RotatedRect(PointF center, SizeF size, float angle)
        {
            Center = center; Size = size; Angle = angle;
        }
    }

    public struct CircleF
    {
        public CircleF(PointF center, float radius) { Center = center; Radius = radius; }

        public PointF Center { get; set; }
        public float Radius { get; set; }
    }
}
