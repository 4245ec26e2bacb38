/*
 * Measures the angle at a vertex between two points read from hidden parameters; the pixels of the
 * input image play no part. Process reads the three points and computes the unsigned angle between
 * the vectors from the vertex to each point. It then finds each vector's direction and a signed
 * sweep between them. Points, angles and text go into OutputData for drawing, and the image comes
 * back as an unmodified clone.
 */
using System;
using System.Drawing;
using System.Text;
using Emgu.CV;
using Emgu.CV.Structure;
using MELVANOR.ImageProcessing.Core;
using Serilog;

namespace MELVANOR.ImageProcessing.Processors
{
    public class AngleMeasurementProcessor : ImageProcessorBase
    {
        private static readonly ILogger _logger = Log.ForContext<AngleMeasurementProcessor>();

        public AngleMeasurementProcessor()
        {
            Name = LocalizationHelper.GetString("AngleMeasurementProcessor_Name");
            Description = LocalizationHelper.GetString("AngleMeasurementProcessor_Description");
        }

        protected override void InitializeParameters()
        {
            // The defaults put A 150 units along -x and B 150 units along -y from V, so the
            // starting angle is 90 degrees.
            Parameters.Add("VX", new ProcessorParameter("VX", "VX",
                typeof(double), 250.0, null, null, "") { IsVisible = false });
            Parameters.Add("VY", new ProcessorParameter("VY", "VY",
                typeof(double), 250.0, null, null, "") { IsVisible = false });

            Parameters.Add("AX", new ProcessorParameter("AX", "AX",
                typeof(double), 100.0, null, null, "") { IsVisible = false });
            Parameters.Add("AY", new ProcessorParameter("AY", "AY",
                typeof(double), 250.0, null, null, "") { IsVisible = false });

            Parameters.Add("BX", new ProcessorParameter("BX", "BX",
                typeof(double), 250.0, null, null, "") { IsVisible = false });
            Parameters.Add("BY", new ProcessorParameter("BY", "BY",
                typeof(double), 100.0, null, null, "") { IsVisible = false });

        }

        public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
        {
            // 读取顶点和两个端点的坐标
            double vx = GetParameter<double>("VX");
            double vy = GetParameter<double>("VY");

            double ax = GetParameter<double>("AX");
            double ay = GetParameter<double>("AY");

            double bx = GetParameter<double>("BX");
            double by = GetParameter<double>("BY");

            // Clearing first means no key from an earlier run is left beside this run's results.
            OutputData.Clear();

            // 向量：V->A 和 V->B
            double vax = ax - vx;
            double vay = ay - vy;
            double vbx = bx - vx;
            double vby = by - vy;

            double la = Math.Sqrt(vax * vax + vay * vay);
            double lb = Math.Sqrt(vbx * vbx + vby * vby);

            double angleDeg = 0.0;

            // A vector shorter than 0.001 has no usable direction and would be a near-zero
            // divisor, so a point lying on the vertex leaves the angle at 0.
            if (la > 0.001 && lb > 0.001)
            {
                double dot = vax * vbx + vay * vby;
                // Rounding can push the ratio just past 1 or -1, and Math.Acos returns NaN there.
                double cos = Math.Clamp(dot / (la * lb), -1.0, 1.0); // 夹紧到 [-1, 1]
                angleDeg = Math.Acos(cos) * 180.0 / Math.PI;// 反余弦函数（夹角角度计算）
            }

            // Atan2 gives each ray's direction in (-180, 180] degrees; it runs even for a
            // degenerate vector, and Atan2(0, 0) yields 0.
            double startRad = Math.Atan2(vay, vax);
            double endRad = Math.Atan2(vby, vbx);

            double startDeg = startRad * 180.0 / Math.PI;
            double endDeg = endRad * 180.0 / Math.PI;

            // Wrapping keeps the sweep within [-180, 180] so the arc takes the short way round;
            // with the defaults, start is 180 and end is -90, so the raw sweep is -270, which
            // wraps to 90.
            double sweepDeg = endDeg - startDeg;
            if (sweepDeg > 180) sweepDeg -= 360;
            if (sweepDeg < -180) sweepDeg += 360;
            string angleText = $"{angleDeg:F2} deg";

            // 输出（用于绘制与显示）
            OutputData["AngleMeasurementResult"] = true;

            // Coordinates are rounded to whole pixels for drawing, while the angle values keep
            // full precision.
            OutputData["Vertex"] = new Point((int)Math.Round(vx), (int)Math.Round(vy));
            OutputData["PointA"] = new Point((int)Math.Round(ax), (int)Math.Round(ay));
            OutputData["PointB"] = new Point((int)Math.Round(bx), (int)Math.Round(by));

            OutputData["AngleDeg"] = angleDeg;
            OutputData["ArcStartAngle"] = startDeg;
            OutputData["ArcSweepAngle"] = sweepDeg;

            OutputData["AngleText"] = angleText;

            _logger.Information("AngleMeasurement: Angle={Angle}, V=({VX},{VY}), A=({AX},{AY}), B=({BX},{BY})",
                angleText, vx, vy, ax, ay, bx, by);

            // 直接返回原图，让 Canvas 绘制标注
            return inputImage.Clone();
        }
    }
}
