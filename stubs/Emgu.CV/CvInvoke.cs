// Stand-in for Emgu.CV.CvInvoke (Emgu.CV is not served): the OpenCV functions the processors call, with Emgu's
// signatures, each handed on to OpenCvSharp's Cv2 on views of the callers' pixels.
using System.Drawing;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Cv = OpenCvSharp;
using Cv2 = OpenCvSharp.Cv2;

namespace Emgu.CV
{
    public static class CvInvoke
    {
        internal sealed class Arg : IDisposable
        {
            public readonly Cv.Mat M;
            private readonly bool _owned;

            public Arg(Cv.Mat m, bool owned) { M = m; _owned = owned; }

            public void Dispose() { if (_owned) M.Dispose(); }
        }

        internal static Arg In(IInputArray a) => new(a.AcquireMat(out var owned), owned);

        /// <summary>Runs an OpenCV call writing into <paramref name="dst"/>, then keeps the result in dst's own pixels.</summary>
        internal static void Run(IOutputArray dst, Action<Cv.Mat> op)
        {
            var m = dst.AcquireMat(out var owned);
            try
            {
                op(m);
                dst.ReleaseOutput(m);
            }
            finally
            {
                if (owned) m.Dispose();
            }
        }

        private static void Unary(IInputArray src, IOutputArray dst, Action<Cv.Mat, Cv.Mat> op)
        {
            using var s = In(src);
            Run(dst, d => op(s.M, d));
        }

        private static Cv.Point P(Point p) => new(p.X, p.Y);
        private static Cv.Size S(Size s) => new(s.Width, s.Height);
        private static Cv.BorderTypes B(BorderType b) => (Cv.BorderTypes)(int)b;

        public static double Threshold(IInputArray src, IOutputArray dst, double threshold, double maxValue, ThresholdType thresholdType)
        {
            double t = 0;
            Unary(src, dst, (s, d) => t = Cv2.Threshold(s, d, threshold, maxValue, (Cv.ThresholdTypes)(int)thresholdType));
            return t;
        }

        public static void Split(IInputArray src, VectorOfMat mv)
        {
            using var s = In(src);
            mv.Set(Cv2.Split(s.M));
        }

        public static void Merge(VectorOfMat mv, IOutputArray dst) => Run(dst, d => Cv2.Merge(mv.ToCv(), d));

        public static void Multiply(IInputArray src1, IInputArray src2, IOutputArray dst, double scale = 1.0, DepthType dtype = DepthType.Default)
        {
            using var b = In(src2);
            Unary(src1, dst, (a, d) => Cv2.Multiply(a, b.M, d, scale, (int)dtype));
        }

        /// <summary>
        /// Emgu's MinMaxLoc also takes an optional mask; this stub has none, so the extremes always
        /// come from every element of arr.
        /// </summary>
        public static void MinMaxLoc(IInputArray arr, ref double minVal, ref double maxVal, ref Point minLoc, ref Point maxLoc)
        {
            using var s = In(arr);
            Cv2.MinMaxLoc(s.M, out minVal, out maxVal, out Cv.Point lo, out Cv.Point hi);
            minLoc = new Point(lo.X, lo.Y);
            maxLoc = new Point(hi.X, hi.Y);
        }

        public static void GaussianBlur(IInputArray src, IOutputArray dst, Size ksize, double sigmaX, double sigmaY = 0, BorderType borderType = BorderType.Reflect101)
            => Unary(src, dst, (s, d) => Cv2.GaussianBlur(s, d, S(ksize), sigmaX, sigmaY, B(borderType)));

        public static void Dft(IInputArray src, IOutputArray dst, DxtType flags = DxtType.Forward, int nonzeroRows = 0)
            => Unary(src, dst, (s, d) => Cv2.Dft(s, d, (Cv.DftFlags)(int)flags, nonzeroRows));

        /// <summary>
        /// Emgu's Line also takes a line type and a shift; this stub leaves both out, so
        /// OpenCvSharp's defaults of eight-connected and zero shift apply.
        /// </summary>
        public static void Line(IInputOutputArray img, Point pt1, Point pt2, MCvScalar color, int thickness = 1)
            => Run(img, m => Cv2.Line(m, P(pt1), P(pt2), color.ToScalar(), thickness));

        /// <summary>
        /// Emgu's PutText also takes a line type and a bottom-left-origin flag; this stub leaves
        /// both out.
        /// </summary>
        public static void PutText(IInputOutputArray img, string text, Point org, FontFace fontFace, double fontScale, MCvScalar color, int thickness = 1)
            => Run(img, m => Cv2.PutText(m, text, P(org), (Cv.HersheyFonts)(int)fontFace, fontScale, color.ToScalar(), thickness));

