/*
 * Wraps EllipseDetector as a configurable processor that can limit detection to a polygon region
 * of interest. Process reads a hidden vertex list from the parameters. When the list has at least
 * three vertices, Process fills that polygon into a mask the size of the input. The detector is
 * configured from the visible parameters and run on the unchanged input with that mask. Its list
 * of EllipseInfo goes into OutputData together with the count and line thickness, the mask is
 * disposed, and the returned image is a clone of the input.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using System.Drawing;
using Serilog;
using MELVANOR.ImageProcessing.Core;

namespace MELVANOR.ImageProcessing.Processors
{
    /// <summary>
    /// 椭圆检测处理器
    /// </summary>
    public class EllipseDetectionProcessor : ImageProcessorBase
    {
        private static readonly ILogger _logger = Log.ForContext<EllipseDetectionProcessor>();

        public EllipseDetectionProcessor()
        {
            Name = LocalizationHelper.GetString("EllipseDetectionProcessor_Name");
            Description = LocalizationHelper.GetString("EllipseDetectionProcessor_Description");
        }

        protected override void InitializeParameters()
        {
            // Hidden parameters hold the ROI polygon. PolyCount says how many vertex slots are in
            // use, and values below 3 disable the ROI.
            Parameters.Add("PolyCount", new ProcessorParameter("PolyCount", "PolyCount", typeof(int), 0, null, null, "", null) { IsVisible = false });
            // Registers the slots PolyX0..PolyX31 and PolyY0..PolyY31, room for 32 vertices.
            for (int i = 0; i < 32; i++)
            {
                Parameters.Add($"PolyX{i}", new ProcessorParameter($"PolyX{i}", $"PolyX{i}", typeof(int), 0, null, null, "", null) { IsVisible = false });
                Parameters.Add($"PolyY{i}", new ProcessorParameter($"PolyY{i}", $"PolyY{i}", typeof(int), 0, null, null, "", null) { IsVisible = false });
            }

            // Lower bound of the inclusive gray range used when UseOtsu is off; a pixel equal to
            // it counts as target.
            Parameters.Add("MinThreshold", new ProcessorParameter(
                "MinThreshold",
                LocalizationHelper.GetString("EllipseDetectionProcessor_MinThreshold"),
                typeof(int),
                64,
                0,
                255,
                LocalizationHelper.GetString("EllipseDetectionProcessor_MinThreshold_Desc")
            ));

            // Upper bound of that range; if it is set below MinThreshold no pixel qualifies and no
            // ellipse is found.
            Parameters.Add("MaxThreshold", new ProcessorParameter(
                "MaxThreshold",
                LocalizationHelper.GetString("EllipseDetectionProcessor_MaxThreshold"),
                typeof(int),
                192,
                0,
                255,
                LocalizationHelper.GetString("EllipseDetectionProcessor_MaxThreshold_Desc")
            ));

            // When on, the detector ignores both thresholds and lets Otsu choose the cut.
            Parameters.Add("UseOtsu", new ProcessorParameter(
                "UseOtsu",
                LocalizationHelper.GetString("EllipseDetectionProcessor_UseOtsu"),
                typeof(bool),
                false,
                null,
                null,
                LocalizationHelper.GetString("EllipseDetectionProcessor_UseOtsu_Desc")
            ));

            // The floor of 5 matches the detector, which never fits a contour with fewer than 5
            // points whatever this value says.
            Parameters.Add("MinContourPoints", new ProcessorParameter(
                "MinContourPoints",
                LocalizationHelper.GetString("EllipseDetectionProcessor_MinContourPoints"),
                typeof(int),
                30,
                5,
                1000,
                LocalizationHelper.GetString("EllipseDetectionProcessor_MinContourPoints_Desc")
            ));

            Parameters.Add("MinArea", new ProcessorParameter(
                "MinArea",
                LocalizationHelper.GetString("EllipseDetectionProcessor_MinArea"),
                typeof(double),
                100.0,
                0.0,
                1000000.0,
                LocalizationHelper.GetString("EllipseDetectionProcessor_MinArea_Desc")
            ));

            Parameters.Add("MaxArea", new ProcessorParameter(
                "MaxArea",
                LocalizationHelper.GetString("EllipseDetectionProcessor_MaxArea"),
                typeof(double),
                1000000.0,
                0.0,
                10000000.0,
                LocalizationHelper.GetString("EllipseDetectionProcessor_MaxArea_Desc")
            ));

            // 0 accepts only exact circles and 1 accepts every shape; the default 0.95 corresponds
            // to a minor-to-major axis ratio of about 0.31.
            Parameters.Add("MaxEccentricity", new ProcessorParameter(
                "MaxEccentricity",
                LocalizationHelper.GetString("EllipseDetectionProcessor_MaxEccentricity"),
                typeof(double),
                0.95,
                0.0,
                1.0,
                LocalizationHelper.GetString("EllipseDetectionProcessor_MaxEccentricity_Desc")
            ));

            // Limit on the mean deviation of contour points from the fitted ellipse, in roughly
            // pixel units as ComputeFitError measures it.
            Parameters.Add("MaxFitError", new ProcessorParameter(
                "MaxFitError",
                LocalizationHelper.GetString("EllipseDetectionProcessor_MaxFitError"),
                typeof(double),
                5.0,
                0.0,
                50.0,
                LocalizationHelper.GetString("EllipseDetectionProcessor_MaxFitError_Desc")
            ));

            // Not used for detection; it is handed to the detector and copied into OutputData for
            // drawing.
            Parameters.Add("Thickness", new ProcessorParameter(
                "Thickness",
                LocalizationHelper.GetString("EllipseDetectionProcessor_Thickness"),
                typeof(int),
                2,
                1,
                10,
                LocalizationHelper.GetString("EllipseDetectionProcessor_Thickness_Desc")
            ));
            _logger.Debug("InitializeParameters");
        }

        /// <summary>
        /// Detection runs on the grayscale input itself; the returned clone is identical to it and
        /// all results are in OutputData.
        /// </summary>
        public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
        {
            // Thickness is read first because it goes both to the detector and into OutputData.
            // MinMajorAxis is not a parameter here, so the detector keeps its default of 10.
            int thickness = GetParameter<int>("Thickness");

            _logger.Debug("Ellipse detection started");

            // Cleared first so results from a previous run are not mixed with this one.
            OutputData.Clear();



            // 读取 ROI 多边形参数
            int polyCount = GetParameter<int>("PolyCount");
            // Stays null when no polygon is set; the detector treats null as no restriction.
            Image<Gray, byte>? roiMask = null;

            // Fewer than 3 vertices cannot enclose an area, so the whole image is searched.
            if (polyCount >= 3)
            {
                // 读取多边形顶点
                var polyPoints = new Point[polyCount];
                // Each vertex comes from its PolyX/PolyY pair, in input-image pixel coordinates.
                for (int i = 0; i < polyCount; i++)
                {
                    int x = GetParameter<int>($"PolyX{i}");
                    int y = GetParameter<int>($"PolyY{i}");
                    polyPoints[i] = new Point(x, y);
                }

                // 创建掩码图像（黑色背景）
                roiMask = new Image<Gray, byte>(inputImage.Width, inputImage.Height);

                // 绘制多边形区域（白色 = 检测区域）
                using (var polyPointsArray = new Emgu.CV.Util.VectorOfPoint(polyPoints))
                using (var contourVector = new Emgu.CV.Util.VectorOfVectorOfPoint(polyPointsArray))
                {
                    // The polygon interior becomes 255. A triangle (0,0),(100,0),(0,100) leaves
                    // the mask white only in that corner, and the detector's AND with the mask
                    // zeroes every pixel outside it.
                    CvInvoke.DrawContours(roiMask, contourVector, 0, new MCvScalar(255), -1); // -1 表示填充
                }
            }

            // 创建检测器
            var detector = new EllipseDetector
            {
                MinThreshold = GetParameter<int>("MinThreshold"),
                MaxThreshold = GetParameter<int>("MaxThreshold"),
                UseOtsu = GetParameter<bool>("UseOtsu"),
                MinContourPoints = GetParameter<int>("MinContourPoints"),
                MinArea = GetParameter<double>("MinArea"),
                MaxArea = GetParameter<double>("MaxArea"),
                MaxEccentricity = GetParameter<double>("MaxEccentricity"),
                MaxFitError = GetParameter<double>("MaxFitError"),
                Thickness = thickness
            };

            // 使用灰度图进行椭圆检测（传入 ROI 掩码）
            var ellipses = detector.Detect(inputImage, roiMask);

            // 输出检测结果
            OutputData["Ellipses"] = ellipses;
            // EllipseCount mirrors the list length, so consumers can read the count without
            // walking the list.
            OutputData["EllipseCount"] = ellipses.Count;
            OutputData["Thickness"] = thickness;

            // 清理资源
            roiMask?.Dispose();

            _logger.Information("Ellipse detection completed: detected {Count} ellipses", ellipses.Count);

            // Returned after roiMask is disposed; inputImage was never modified.
            return inputImage.Clone();
        }
    }
}
