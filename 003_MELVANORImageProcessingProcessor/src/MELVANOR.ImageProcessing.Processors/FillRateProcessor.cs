/*
 * Computes a solder fill percentage from four user-placed ellipses and grades it against a limit,
 * leaving the image itself untouched. InitializeParameters registers five hidden parameters per
 * ellipse plus a limit and a line thickness. Process reads them back by the same keys, measures
 * two centre-to-centre distances, and writes the ratio, the grade and the ellipse geometry into
 * OutputData for display. Only the ellipse centres enter the calculation; the axes and angles are
 * copied to the output unchanged.
 */
using System;
using Emgu.CV;
using Emgu.CV.Structure;
using Serilog;
using MELVANOR.ImageProcessing.Core;
using MELVANOR.Common;

namespace MELVANOR.ImageProcessing.Processors
{
    /// <summary>
    /// Fill Rate Measurement (幾答量測) — Geometric ratio method.
    /// THT pin hole geometry: FillRate = FillDistance / FullDistance × 100%
    /// 
    /// Four electrode circles define the THT hole cross-section:
    ///   E1 = bottom electrode of insertion hole (bottom limit)
    ///   E2 = top electrode of insertion hole
    ///   E3 = bottom electrode of opposite hole
    ///   E4 = top electrode of opposite hole
    /// 
    /// FullDistance = distance between insertion hole top and bottom electrodes (E2→E1)
    /// FillDistance = portion actually filled by solder (E3→E4, subset of full)
    /// FillRate% = FillDistance / FullDistance × 100%
    /// </summary>
    public class FillRateProcessor : ImageProcessorBase
    {
        private static readonly ILogger _logger = Log.ForContext<FillRateProcessor>();

        public FillRateProcessor()
        {
            Name = LocalizationHelper.GetString("FillRateProcessor_Name");
            Description = LocalizationHelper.GetString("FillRateProcessor_Description");
        }

        /// <summary>
        /// The default centres give a worked case for Process: E1 (200,250) to E2 (220,180) is
        /// sqrt(20²+70²) ≈ 72.80 px, and E3 (200,250) to E4 (210,220) is sqrt(10²+30²) ≈ 31.62 px,
        /// so the rate is about 43.4% and grades FAIL against the default limit of 75.
        /// </summary>
        protected override void InitializeParameters()
        {
            // 4 ellipses (cx, cy, a, b, angle) — hidden parameters
            AddEllipseParams("E1", 200, 250, 60, 50, 0);
            AddEllipseParams("E2", 220, 180, 60, 50, 0);
            AddEllipseParams("E3", 200, 250, 60, 50, 0);
            AddEllipseParams("E4", 210, 220, 55, 45, 0);

            // The limit is in percent, bounded 0 to 100 like the clamped fill rate it is compared
            // with.
            Parameters.Add("THTLimit", new ProcessorParameter(
                "THTLimit", LocalizationHelper.GetString("FillRateProcessor_THTLimit"), typeof(double), 75.0, 0.0, 100.0,
                LocalizationHelper.GetString("FillRateProcessor_THTLimit_Desc")));

            // Thickness plays no part in the measurement; Process only forwards it in OutputData.
            Parameters.Add("Thickness", new ProcessorParameter(
                "Thickness", LocalizationHelper.GetString("FillRateProcessor_Thickness"), typeof(int), 2, 1, 10,
                LocalizationHelper.GetString("FillRateProcessor_Thickness_Desc")));
        }

        /// <summary>
        /// Registers five hidden parameters named by the prefix plus _CX, _CY, _A, _B and _Angle,
        /// with int centres and double axes and angle. Process looks them up with exactly these
        /// strings and types, so both sides must stay in step.
        /// </summary>
        private void AddEllipseParams(string prefix, int cx, int cy, double a, double b, double angle)
        {
            Parameters.Add(prefix + "_CX", new ProcessorParameter(prefix + "_CX", prefix + "_CX",
                typeof(int), cx) { IsVisible = false });
            Parameters.Add(prefix + "_CY", new ProcessorParameter(prefix + "_CY", prefix + "_CY",
                typeof(int), cy) { IsVisible = false });
            Parameters.Add(prefix + "_A", new ProcessorParameter(prefix + "_A", prefix + "_A",
                typeof(double), a) { IsVisible = false });
            Parameters.Add(prefix + "_B", new ProcessorParameter(prefix + "_B", prefix + "_B",
                typeof(double), b) { IsVisible = false });
            Parameters.Add(prefix + "_Angle", new ProcessorParameter(prefix + "_Angle", prefix + "_Angle",
                typeof(double), angle) { IsVisible = false });
        }