        /// <summary>
        /// Emgu's FindContours also takes an optional offset added to every point; this stub has
        /// none.
        /// </summary>
        public static void FindContours(IInputOutputArray image, VectorOfVectorOfPoint contours, IOutputArray? hierarchy, RetrType mode, ChainApproxMethod method)
        {
            using var s = In(image);
            Cv2.FindContours(s.M, out Cv.Point[][] found, out Cv.HierarchyIndex[] h,
                (Cv.RetrievalModes)(int)mode, (Cv.ContourApproximationModes)(int)method);
            contours.Set(found);
            if (hierarchy == null) return;
            // Emgu/OpenCV layout: 1 x N, four ints (next, previous, first child, parent)
            var rows = h.Select(x => new Cv.Vec4i(x.Next, x.Previous, x.Child, x.Parent)).ToArray();
            Run(hierarchy, d =>
            {
                if (rows.Length == 0) { d.Release(); return; }
                using var hm = Cv.Mat.FromArray(rows);
                using var line = hm.Reshape(0, 1);
                line.CopyTo(d);
            });
        }

        /// <summary>
        /// Emgu's DrawContours also takes a line type, a hierarchy, a maximum level and an offset;
        /// this stub leaves all four out.
        /// </summary>
        public static void DrawContours(IInputOutputArray image, VectorOfVectorOfPoint contours, int contourIdx, MCvScalar color, int thickness = 1)
            => Run(image, m => Cv2.DrawContours(m, contours.ToCv(), contourIdx, color.ToScalar(), thickness));

        public static double ContourArea(IInputArray contour)
        {
            using var s = In(contour);
            return Cv2.ContourArea(s.M);
        }

        public static double ArcLength(IInputArray curve, bool isClosed)
        {
            using var s = In(curve);
            return Cv2.ArcLength(s.M, isClosed);
        }

        /// <summary>
        /// Emgu's Moments also takes a binary-image flag and fills every spatial, central and
        /// normalized moment; this stub has no flag and returns only M00, M10 and M01.
        /// </summary>
        public static Moments Moments(IInputArray arr)
        {
            using var s = In(arr);
            var m = Cv2.Moments(s.M);
            return new Moments { M00 = m.M00, M10 = m.M10, M01 = m.M01 };
        }

        public static Rectangle BoundingRectangle(IInputArray points)
        {
            using var s = In(points);
            var r = Cv2.BoundingRect(s.M);
            return new Rectangle(r.X, r.Y, r.Width, r.Height);
        }

        public static RotatedRect FitEllipse(IInputArray points)
        {
            using var s = In(points);
            var r = Cv2.FitEllipse(s.M);
            return new RotatedRect(new PointF(r.Center.X, r.Center.Y), new SizeF(r.Size.Width, r.Size.Height), r.Angle);
        }

        public static CircleF MinEnclosingCircle(IInputArray points)
        {
            using var s = In(points);
            Cv2.MinEnclosingCircle(s.M, out var center, out var radius);
            return new CircleF(new PointF(center.X, center.Y), radius);
        }

        public static void Sobel(IInputArray src, IOutputArray dst, DepthType ddepth, int xorder, int yorder, int kSize = 3, double scale = 1, double delta = 0, BorderType borderType = BorderType.Reflect101)
            => Unary(src, dst, (s, d) => Cv2.Sobel(s, d, (int)ddepth, xorder, yorder, kSize, scale, delta, B(borderType)));

        public static void Laplacian(IInputArray src, IOutputArray dst, DepthType ddepth, int ksize = 1, double scale = 1, double delta = 0, BorderType borderType = BorderType.Reflect101)
            => Unary(src, dst, (s, d) => Cv2.Laplacian(s, d, (int)ddepth, ksize, scale, delta, B(borderType)));

        public static Mat GetStructuringElement(ElementShape shape, Size ksize, Point anchor)
            => new(Cv2.GetStructuringElement((Cv.MorphShapes)(int)shape, S(ksize), P(anchor)));

        public static void MorphologyEx(IInputArray src, IOutputArray dst, MorphOp operation, IInputArray kernel, Point anchor, int iterations, BorderType borderType, MCvScalar borderValue)
        {
            using var k = In(kernel);
            Unary(src, dst, (s, d) => Cv2.MorphologyEx(s, d, (Cv.MorphTypes)(int)operation, k.M, P(anchor), iterations, B(borderType), borderValue.ToScalar()));
        }

        public static void Erode(IInputArray src, IOutputArray dst, IInputArray element, Point anchor, int iterations, BorderType borderType, MCvScalar borderValue)
        {
            using var k = In(element);
            Unary(src, dst, (s, d) => Cv2.Erode(s, d, k.M, P(anchor), iterations, B(borderType), borderValue.ToScalar()));
        }

        public static void Dilate(IInputArray src, IOutputArray dst, IInputArray element, Point anchor, int iterations, BorderType borderType, MCvScalar borderValue)
        {
            using var k = In(element);
            Unary(src, dst, (s, d) => Cv2.Dilate(s, d, k.M, P(anchor), iterations, B(borderType), borderValue.ToScalar()));
        }

