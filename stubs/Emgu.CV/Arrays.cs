// Stand-in for Emgu.CV's array types (Emgu.CV is not served): IInputArray/IOutputArray, Mat, Moments and ConvolutionKernelF,
// each handing its pixels to OpenCvSharp as an OpenCvSharp.Mat.
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Cv = OpenCvSharp;

namespace Emgu.CV
{
    /// <summary>Something OpenCV can read: hands out an OpenCvSharp view of its pixels.</summary>
    public interface IInputArray
    {
        /// <summary>A view of the pixels; <paramref name="owned"/> tells whether the caller must dispose it.</summary>
        Cv.Mat AcquireMat(out bool owned);
    }

    /// <summary>Something OpenCV can write.</summary>
    public interface IOutputArray : IInputArray
    {
        /// <summary>Called after OpenCV wrote into the view: keeps the result where the owner holds its pixels.</summary>
        void ReleaseOutput(Cv.Mat written);
    }

    public interface IInputOutputArray : IOutputArray { }

    /// <summary>An n-dimensional dense array, wrapping an OpenCvSharp.Mat.</summary>
    public class Mat : IInputOutputArray, IDisposable
    {
        internal Cv.Mat M;
        // keeps alive the image whose pinned buffer this Mat may point into
        internal readonly object? Owner;

        public Mat() { M = new Cv.Mat(); }

        public Mat(int rows, int cols, DepthType type, int channels)
        {
            M = new Cv.Mat(rows, cols, Cv.MatType.MakeType((int)type, channels));
        }

        internal Mat(Cv.Mat m, object? owner = null) { M = m; Owner = owner; }

        public static Mat Zeros(int rows, int cols, DepthType type, int channels)
            => new(Cv.Mat.Zeros(rows, cols, Cv.MatType.MakeType((int)type, channels)).ToMat());

        public IntPtr DataPointer => M.Data;

        public int Step => (int)M.Step();

        public int Width => M.Cols;

        public int Height => M.Rows;

        public int NumberOfChannels => M.Channels();

        public void CopyTo(IOutputArray dst) => CvInvoke.Run(dst, d => M.CopyTo(d));

        /// <summary>Copies the raw element data into <paramref name="data"/>.</summary>
        public unsafe void CopyTo<T>(T[] data) where T : unmanaged
        {
            using var c = M.Clone();
            var count = Math.Min(data.Length, (int)(c.Total() * c.ElemSize() / sizeof(T)));
            new ReadOnlySpan<T>((void*)c.Data, count).CopyTo(data);
        }

        public void ConvertTo(IOutputArray dst, DepthType rtype)
            => CvInvoke.Run(dst, d => M.ConvertTo(d, (int)rtype));

        public Image<TColor, TDepth> ToImage<TColor, TDepth>()
            where TColor : struct, IColor
            where TDepth : new()
        {
            var img = new Image<TColor, TDepth>(M.Cols, M.Rows);
            img.ConvertFrom(M);
            return img;
        }

        /// <summary>
        /// AcquireMat stands where Emgu's arrays have GetInputArray; M itself is handed out, never
        /// owned by the caller.
        /// </summary>
        Cv.Mat IInputArray.AcquireMat(out bool owned) { owned = false; return M; }

        void IOutputArray.ReleaseOutput(Cv.Mat written) { }

        public void Dispose()
        {
            M.Dispose();
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>Spatial moments of a contour or image.</summary>
    public class Moments
    {
        /// <summary>
        /// Only M00, M10 and M01 are kept; Emgu's Moments also has the higher and central moments.
        /// </summary>
        public double M00 { get; set; }
        public double M10 { get; set; }
        public double M01 { get; set; }
    }

    /// <summary>A float convolution kernel.</summary>
    public class ConvolutionKernelF : IInputArray, IDisposable
    {
        private readonly float[,] _data;

        public ConvolutionKernelF(float[,] kernel) { _data = kernel; }

        public Cv.Mat AcquireMat(out bool owned)
        {
            owned = true;
            var m = new Cv.Mat(_data.GetLength(0), _data.GetLength(1), Cv.MatType.CV_32FC1);
            for (var r = 0; r < _data.GetLength(0); r++)
                for (var c = 0; c < _data.GetLength(1); c++)
                    m.Set(r, c, _data[r, c]);
            return m;
        }

        public void Dispose() { }
    }
}