        /// <summary>
        /// FullDistance comes from the E1 and E2 centres and FillDistance from the E3 and E4
        /// centres, each as a plain Euclidean distance. Their ratio, capped to 0–100, is the fill
        /// rate.
        /// </summary>
        public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
        {
            double thtLimit = GetParameter<double>("THTLimit");
            int thickness = GetParameter<int>("Thickness");

            int e1cx = GetParameter<int>("E1_CX"); int e1cy = GetParameter<int>("E1_CY");
            int e2cx = GetParameter<int>("E2_CX"); int e2cy = GetParameter<int>("E2_CY");
            int e3cx = GetParameter<int>("E3_CX"); int e3cy = GetParameter<int>("E3_CY");
            int e4cx = GetParameter<int>("E4_CX"); int e4cy = GetParameter<int>("E4_CY");
            double e1a = GetParameter<double>("E1_A"); double e1b = GetParameter<double>("E1_B"); double e1angle = GetParameter<double>("E1_Angle");
            double e2a = GetParameter<double>("E2_A"); double e2b = GetParameter<double>("E2_B"); double e2angle = GetParameter<double>("E2_Angle");
            double e3a = GetParameter<double>("E3_A"); double e3b = GetParameter<double>("E3_B"); double e3angle = GetParameter<double>("E3_Angle");
            double e4a = GetParameter<double>("E4_A"); double e4b = GetParameter<double>("E4_B"); double e4angle = GetParameter<double>("E4_Angle");

            _logger.Debug("FillRate: E1=({E1X},{E1Y}), E2=({E2X},{E2Y}), E3=({E3X},{E3Y}), E4=({E4X},{E4Y})",
                e1cx, e1cy, e2cx, e2cy, e3cx, e3cy, e4cx, e4cy);

            // Clearing first stops keys from an earlier run surviving into this result.
            OutputData.Clear();

            // FullDistance = distance between E2 (top) and E1 (bottom center)
            double fullDx = e2cx - e1cx;
            double fullDy = e2cy - e1cy;
            double fullDistance = Math.Sqrt(fullDx * fullDx + fullDy * fullDy);

            // FillDistance = distance between E3 (top) and E4 (bottom center)
            double fillDx = e4cx - e3cx;
            double fillDy = e4cy - e3cy;
            double fillDistance = Math.Sqrt(fillDx * fillDx + fillDy * fillDy);

            // Fill Rate = FillDistance / FullDistance × 100%
            double fillRate = fullDistance > 0 ? fillDistance / fullDistance * 100.0 : 0;
            // A zero full distance (E1 and E2 on the same centre) yields 0 instead of a division
            // by zero. The clamp caps cases where the E3–E4 span is longer than E1–E2; for
            // example, 90 px over 60 px gives 150%, which becomes 100.
            fillRate = Math.Clamp(fillRate, 0, 100);

            // A rate equal to the limit passes. A zero full distance therefore fails unless the
            // limit is 0.
            string classification = fillRate >= thtLimit ? "PASS" : "FAIL";

            OutputData["FillRateResult"] = true;
            OutputData["FillRate"] = fillRate;
            // VoidRate is the complement of the clamped rate, about 56.6 for the default 43.4%.
            OutputData["VoidRate"] = 100.0 - fillRate;
            OutputData["FullDistance"] = fullDistance;
            OutputData["FillDistance"] = fillDistance;
            OutputData["THTLimit"] = thtLimit;
            OutputData["Classification"] = classification;
            OutputData["Thickness"] = thickness;

            // Each ellipse goes out as a (centre, size, angle) tuple. Casting the axes to int
            // truncates them, so 60.9 becomes 60 in the Size.
            OutputData["E1"] = (new System.Drawing.Point(e1cx, e1cy), new System.Drawing.Size((int)e1a, (int)e1b), e1angle);
            OutputData["E2"] = (new System.Drawing.Point(e2cx, e2cy), new System.Drawing.Size((int)e2a, (int)e2b), e2angle);
            OutputData["E3"] = (new System.Drawing.Point(e3cx, e3cy), new System.Drawing.Size((int)e3a, (int)e3b), e3angle);
            OutputData["E4"] = (new System.Drawing.Point(e4cx, e4cy), new System.Drawing.Size((int)e4a, (int)e4b), e4angle);

            // Uses one decimal place, e.g. "43.4% | FAIL" for the defaults.
            string resultText = $"{fillRate:F1}% | {classification}";
            OutputData["ResultText"] = resultText;

            _logger.Information("FillRate (geometric): {Rate}%, {Class}, FullDist={FD:F1}, FillDist={FiD:F1}",
                fillRate, classification, fullDistance, fillDistance);

            // Nothing is drawn on the image; a clone is returned so the caller gets its own copy,
            // separate from the input.
            return inputImage.Clone();
        }
    }
}
