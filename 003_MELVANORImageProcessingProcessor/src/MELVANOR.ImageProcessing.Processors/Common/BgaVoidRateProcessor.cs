/*
 * Measures the void rate inside BGA solder balls in a grayscale image in two stages.
 * DetectBgaBalls finds ball outlines: it blurs, applies an Otsu threshold, optionally masks to a
 * polygon, closes gaps, and keeps outer contours that pass area and circularity limits. For each
 * ball, DetectVoidsInBga fills the ball contour into a mask, marks pixels inside it that fall in
 * the gray-level band, and records the outer contours of that band as voids, updating the ball
 * object in place. Process sums the areas into one area-weighted rate, judges it and each ball
 * against VoidLimit, and puts everything into OutputData. The returned image is an unmodified
 * clone of the input.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using MELVANOR.ImageProcessing.Core;
using Serilog;

namespace MELVANOR.ImageProcessing.Processors
{
    /// <summary>
    /// BGA空洞率检测处理器（多焊球支持版）
    /// </summary>
    public class BgaVoidRateProcessor : ImageProcessorBase
    {
        /// <summary>
        /// One logger shared by every instance, tagged with this processor type for filtering.
        /// </summary>
        private static readonly ILogger _logger = Log.ForContext<BgaVoidRateProcessor>();

        public BgaVoidRateProcessor()
        {
            Name = LocalizationHelper.GetString("BgaVoidRateProcessor_Name");
            Description = LocalizationHelper.GetString("BgaVoidRateProcessor_Description");
        }

        /// <summary>
        /// The polygon ROI is stored as hidden flat parameters, PolyCount plus PolyX{i}/PolyY{i}
        /// pairs, so it can travel through the generic parameter collection.
        /// </summary>
        protected override void InitializeParameters()
        {
            Parameters.Add("RoiMode", new ProcessorParameter(
                "RoiMode",
                LocalizationHelper.GetString("BgaVoidRateProcessor_RoiMode"),
                typeof(string),
                "None",
                null, null,
                LocalizationHelper.GetString("BgaVoidRateProcessor_RoiMode_Desc"),
                new[] { "None", "Polygon" }
            ));

            // Process reads PolyCount only when RoiMode is "Polygon", and uses it only when it is
            // 3 or more.
            Parameters.Add("PolyCount", new ProcessorParameter("PolyCount", "PolyCount",
                typeof(int), 0,
                null, null, "")
            { IsVisible = false });

            // Reserves slots for up to 32 polygon vertices. Process reads only indices below
            // PolyCount.
            for (int i = 0; i < 32; i++)
            {
                Parameters.Add($"PolyX{i}", new ProcessorParameter($"PolyX{i}", $"PolyX{i}",
                    typeof(int), 0, null, null, "")
                { IsVisible = false });

                Parameters.Add($"PolyY{i}", new ProcessorParameter($"PolyY{i}", $"PolyY{i}",
                    typeof(int), 0, null, null, "")
                { IsVisible = false });
            }

            // Both area limits are in pixels and are compared against each candidate's contour
            // area, before any circularity check.
            Parameters.Add("BgaMinArea", new ProcessorParameter(
                "BgaMinArea",
                LocalizationHelper.GetString("BgaVoidRateProcessor_BgaMinArea"),
                typeof(int), 500, 10, 1000000,
                LocalizationHelper.GetString("BgaVoidRateProcessor_BgaMinArea_Desc")
            ));

            Parameters.Add("BgaMaxArea", new ProcessorParameter(
                "BgaMaxArea",
                LocalizationHelper.GetString("BgaVoidRateProcessor_BgaMaxArea"),
                typeof(int), 500000, 100, 10000000,
                LocalizationHelper.GetString("BgaVoidRateProcessor_BgaMaxArea_Desc")
            ));

            // Gaussian kernel width for ball detection. Process bumps even values to the next odd
            // one.
            Parameters.Add("BgaBlurSize", new ProcessorParameter(
                "BgaBlurSize",
                LocalizationHelper.GetString("BgaVoidRateProcessor_BgaBlurSize"),
                typeof(int), 5, 1, 31,
                LocalizationHelper.GetString("BgaVoidRateProcessor_BgaBlurSize_Desc")
            ));

            // Minimum of 4πA/P². This is 1.0 for a perfect circle and drops for elongated or
            // ragged shapes.
            Parameters.Add("BgaCircularity", new ProcessorParameter(
                "BgaCircularity",
                LocalizationHelper.GetString("BgaVoidRateProcessor_BgaCircularity"),
                typeof(double), 0.5, 0.0, 1.0,
                LocalizationHelper.GetString("BgaVoidRateProcessor_BgaCircularity_Desc")
            ));

            // Together with MaxThreshold, this gives an inclusive gray-level band. Pixels inside a
            // ball that fall in the band count as void.
            Parameters.Add("MinThreshold", new ProcessorParameter(
                "MinThreshold",
                LocalizationHelper.GetString("BgaVoidRateProcessor_MinThreshold"),
                typeof(int), 128, 0, 255,
                LocalizationHelper.GetString("BgaVoidRateProcessor_MinThreshold_Desc")
            ));

            Parameters.Add("MaxThreshold", new ProcessorParameter(
                "MaxThreshold",
                LocalizationHelper.GetString("BgaVoidRateProcessor_MaxThreshold"),
                typeof(int), 255, 0, 255,
                LocalizationHelper.GetString("BgaVoidRateProcessor_MaxThreshold_Desc")
            ));

            Parameters.Add("MinVoidArea", new ProcessorParameter(
                "MinVoidArea",
                LocalizationHelper.GetString("BgaVoidRateProcessor_MinVoidArea"),
                typeof(int), 10, 1, 10000,
                LocalizationHelper.GetString("BgaVoidRateProcessor_MinVoidArea_Desc")
            ));

            // Percent limit. A rate equal to the limit still passes.
            Parameters.Add("VoidLimit", new ProcessorParameter(
                "VoidLimit",
                LocalizationHelper.GetString("BgaVoidRateProcessor_VoidLimit"),
                typeof(double), 25.0, 0.0, 100.0,
                LocalizationHelper.GetString("BgaVoidRateProcessor_VoidLimit_Desc")
            ));

            // Only copied into OutputData here. Nothing in this class draws with it.
            Parameters.Add("Thickness", new ProcessorParameter(
                "Thickness",
                LocalizationHelper.GetString("BgaVoidRateProcessor_Thickness"),
                typeof(int), 2, 1, 10,
                LocalizationHelper.GetString("BgaVoidRateProcessor_Thickness_Desc")
            ));
        }

        public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
        {
            string roiMode = GetParameter<string>("RoiMode");
            int bgaMinArea = GetParameter<int>("BgaMinArea");
            int bgaMaxArea = GetParameter<int>("BgaMaxArea");
            int bgaBlurSize = GetParameter<int>("BgaBlurSize");
            double bgaMinCircularity = GetParameter<double>("BgaCircularity");
            int minThreshold = GetParameter<int>("MinThreshold");
            int maxThreshold = GetParameter<int>("MaxThreshold");
            int minVoidArea = GetParameter<int>("MinVoidArea");
            double voidLimit = GetParameter<double>("VoidLimit");
            int thickness = GetParameter<int>("Thickness");

            // GaussianBlur needs an odd kernel size, so 4 becomes 5 while 5 stays 5.
            if (bgaBlurSize % 2 == 0) bgaBlurSize++;

            // Clearing first matters because the no-ball branch writes no FillRate key, so a stale
            // value from an earlier run would otherwise remain.
            OutputData.Clear();
            int width = inputImage.Width;
            int height = inputImage.Height;

            Image<Gray, byte> roiMask = null;
            if (roiMode == "Polygon")
            {
                int pointCount = GetParameter<int>("PolyCount");
                // With fewer than 3 vertices no mask is built, roiMask stays null, and the whole
                // image is searched.
                if (pointCount >= 3)
                {
                    Point[] pts = new Point[pointCount];
                    for (int i = 0; i < pointCount; i++)
                        pts[i] = new Point(GetParameter<int>($"PolyX{i}"), GetParameter<int>($"PolyY{i}"));

                    roiMask = new Image<Gray, byte>(width, height);  // 全黑背景
                    using (VectorOfPoint vp = new VectorOfPoint(pts))
                    using (VectorOfVectorOfPoint vvp = new VectorOfVectorOfPoint(vp))
                    {
                        // A thickness of -1 fills the polygon interior with 255, so the mask is
                        // white inside the ROI and black elsewhere.
                        CvInvoke.DrawContours(roiMask, vvp, 0, new MCvScalar(255), -1);
                        _logger.Debug("ROI Polygon: {Count} points", pointCount);
                    }
                }
            }

            OutputData["RoiMode"] = roiMode;
            // Cloned because the local roiMask is disposed before Process returns.
            OutputData["RoiMask"] = roiMask?.Clone();  // 本地 roiMask 随后释放

            _logger.Debug("BgaVoidRate 两步法: BgaArea=[{Min},{Max}], Blur={Blur}, Circ={Circ}, Thresh=[{TMin},{TMax}]",
                bgaMinArea, bgaMaxArea, bgaBlurSize, bgaMinCircularity, minThreshold, maxThreshold);

            // === 第一步：BGA检测 ===
            List<BgaBallInfo> bgaBalls = DetectBgaBalls(inputImage, bgaBlurSize,
                bgaMinArea, bgaMaxArea, bgaMinCircularity, roiMask);

            _logger.Information("第一步完成: 检测到 {Count} 个BGA焊球", bgaBalls.Count);

            // With no balls, the run still reports success with zero totals, a rate of 0 and
            // classification "N/A", and skips the void stage.
            if (bgaBalls.Count == 0)
            {
                OutputData["BgaVoidResult"] = true;
                OutputData["BgaCount"] = 0;
                OutputData["BgaBalls"] = bgaBalls;
                OutputData["VoidRate"] = 0.0;
                OutputData["Classification"] = "N/A";
                OutputData["ResultText"] = "No BGA detected";
                OutputData["Thickness"] = thickness;
                OutputData["VoidLimit"] = voidLimit;
                OutputData["TotalBgaArea"] = 0;
                OutputData["TotalVoidArea"] = 0;
                OutputData["TotalVoidCount"] = 0;

                roiMask?.Dispose();

                return inputImage.Clone();
            }

            // === 第二步：空洞检测 ===
            int totalBgaArea = 0;
            int totalVoidArea = 0;
            int totalVoidCount = 0;

            // DetectVoidsInBga replaces each ball's BgaArea with its filled-mask pixel count
            // before it is summed here, so the totals use that count, not the detection-time
            // contour area.
            foreach (var bga in bgaBalls)
            {
                DetectVoidsInBga(inputImage, bga, minThreshold, maxThreshold, minVoidArea);
                totalBgaArea += bga.BgaArea;
                totalVoidArea += bga.VoidPixels;
                totalVoidCount += bga.Voids.Count;
            }

            // The rate is area-weighted, not an average of per-ball rates. Example: balls of 1000
            // and 3000 pixels with 300 and 100 void pixels give 400/4000 = 10%, while averaging
            // 30% and 3.3% would give 16.7%.
            double voidRate = totalBgaArea > 0 ? (totalVoidArea / (double)totalBgaArea) * 100.0 : 0;
            string classification = voidRate <= voidLimit ? "PASS" : "FAIL";

            // Each ball is judged on its own rate, so one ball can FAIL while the overall result
            // passes.
            foreach (var bga in bgaBalls)
            {
                bga.Classification = bga.VoidRate <= voidLimit ? "PASS" : "FAIL";
            }

            _logger.Information("第二步完成: 总气泡率={VoidRate:F1}%, 气泡数={Count}, 判定={Class}",
                voidRate, totalVoidCount, classification);

            OutputData["BgaVoidResult"] = true;
            OutputData["BgaCount"] = bgaBalls.Count;
            OutputData["BgaBalls"] = bgaBalls;
            OutputData["VoidRate"] = voidRate;
            OutputData["FillRate"] = 100.0 - voidRate;
            OutputData["TotalBgaArea"] = totalBgaArea;
            OutputData["TotalVoidArea"] = totalVoidArea;
            OutputData["TotalVoidCount"] = totalVoidCount;
            OutputData["VoidLimit"] = voidLimit;
            OutputData["Classification"] = classification;
            OutputData["Thickness"] = thickness;
            OutputData["ResultText"] = $"Void: {voidRate:F1}% | {classification} | BGA×{bgaBalls.Count}";

            roiMask?.Dispose();
            return inputImage.Clone();
        }

        /// <summary>
        /// Returns candidate balls sorted by area, largest first, with Index numbered from 1. The
        /// input image is not modified.
        /// </summary>
        private List<BgaBallInfo> DetectBgaBalls(Image<Gray, byte> input, int blurSize,
            int minArea, int maxArea, double minCircularity, Image<Gray, byte> roiMask)
        {
            List<BgaBallInfo> bgaBalls = new List<BgaBallInfo>();
            int width = input.Width;
            int height = input.Height;

            Image<Gray, byte> blurred = new Image<Gray, byte>(width, height);
            CvInvoke.GaussianBlur(input, blurred, new Size(blurSize, blurSize), 0);

            Image<Gray, byte> binary = new Image<Gray, byte>(width, height);
            // Otsu picks the threshold itself, so the 0 passed here is ignored. Pixels above the
            // chosen level become 255 and form the ball candidates.
            CvInvoke.Threshold(blurred, binary, 0, 255, ThresholdType.Otsu | ThresholdType.Binary);

            if (roiMask != null)
            {
                // Clears every foreground pixel outside the polygon, so balls cut by the ROI edge
                // keep only their inside part.
                CvInvoke.BitwiseAnd(binary, roiMask, binary);
            }

            Mat kernel = CvInvoke.GetStructuringElement(ElementShape.Ellipse, new Size(5, 5), new Point(-1, -1));
            // Two passes of a 5×5 elliptical closing bridge small dark gaps and notches, so one
            // ball is less likely to split into several contours.
            CvInvoke.MorphologyEx(binary, binary, MorphOp.Close, kernel, new Point(-1, -1), 2, BorderType.Default, new MCvScalar(0));

            using (VectorOfVectorOfPoint contours = new VectorOfVectorOfPoint())
            using (Mat hierarchy = new Mat())
            {
                // External retrieval returns only outer boundaries. Holes inside a ball, such as
                // voids, do not become separate candidates.
                CvInvoke.FindContours(binary, contours, hierarchy, RetrType.External, ChainApproxMethod.ChainApproxSimple);

                int index = 0;
                for (int i = 0; i < contours.Size; i++)
                {
                    double area = CvInvoke.ContourArea(contours[i]);
                    if (area < minArea || area > maxArea) continue;

                    double arcLength = CvInvoke.ArcLength(contours[i], true);
                    // Guards the circularity formula against dividing by a zero or tiny perimeter.
                    if (arcLength < 1) continue;

                    // Example: a circle of radius 10 has area ≈314.2 and perimeter ≈62.8, giving
                    // ≈1.0. A 20×20 square gives 4π·400/6400 ≈ 0.785.
                    double circularity = 4 * Math.PI * area / (arcLength * arcLength);
                    if (circularity < minCircularity) continue;

                    // FitEllipse requires at least 5 points. ChainApproxSimple can reduce a smooth
                    // blob to fewer than that.
                    if (contours[i].Size < 5) continue;

                    RotatedRect fittedEllipse = CvInvoke.FitEllipse(contours[i]);
                    Emgu.CV.Moments m = CvInvoke.Moments(contours[i]);
                    // M00 is the contour area. Skipping values below 1 avoids dividing by near
                    // zero in the centroid below.
                    if (m.M00 < 1) continue;

                    // This numbering is provisional. It is rewritten after the sort.
                    index++;

                    BgaBallInfo bga = new BgaBallInfo
                    {
                        Index = index,
                        CenterX = m.M10 / m.M00,
                        CenterY = m.M01 / m.M00,
                        FittedEllipse = fittedEllipse,
                        ContourPoints = contours[i].ToArray(),
                        BgaArea = (int)area,
                        Circularity = circularity
                    };

                    bgaBalls.Add(bga);
                }

                // Sorted by contour area descending, then renumbered 1..n, so Index reflects size
                // rank rather than scan order.
                bgaBalls.Sort((a, b) => b.BgaArea.CompareTo(a.BgaArea));
                for (int i = 0; i < bgaBalls.Count; i++) bgaBalls[i].Index = i + 1;

                blurred.Dispose();
                binary.Dispose();
                kernel.Dispose();
                return bgaBalls;
            }
        }

        /// <summary>
        /// Updates bga in place: BgaArea, Voids, VoidPixels and VoidRate. Voids are only appended,
        /// so calling it twice on the same ball would add duplicate entries.
        /// </summary>
        private void DetectVoidsInBga(Image<Gray, byte> input, BgaBallInfo bga, int minThresh, int maxThresh, int minVoidArea)
        {
            int width = input.Width;
            int height = input.Height;

            Image<Gray, byte> bgaMask = new Image<Gray, byte>(width, height);
            using (VectorOfPoint vp = new VectorOfPoint(bga.ContourPoints))
            using (VectorOfVectorOfPoint vvp = new VectorOfVectorOfPoint(vp))
            {
                CvInvoke.DrawContours(bgaMask, vvp, 0, new MCvScalar(255), -1);
            }

            // Counts the filled interior plus its boundary pixels. This can be larger than the
            // contour area found during detection, and it becomes the ball's BgaArea.
            int bgaArea = CvInvoke.CountNonZero(bgaMask);
            bga.BgaArea = bgaArea;

            // Starts all zero, so pixels outside the ball mask can never be marked as void.
            Image<Gray, byte> voidBinary = new Image<Gray, byte>(width, height);

            byte[,,] inputData = input.Data;
            byte[,,] binaryData = voidBinary.Data;
            byte[,,] maskData = bgaMask.Data;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (maskData[y, x, 0] > 0)
                    {
                        byte val = inputData[y, x, 0];
                        // The band is inclusive at both ends. With the defaults 128..255, every
                        // pixel of 128 or brighter inside the ball is marked.
                        binaryData[y, x, 0] = (val >= minThresh && val <= maxThresh) ? (byte)255 : (byte)0;
                    }
                }
            }

            using (VectorOfVectorOfPoint contours = new VectorOfVectorOfPoint())
            using (Mat hierarchy = new Mat())
            {
                // Again only outer boundaries are taken. A marked region with a hole counts by its
                // outer contour area.
                CvInvoke.FindContours(voidBinary, contours, hierarchy, RetrType.External, ChainApproxMethod.ChainApproxSimple);

                int totalVoidPixels = 0;

                for (int i = 0; i < contours.Size; i++)
                {
                    double area = CvInvoke.ContourArea(contours[i]);
                    if (area < minVoidArea) continue;

                    Emgu.CV.Moments m = CvInvoke.Moments(contours[i]);
                    if (m.M00 < 1) continue;

                    // Void size is the rounded polygon area of the contour, while BgaArea is a
                    // pixel count. The two can differ slightly for the same region.
                    totalVoidPixels += (int)Math.Round(area);

                    VoidInfo voidInfo = new VoidInfo
                    {
                        Index = bga.Voids.Count + 1,
                        CenterX = m.M10 / m.M00,
                        CenterY = m.M01 / m.M00,
                        Area = area,
                        AreaPercent = bgaArea > 0 ? (area / bgaArea) * 100.0 : 0,
                        BoundingBox = CvInvoke.BoundingRectangle(contours[i]),
                        ContourPoints = contours[i].ToArray()
                    };

                    bga.Voids.Add(voidInfo);
                }

                bga.VoidPixels = totalVoidPixels;
                // Example: 120 void pixels in a 1500-pixel ball give 8%.
                bga.VoidRate = bgaArea > 0 ? (totalVoidPixels / (double)bgaArea) * 100.0 : 0;

                // Largest void first, renumbered 1..n so Index reflects size rank.
                bga.Voids.Sort((a, b) => b.Area.CompareTo(a.Area));
                for (int j = 0; j < bga.Voids.Count; j++) bga.Voids[j].Index = j + 1;

                bgaMask.Dispose();
                voidBinary.Dispose();
            }
        }
    }

    /// <summary>
    /// Per-ball result. DetectBgaBalls fills the geometry, DetectVoidsInBga fills the void fields,
    /// and Process sets Classification.
    /// </summary>
    public class BgaBallInfo
    {
        public int Index { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public RotatedRect FittedEllipse { get; set; }
        /// <summary>
        /// First holds the truncated contour area, then is overwritten with the filled-mask pixel
        /// count.
        /// </summary>
        public int BgaArea { get; set; }
        public double Circularity { get; set; }
        /// <summary>
        /// Sum of the rounded void contour areas that passed MinVoidArea.
        /// </summary>
        public int VoidPixels { get; set; }
        public double VoidRate { get; set; }
        public Point[] ContourPoints { get; set; } = Array.Empty<Point>();
        /// <summary>
        /// Stays "N/A" until Process judges the ball against VoidLimit.
        /// </summary>
        public string Classification { get; set; } = "N/A";
        public List<VoidInfo> Voids { get; set; } = new List<VoidInfo>();
    }

    /// <summary>
    /// One void region inside a ball, in full-image pixel coordinates.
    /// </summary>
    public class VoidInfo
    {
        public int Index { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        /// <summary>
        /// Unrounded contour area. The ball's VoidPixels sums these values after rounding.
        /// </summary>
        public double Area { get; set; }
        public double AreaPercent { get; set; }
        public Rectangle BoundingBox { get; set; }
        public Point[] ContourPoints { get; set; } = Array.Empty<Point>();
    }
}
