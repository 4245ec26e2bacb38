// Stand-in for Emgu.CV's Image<TColor, TDepth> (Emgu.CV is not served). As in Emgu, Data is a pinned managed array
// [row, column, channel] and the OpenCvSharp.Mat that OpenCV works on is a header over that same memory,
// so pixel loops and OpenCV calls see each other's writes. Width/Height and OpenCV calls follow the ROI.
using System.Drawing;
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Cv = OpenCvSharp;

namespace Emgu.CV
{
    public class Image<TColor, TDepth> : IInputOutputArray, IDisposable
        where TColor : struct, IColor
        where TDepth : new()
    {
        private readonly TDepth[,,] _array;
        private GCHandle _handle;
        private readonly Cv.Mat _full;
        private Rectangle _roi = Rectangle.Empty;

        public Image(int width, int height)
        {
            _array = new TDepth[height, width, Channels];
            _handle = GCHandle.Alloc(_array, GCHandleType.Pinned);
            _full = Cv.Mat.FromPixelData(height, width, CvType, _handle.AddrOfPinnedObject(),
                (long)width * Channels * Marshal.SizeOf<TDepth>());
        }

        public Image(Size size) : this(size.Width, size.Height) { }

        public Image(int width, int height, TColor value) : this(width, height) { SetValue(value); }

        ~Image()
        {
            if (_handle.IsAllocated) _handle.Free();
        }

        internal static int Channels => new TColor().Dimension;

        internal static Cv.MatType CvType => Cv.MatType.MakeType(DepthOf(typeof(TDepth)), Channels);

        internal static int DepthOf(Type t) =>
            t == typeof(byte) ? Cv.MatType.CV_8U :
            t == typeof(float) ? Cv.MatType.CV_32F :
            t == typeof(double) ? Cv.MatType.CV_64F :
            throw new NotSupportedException($"Depth {t.Name} is not supported");

        /// <summary>The pixels, indexed [row, column, channel]; shared with OpenCV.</summary>
        public TDepth[,,] Data => _array;

        /// <summary>Region of interest; Rectangle.Empty resets it to the whole image.</summary>
        public Rectangle ROI
        {
            get => _roi.IsEmpty ? new Rectangle(0, 0, _full.Cols, _full.Rows) : _roi;
            set => _roi = value;
        }

        public int Width => ROI.Width;

        public int Height => ROI.Height;

        public Size Size => ROI.Size;

        public int Rows => Height;

        public int Cols => Width;

        /// <summary>A Mat sharing this image's pixels (the ROI), keeping the image alive.</summary>
        public Mat Mat => new(View(), this);

        internal Cv.Mat View()
        {
            var r = ROI;
            return new Cv.Mat(_full, new Cv.Rect(r.X, r.Y, r.Width, r.Height));
        }

        Cv.Mat IInputArray.AcquireMat(out bool owned)
        {
            owned = true;
            return View();
        }

        void IOutputArray.ReleaseOutput(Cv.Mat written)
        {
            using var view = View();
            if (written.Data == view.Data && written.Type() == view.Type() && written.Size() == view.Size()) return;
            // OpenCV allocated a new buffer: bring the result back into this image, as Emgu's fixed-size output does
            if (written.Size() != view.Size())
                throw new InvalidOperationException($"Output size {written.Size()} does not match the image size {view.Size()}");
            ConvertInto(written, view);
        }

        /// <summary>Converts <paramref name="src"/> (any channel count and depth) into <paramref name="dst"/>'s type.</summary>
        internal static void ConvertInto(Cv.Mat src, Cv.Mat dst)
        {
            Cv.Mat colour = src;
            if (src.Channels() != dst.Channels())
            {
                colour = new Cv.Mat();
                var code = (src.Channels(), dst.Channels()) switch
                {
                    (1, 3) => Cv.ColorConversionCodes.GRAY2BGR,
                    (3, 1) => Cv.ColorConversionCodes.BGR2GRAY,
                    _ => throw new NotSupportedException($"{src.Channels()} to {dst.Channels()} channels")
                };
                Cv.Cv2.CvtColor(src, colour, code);
            }
            colour.ConvertTo(dst, dst.Type());
            if (!ReferenceEquals(colour, src)) colour.Dispose();
        }

        internal void ConvertFrom(Cv.Mat src)
        {
            using var view = View();
            ConvertInto(src, view);
        }

        /// <summary>Copy of the whole image, keeping the ROI.</summary>
        public Image<TColor, TDepth> Clone()
        {
            var res = new Image<TColor, TDepth>(_full.Cols, _full.Rows);
            Array.Copy(_array, res._array, _array.Length);
            res._roi = _roi;
            return res;
        }

        /// <summary>Copy of the ROI.</summary>
        public Image<TColor, TDepth> Copy() => Copy(null);

        /// <summary>Copy of the ROI, only where <paramref name="mask"/> is non-zero when given.</summary>
        public Image<TColor, TDepth> Copy(Image<Gray, byte>? mask)
        {
            var res = new Image<TColor, TDepth>(Width, Height);
            using var view = View();
            using var dst = res.View();
            if (mask == null) view.CopyTo(dst);
            else using (var m = mask.View()) view.CopyTo(dst, m);
            return res;
        }

        /// <summary>Copies the ROI into the ROI of <paramref name="destination"/> (same size).</summary>
        public void CopyTo(Image<TColor, TDepth> destination)
        {
            using var view = View();
            CvInvoke.Run(destination, d => view.CopyTo(d));
        }

        public Image<TOtherColor, TOtherDepth> Convert<TOtherColor, TOtherDepth>()
            where TOtherColor : struct, IColor
            where TOtherDepth : new()
        {
            var res = new Image<TOtherColor, TOtherDepth>(Width, Height);
            using var view = View();
            res.ConvertFrom(view);
            return res;
        }

        public void SetZero()
        {
            using var view = View();
            view.SetTo(Cv.Scalar.All(0));
        }

        public void SetValue(TColor color)
        {
            using var view = View();
            view.SetTo(color.MCvScalar.ToScalar());
        }

        public Image<TColor, TDepth> SmoothGaussian(int kernelSize)
        {
            var res = new Image<TColor, TDepth>(Width, Height);
            CvInvoke.GaussianBlur(this, res, new Size(kernelSize, kernelSize), 0, 0, BorderType.Reflect101);
            return res;
        }

        /// <summary>Values above the threshold are set to it.</summary>
        public Image<TColor, TDepth> ThresholdTrunc(TColor threshold)
            => Map(this, (s, d) => Cv.Cv2.Threshold(s, d, threshold.MCvScalar.V0, 0, Cv.ThresholdTypes.Trunc));

        public void Save(string fileName)
        {
            using var view = View();
            if (!Cv.Cv2.ImWrite(fileName, view))
                throw new IOException($"Cannot write image {fileName}");
        }

        private static Image<TColor, TDepth> Map(Image<TColor, TDepth> src, Action<Cv.Mat, Cv.Mat> op)
        {
            var res = new Image<TColor, TDepth>(src.Width, src.Height);
            using var s = src.View();
            CvInvoke.Run(res, d => op(s, d));
            return res;
        }

        private static Image<TColor, TDepth> Map(Image<TColor, TDepth> a, Image<TColor, TDepth> b, Action<Cv.Mat, Cv.Mat, Cv.Mat> op)
        {
            using var sb = b.View();
            return Map(a, (s, d) => op(s, sb, d));
        }

        // Arithmetic as Emgu defines it: element-wise, saturating to the depth, on the ROI.
        public static Image<TColor, TDepth> operator +(Image<TColor, TDepth> a, Image<TColor, TDepth> b)
            => Map(a, b, (x, y, d) => Cv.Cv2.Add(x, y, d));

        public static Image<TColor, TDepth> operator -(Image<TColor, TDepth> a, Image<TColor, TDepth> b)
            => Map(a, b, (x, y, d) => Cv.Cv2.Subtract(x, y, d));

        public static Image<TColor, TDepth> operator +(Image<TColor, TDepth> a, double v)
            => Map(a, (s, d) => Cv.Cv2.Add(s, Cv.Scalar.All(v), d));

        public static Image<TColor, TDepth> operator -(Image<TColor, TDepth> a, double v)
            => Map(a, (s, d) => Cv.Cv2.Subtract(s, Cv.Scalar.All(v), d));

        public static Image<TColor, TDepth> operator *(Image<TColor, TDepth> a, double v)
            => Map(a, (s, d) => s.ConvertTo(d, s.Type(), v, 0));

        public static Image<TColor, TDepth> operator /(Image<TColor, TDepth> a, double v)
            => Map(a, (s, d) => s.ConvertTo(d, s.Type(), 1.0 / v, 0));

        public void Dispose()
        {
            _full.Dispose();
            if (_handle.IsAllocated) _handle.Free();
            GC.SuppressFinalize(this);
        }
    }
}
