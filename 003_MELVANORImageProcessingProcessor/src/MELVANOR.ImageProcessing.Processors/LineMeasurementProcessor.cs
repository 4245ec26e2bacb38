/*
 * Measures the straight-line distance and direction between two hidden endpoint parameters on a
 * grayscale image, optionally scaled by a pixel size, without altering the image. Process clamps
 * the endpoints into the image and computes the pixel distance and angle. It multiplies by
 * PixelSize for the calibrated value and places the points, numbers and a ready-made label text
 * into OutputData for a display layer to draw.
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
    /// Line distance measurement tool
    /// </summary>
    public class LineMeasurementProcessor : ImageProcessorBase
    {
        private static readonly ILogger _logger = Log.ForContext<LineMeasurementProcessor>();

        public LineMeasurementProcessor()
        {
            Name = LocalizationHelper.GetString("LineMeasurementProcessor_Name");
            Description = LocalizationHelper.GetString("LineMeasurementProcessor_Description");
        }

        protected override void InitializeParameters()
        {
            // Line endpoints
            Parameters.Add("X1", new ProcessorParameter("X1", LocalizationHelper.GetString("LineMeasurementProcessor_X1"), typeof(int), 100, null, null, LocalizationHelper.GetString("LineMeasurementProcessor_X1_Desc")) { IsVisible = false });
            Parameters.Add("Y1", new ProcessorParameter("Y1", LocalizationHelper.GetString("LineMeasurementProcessor_Y1"), typeof(int), 100, null, null, LocalizationHelper.GetString("LineMeasurementProcessor_Y1_Desc")) { IsVisible = false });
            Parameters.Add("X2", new ProcessorParameter("X2", LocalizationHelper.GetString("LineMeasurementProcessor_X2"), typeof(int), 400, null, null, LocalizationHelper.GetString("LineMeasurementProcessor_X2_Desc")) { IsVisible = false });
            Parameters.Add("Y2", new ProcessorParameter("Y2", LocalizationHelper.GetString("LineMeasurementProcessor_Y2"), typeof(int), 400, null, null, LocalizationHelper.GetString("LineMeasurementProcessor_Y2_Desc")) { IsVisible = false });

            // Calibration parameters
            Parameters.Add("PixelSize", new ProcessorParameter("PixelSize", LocalizationHelper.GetString("LineMeasurementProcessor_PixelSize"), typeof(double), 1.0, null, null, LocalizationHelper.GetString("LineMeasurementProcessor_PixelSize_Desc")));
            // PixelSize, registered just above, is a plain multiplier from pixels to this unit.
            // The code does no conversion between units, so PixelSize must already be given per
            // pixel in the chosen unit.
            Parameters.Add("Unit", new ProcessorParameter("Unit", LocalizationHelper.GetString("LineMeasurementProcessor_Unit"), typeof(string), "px", null, null, LocalizationHelper.GetString("LineMeasurementProcessor_Unit_Desc"), new[] { "px", "mm", "μm", "cm" }));

            // Display parameters
            Parameters.Add("Thickness", new ProcessorParameter("Thickness", LocalizationHelper.GetString("LineMeasurementProcessor_Thickness"), typeof(int), 2, 1, 10, LocalizationHelper.GetString("LineMeasurementProcessor_Thickness_Desc")));
            // ShowLabel and Thickness are passed through to OutputData untouched, since Process
            // draws nothing.
            Parameters.Add("ShowLabel", new ProcessorParameter("ShowLabel", LocalizationHelper.GetString("LineMeasurementProcessor_ShowLabel"), typeof(bool), true, null, null, LocalizationHelper.GetString("LineMeasurementProcessor_ShowLabel_Desc")));
        }

        public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
        {
            // Get parameters
            int x1 = GetParameter<int>("X1");
            int y1 = GetParameter<int>("Y1");
            int x2 = GetParameter<int>("X2");
            int y2 = GetParameter<int>("Y2");
            double pixelSize = GetParameter<double>("PixelSize");
            string unit = GetParameter<string>("Unit");
            int thickness = GetParameter<int>("Thickness");
            bool showLabel = GetParameter<bool>("ShowLabel");

            _logger.Debug("LineMeasurement: ({X1},{Y1}) -> ({X2},{Y2}), PixelSize={PixelSize}, Unit={Unit}", 
                x1, y1, x2, y2, pixelSize, unit);

            // Clearing before any output keeps a previous run's keys from lingering.
            OutputData.Clear();

            // Ensure coordinates are within image bounds
            x1 = Math.Clamp(x1, 0, inputImage.Width - 1);
            // Clamping to Width - 1 and Height - 1 puts each point on a real pixel. On a 300×300
            // image the default second point (400,400) becomes (299,299), and the reported points
            // and distance use these clamped values, not the stored parameters.
            y1 = Math.Clamp(y1, 0, inputImage.Height - 1);
            x2 = Math.Clamp(x2, 0, inputImage.Width - 1);
            y2 = Math.Clamp(y2, 0, inputImage.Height - 1);

            // Calculate Euclidean distance
            double dx = x2 - x1;
            double dy = y2 - y1;
            // With those defaults dx = dy = 199, giving 199·√2 ≈ 281.43 px, and Atan2 turns the
            // same deltas into 45°. Because image y grows downward, positive angles point down on
            // screen. Angles lie between -180 and 180 degrees, and coincident points give 0.
            double pixelDistance = Math.Sqrt(dx * dx + dy * dy);

            // Apply calibration
            double actualDistance = pixelDistance * pixelSize;

            // Calculate angle
            double angle = Math.Atan2(dy, dx) * 180.0 / Math.PI;

            // Output measurement data for display layer
            OutputData["MeasurementType"] = "Line";
            OutputData["Point1"] = new Point(x1, y1);
            OutputData["Point2"] = new Point(x2, y2);
            OutputData["PixelDistance"] = pixelDistance;
            OutputData["ActualDistance"] = actualDistance;
            OutputData["Unit"] = unit;
            OutputData["Angle"] = angle;
            OutputData["Thickness"] = thickness;
            OutputData["ShowLabel"] = showLabel;

            // Output formatted distance text
            string distanceText = unit == "px" 
                ? $"{pixelDistance:F2} px" 
                : $"{actualDistance:F4} {unit} ({pixelDistance:F2} px)";
            // With unit px only the pixel distance is shown, and PixelSize does not affect the
            // text, though ActualDistance still carries the scaled value. Otherwise, e.g.
            // PixelSize 0.01 with mm, the text reads "2.8143 mm (281.43 px)".
            OutputData["MeasurementText"] = distanceText;

            _logger.Information("LineMeasurement completed: Distance={Distance}, Angle={Angle:F2}°",
                distanceText, angle);

            // Return original image
            return inputImage.Clone();
        }
    }
}
