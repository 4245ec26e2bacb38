// Stand-in for Emgu.CV.Util (Emgu.CV is not served): the vectors the processors use.
using System.Drawing;
using Cv = OpenCvSharp;

namespace Emgu.CV.Util
{
    public class VectorOfPoint : IInputArray, IDisposable
    {
        private readonly Point[] _points;

        public VectorOfPoint(Point[] values) { _points = (Point[])values.Clone(); }

        public int Size => _points.Length;

        public Point[] ToArray() => (Point[])_points.Clone();

        internal Cv.Point[] ToCv() => Array.ConvertAll(_points, p => new Cv.Point(p.X, p.Y));

        public Cv.Mat AcquireMat(out bool owned)
        {
            owned = true;
            return Cv.Mat.FromArray(ToCv());
        }

        /// <summary>
        /// Dispose does nothing here because the points sit in a managed array, whereas Emgu's
        /// VectorOfPoint frees its native vector on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    public class VectorOfVectorOfPoint : IDisposable
    {
        private readonly List<VectorOfPoint> _items = new();

        public VectorOfVectorOfPoint() { }

        public VectorOfVectorOfPoint(params VectorOfPoint[] values) { _items.AddRange(values); }

        public int Size => _items.Count;

        public VectorOfPoint this[int index] => _items[index];

        internal Cv.Point[][] ToCv() => _items.Select(v => v.ToCv()).ToArray();

        internal void Set(Cv.Point[][] contours)
        {
            _items.Clear();
            _items.AddRange(contours.Select(c => new VectorOfPoint(Array.ConvertAll(c, p => new Point(p.X, p.Y)))));
        }

        public void Dispose() { }
    }

    /// <summary>A vector of Mats; elements share their data with the Mats pushed and handed out, as in Emgu.</summary>
    public class VectorOfMat : IDisposable
    {
        private readonly List<Mat> _items = new();

        public void Push(Mat value) => _items.Add(Share(value));

        public Mat this[int index] => Share(_items[index]);

        internal Cv.Mat[] ToCv() => _items.Select(m => m.M).ToArray();

        internal void Set(Cv.Mat[] mats)
        {
            Clear();
            _items.AddRange(mats.Select(m => new Mat(m)));
        }

        private static Mat Share(Mat m)
            => new(m.M.Empty() ? new Cv.Mat() : new Cv.Mat(m.M, new Cv.Rect(0, 0, m.M.Cols, m.M.Rows)), m.Owner);

        private void Clear()
        {
            foreach (var m in _items) m.Dispose();
            _items.Clear();
        }

        public void Dispose() => Clear();
    }
}
