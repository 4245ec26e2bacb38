/*
 * Measures the perpendicular distance from one point to the unbounded line through two others, all
 * held as hidden integer parameters, and reports it with the foot of the perpendicular for a
 * display layer. Process gets the distance from a cross product and the foot from a projection,
 * then scales by PixelSize for the calibrated value. The coordinates are not clamped to the image,
 * and the image is returned unchanged.
 */
using System;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.Structure;
using Serilog;
using MELVANOR.ImageProcessing.Core;
using MELVANOR.Common;

namespace MELVANOR.ImageProcessing.Processors
{
    /// <summary>
    /// Point to line distance measurement tool
    /// </summary>
    public class PointToLineProcessor : ImageProcessorBase
    {
        private static readonly ILogger _logger = Log.ForContext<PointToLineProcessor>();

        public PointToLineProcessor()
        {
            Name = LocalizationHelper.GetString("PointToLineProcessor_Name");
            Description = LocalizationHelper.GetString("PointToLineProcessor_Description");
        }

        protected override void InitializeParameters()
        {
            // Line definition (2 points) - hidden
            Parameters.Add("L1X", new ProcessorParameter("L1X", "L1X", typeof(int), 100) { IsVisible = false });
            Parameters.Add("L1Y", new ProcessorParameter("L1Y", "L1Y", typeof(int), 200) { IsVisible = false });
            Parameters.Add("L2X", new ProcessorParameter("L2X", "L2X", typeof(int), 400) { IsVisible = false });
            Parameters.Add("L2Y", new ProcessorParameter("L2Y", "L2Y", typeof(int), 200) { IsVisible = false });

            // Measurement point - hidden
            Parameters.Add("PX", new ProcessorParameter("PX", "PX", typeof(int), 250) { IsVisible = false });
            Parameters.Add("PY", new ProcessorParameter("PY", "PY", typeof(int), 100) { IsVisible = false });

            // Calibration
            Parameters.Add("PixelSize", new ProcessorParameter("PixelSize", LocalizationHelper.GetString("PointToLineProcessor_PixelSize"), typeof(double), 1.0, null, null, LocalizationHelper.GetString("PointToLineProcessor_PixelSize_Desc")));
            // Unit only labels the output; PixelSize alone scales the pixel distance into it.
            Parameters.Add("Unit", new ProcessorParameter("Unit", LocalizationHelper.GetString("PointToLineProcessor_Unit"), typeof(string), "px", null, null, LocalizationHelper.GetString("PointToLineProcessor_Unit_Desc"), new[] { "px", "mm", "μm", "cm" }));

            // Display
            Parameters.Add("Thickness", new ProcessorParameter("Thickness", LocalizationHelper.GetString("PointToLineProcessor_Thickness"), typeof(int), 2, 1, 10, LocalizationHelper.GetString("PointToLineProcessor_Thickness_Desc")));
        }

        public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
        {
            int l1x = GetParameter<int>("L1X");
            int l1y = GetParameter<int>("L1Y");
            int l2x = GetParameter<int>("L2X");
            int l2y = GetParameter<int>("L2Y");
            int px = GetParameter<int>("PX");
            int py = GetParameter<int>("PY");
            double pixelSize = GetParameter<double>("PixelSize");
            string unit = GetParameter<string>("Unit");
            int thickness = GetParameter<int>("Thickness");

            OutputData.Clear();

            // Line direction vector
            double lineDx = l2x - l1x;
            double lineDy = l2y - l1y;
            double lineLen = Math.Sqrt(lineDx * lineDx + lineDy * lineDy);

            // Perpendicular distance from point to line
            double pixelDistance = 0;
            int footX = px, footY = py;

            // Since the coordinates are integers, lineLen is either 0 or at least 1, so this guard
            // only skips coincident endpoints. In that case the distance stays 0, the foot stays
            // at the measured point, and ProjectionT is not written.
            if (lineLen > 0.001)
            {
                // Cross product gives distance
                double cross = Math.Abs(lineDx * (l1y - py) - lineDy * (l1x - px));
                // The magnitude of the cross product of the line direction with the offset between
                // L1 and P is a parallelogram area, and dividing by the base length leaves its
                // height. With the defaults, direction (300,0), P (250,100) and L1 (100,200) give
                // |300·100 − 0| / 300 = 100 px.
                pixelDistance = cross / lineLen;

                // Foot of perpendicular (projection)
                double t = ((px - l1x) * lineDx + (py - l1y) * lineDy) / (lineLen * lineLen);
                // t is where the foot sits along L1→L2, as a fraction of the line length. The
                // defaults give (150·300 + (−100)·0) / 90000 = 0.5, so the foot is (250,200).
                // Values below 0 or above 1 put the foot beyond the endpoints, and it is still
                // used. The int cast truncates toward zero.
                footX = (int)(l1x + t * lineDx);
                footY = (int)(l1y + t * lineDy);

                OutputData["ProjectionT"] = t;
            }

            double actualDistance = pixelDistance * pixelSize;
            // With unit px only the pixels are shown; other units show the scaled value to four
            // places, followed by the pixels.
            string distanceText = unit == "px"
                ? $"{pixelDistance:F2} px"
                : $"{actualDistance:F4} {unit} ({pixelDistance:F2} px)";

            OutputData["PointToLineResult"] = true;
            OutputData["Line1"] = new Point(l1x, l1y);
            OutputData["Line2"] = new Point(l2x, l2y);
            OutputData["MeasurePoint"] = new Point(px, py);
            OutputData["FootPoint"] = new Point(footX, footY);
            OutputData["PixelDistance"] = pixelDistance;
            OutputData["ActualDistance"] = actualDistance;
            OutputData["Unit"] = unit;
            OutputData["Thickness"] = thickness;
            OutputData["DistanceText"] = distanceText;

            _logger.Information("PointToLine: Distance={Dist}, Foot=({FX},{FY})", distanceText, footX, footY);

            // Nothing is drawn here; the clone gives the caller a separate image.
            return inputImage.Clone();
        }
    }
}