        public static void EqualizeHist(IInputArray src, IOutputArray dst) => Unary(src, dst, (s, d) => Cv2.EqualizeHist(s, d));

        public static void ConvertScaleAbs(IInputArray src, IOutputArray dst, double scale, double shift)
            => Unary(src, dst, (s, d) => Cv2.ConvertScaleAbs(s, d, scale, shift));

        /// <summary>
        /// Emgu's BitwiseAnd also takes an optional mask; this stub has none.
        /// </summary>
        public static void BitwiseAnd(IInputArray src1, IInputArray src2, IOutputArray dst)
        {
            using var b = In(src2);
            Unary(src1, dst, (a, d) => Cv2.BitwiseAnd(a, b.M, d));
        }

        /// <summary>
        /// Emgu's BitwiseNot also takes an optional mask; this stub has none.
        /// </summary>
        public static void BitwiseNot(IInputArray src, IOutputArray dst) => Unary(src, dst, (s, d) => Cv2.BitwiseNot(s, d));

        public static int CountNonZero(IInputArray arr)
        {
            using var s = In(arr);
            return Cv2.CountNonZero(s.M);
        }

        public static void WarpAffine(IInputArray src, IOutputArray dst, IInputArray mapMatrix, Size dsize, Inter interpMethod = Inter.Linear, Warp warpMethod = Warp.Default, BorderType borderMode = BorderType.Constant, MCvScalar borderValue = default)
        {
            using var map = In(mapMatrix);
            Unary(src, dst, (s, d) => Cv2.WarpAffine(s, d, map.M, S(dsize), (Cv.InterpolationFlags)((int)interpMethod | (int)warpMethod), B(borderMode), borderValue.ToScalar()));
        }

        public static void GetRotationMatrix2D(PointF center, double angle, double scale, IOutputArray mapMatrix)
        {
            using var r = Cv2.GetRotationMatrix2D(new Cv.Point2f(center.X, center.Y), angle, scale);
            Run(mapMatrix, d => r.CopyTo(d));
        }

        public static void Resize(IInputArray src, IOutputArray dst, Size dsize, double fx = 0, double fy = 0, Inter interpolation = Inter.Linear)
            => Unary(src, dst, (s, d) => Cv2.Resize(s, d, S(dsize), fx, fy, (Cv.InterpolationFlags)(int)interpolation));

        public static void MedianBlur(IInputArray src, IOutputArray dst, int ksize) => Unary(src, dst, (s, d) => Cv2.MedianBlur(s, d, ksize));

        public static void Flip(IInputArray src, IOutputArray dst, FlipType flipType)
            => Unary(src, dst, (s, d) => Cv2.Flip(s, d, (Cv.FlipMode)(int)flipType));

        /// <summary>As Emgu's wrapper: the result depth is the depth of <paramref name="dst"/>.</summary>
        public static void Filter2D(IInputArray src, IOutputArray dst, IInputArray kernel, Point anchor, double delta = 0, BorderType borderType = BorderType.Reflect101)
        {
            using var k = In(kernel);
            Unary(src, dst, (s, d) => Cv2.Filter2D(s, d, d.Empty() ? -1 : d.Depth(), k.M, P(anchor), delta, B(borderType)));
        }

        /// <summary>
        /// Emgu's Normalize also takes an optional mask; this stub has none.
        /// </summary>
        public static void Normalize(IInputArray src, IOutputArray dst, double alpha, double beta, NormType normType, DepthType dType = DepthType.Default)
            => Unary(src, dst, (s, d) => Cv2.Normalize(s, d, alpha, beta, (Cv.NormTypes)(int)normType, (int)dType));

        /// <summary>
        /// Emgu's CvtColor also takes a destination channel count; this stub leaves it out.
        /// </summary>
        public static void CvtColor(IInputArray src, IOutputArray dst, ColorConversion code)
            => Unary(src, dst, (s, d) => Cv2.CvtColor(s, d, (Cv.ColorConversionCodes)(int)code));

        public static void Blur(IInputArray src, IOutputArray dst, Size ksize, Point anchor, BorderType borderType = BorderType.Reflect101)
            => Unary(src, dst, (s, d) => Cv2.Blur(s, d, S(ksize), P(anchor), B(borderType)));

        public static void BilateralFilter(IInputArray src, IOutputArray dst, int d, double sigmaColor, double sigmaSpace, BorderType borderType = BorderType.Reflect101)
            => Unary(src, dst, (s, o) => Cv2.BilateralFilter(s, o, d, sigmaColor, sigmaSpace, B(borderType)));

        public static void ApplyColorMap(IInputArray src, IOutputArray dst, ColorMapType colorMapType)
            => Unary(src, dst, (s, d) => Cv2.ApplyColorMap(s, d, (Cv.ColormapTypes)(int)colorMapType));
    }
}
