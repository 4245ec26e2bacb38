/*
 * Finds outer contours in a grayscale image and reports their measurements without altering the
 * picture. Process reads the parameters registered in InitializeParameters and works on a copy of
 * the input. That copy is optionally binarized by a fixed or Otsu threshold, inverted when black
 * regions are the target, then passed to FindContours. Each contour whose area lies within
 * MinArea..MaxArea becomes a ContourInfo carrying area, perimeter, centroid, bounding box, points
 * and enclosing circle. Results go into OutputData, which Process clears first, and the returned
 * image is an unmodified clone of the input.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using System.Drawing;
using Serilog;
using MELVANOR.ImageProcessing.Core;

namespace MELVANOR.ImageProcessing.Processors
{
    /// <summary>
    /// 轮廓检测处理器 - 提取图像中的轮廓线
    /// </summary>
    public class ContourProcessor : ImageProcessorBase
    {
        /// <summary>
        /// Static, so one logger serves all instances; each entry is tagged with this processor
        /// type as its source context.
        /// </summary>
        private static readonly ILogger _logger = Log.ForContext<ContourProcessor>();

        public ContourProcessor()
        {
            // Display name and description are looked up once, when the processor is constructed.
            Name = LocalizationHelper.GetString("ContourProcessor_Name");
            Description = LocalizationHelper.GetString("ContourProcessor_Description");
        }

        protected override void InitializeParameters()
        {
            // Only "White" and "Black" are offered as choices. Process also accepts the Chinese
            // word for black, and treats any other value, including null, as white.
            Parameters.Add("TargetColor", new ProcessorParameter(
                "TargetColor",
                LocalizationHelper.GetString("ContourProcessor_TargetColor"),
                typeof(string),
                "White",
                null,
                null,
                LocalizationHelper.GetString("ContourProcessor_TargetColor_Desc"),
                new[] { "White", "Black" }
            ));

            // Off by default: the working copy then goes to FindContours unchanged, and there
            // every nonzero pixel counts as foreground.
            Parameters.Add("UseThreshold", new ProcessorParameter(
                "UseThreshold",
                LocalizationHelper.GetString("ContourProcessor_UseThreshold"),
                typeof(bool),
                false,
                null,
                null,
                LocalizationHelper.GetString("ContourProcessor_UseThreshold_Desc")
            ));

            // Used only when UseThreshold is on and UseOtsu is off. Pixels strictly above it
            // become 255, so with 120 a pixel of 120 turns black and one of 121 turns white.
            Parameters.Add("ThresholdValue", new ProcessorParameter(
                "ThresholdValue",
                LocalizationHelper.GetString("ContourProcessor_ThresholdValue"),
                typeof(int),
                120,
                0,
                255,
                LocalizationHelper.GetString("ContourProcessor_ThresholdValue_Desc")
            ));

            // Takes effect only together with UseThreshold; Otsu then picks the cut from the
            // histogram and ThresholdValue is ignored.
            Parameters.Add("UseOtsu", new ProcessorParameter(
                "UseOtsu",
                LocalizationHelper.GetString("ContourProcessor_UseOtsu"),
                typeof(bool),
                false,
                null,
                null,
                LocalizationHelper.GetString("ContourProcessor_UseOtsu_Desc")
            ));

            // Inclusive lower bound on the area that ContourArea computes from the contour
            // polygon.
            Parameters.Add("MinArea", new ProcessorParameter(
                "MinArea",
                LocalizationHelper.GetString("ContourProcessor_MinArea"),
                typeof(double),
                10.0,
                0.0,
                10000.0,
                LocalizationHelper.GetString("ContourProcessor_MinArea_Desc")
            ));

            // Inclusive upper bound; if it is set below MinArea no contour can pass and
            // ContourCount is 0.
            Parameters.Add("MaxArea", new ProcessorParameter(
                "MaxArea",
                LocalizationHelper.GetString("ContourProcessor_MaxArea"),
                typeof(double),
                100000.0,
                0.0,
                1000000.0,
                LocalizationHelper.GetString("ContourProcessor_MaxArea_Desc")
            ));

            // Not used for detection; Process only copies it into OutputData for whatever draws
            // the result.
            Parameters.Add("Thickness", new ProcessorParameter(
                "Thickness",
                LocalizationHelper.GetString("ContourProcessor_Thickness"),
                typeof(int),
                2,
                1,
                10,
                LocalizationHelper.GetString("ContourProcessor_Thickness_Desc")
            ));
            _logger.Debug("InitializeParameters");
        }

        /// <summary>
        /// Returns a clone of inputImage, while the contour results land in OutputData.
        /// Thresholding and inversion act only on the working copy, so inputImage itself is never
        /// written.
        /// </summary>
        public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
        {
            // Parameters are read at the start of each call, so changes made between calls take
            // effect on the next run.
            string targetColor = GetParameter<string>("TargetColor");
            bool useThreshold = GetParameter<bool>("UseThreshold");
            int thresholdValue = GetParameter<int>("ThresholdValue");
            bool useOtsu = GetParameter<bool>("UseOtsu");
            double minArea = GetParameter<double>("MinArea");
            double maxArea = GetParameter<double>("MaxArea");
            int thickness = GetParameter<int>("Thickness");

            _logger.Debug("Process started: TargetColor = '{TargetColor}', UseThreshold = {UseThreshold}, ThresholdValue = {ThresholdValue}, UseOtsu = {UseOtsu}",
                targetColor, useThreshold, thresholdValue, useOtsu);

            // Cleared first so keys from a previous run never remain alongside this run's results.
            OutputData.Clear();

            // 克隆图像（ContourProcessor会修改图像，需要保留原图）
            var workImage = inputImage.Clone();
            
            // 应用阈值（如果启用）
            if (useThreshold)
            {
                _logger.Debug("Applying threshold processing");
                // Allocated at the input size to receive the binary result; it replaces workImage
                // once thresholding finishes.
                var thresholdedImage = new Image<Gray, byte>(workImage.Size);
                
                if (useOtsu)
                {
                    // The Otsu type alone acts as a binary threshold whose cut is computed from
                    // the histogram, which is why 0 is passed as the threshold value.
                    CvInvoke.Threshold(workImage, thresholdedImage, 0, 255, Emgu.CV.CvEnum.ThresholdType.Otsu);
                    _logger.Debug("Applied Otsu threshold");
                }
                else
                {
                    // Pixels above thresholdValue become 255 and all others 0, so FindContours
                    // sees a two-level image.
                    CvInvoke.Threshold(workImage, thresholdedImage, thresholdValue, 255, Emgu.CV.CvEnum.ThresholdType.Binary);
                    _logger.Debug("Applied binary threshold with value {ThresholdValue}", thresholdValue);
                }
                
                // 保存阈值图像用于调试（记录文件位置）
                try
                {
                    // Written under a relative logs folder, resolved against the process working
                    // directory. The name has one-second resolution, so two runs within the same
                    // second write to one file.
                    var debugPath = System.IO.Path.Combine("logs", $"contour_threshold_{DateTime.Now:yyyyMMdd_HHmmss}.png");
                    System.IO.Directory.CreateDirectory("logs");
                    thresholdedImage.Save(debugPath);
                    _logger.Information("Saved threshold image to: {DebugPath}", debugPath);
                }
                catch (Exception ex)
                {
                    // A failed save is only logged as a warning, and contour detection continues.
                    _logger.Warning(ex, "Failed to save threshold image for debugging");
                }
                
                // The clone is released before the reference is swapped, so only one working image
                // is held from here on.
                workImage.Dispose();
                workImage = thresholdedImage;
            }

            // 如果目标颜色是黑色，则反转图像
            // 对于白色，FindContours 默认检测白色区域（255 值），不需要反转
            // 对于黑色，需要反转图像，使黑色区域变为白色区域（255 值），这样 FindContours 才能检测到
            bool shouldInvert = targetColor != null && 
                (targetColor.Equals("Black", StringComparison.OrdinalIgnoreCase) || 
                 targetColor.Equals("黑色", StringComparison.OrdinalIgnoreCase));
            
            // Inversion makes dark regions the nonzero foreground. Without thresholding, every
            // pixel other than 255 becomes nonzero, so Black then selects everything that is not
            // pure white.
            if (shouldInvert)
            {
                _logger.Debug("Inverting image for black region detection");
                // Done in place on the working copy, which is either the clone or the thresholded
                // image, so inputImage stays as given.
                CvInvoke.BitwiseNot(workImage, workImage);
                
                // 保存反转后的图像用于调试（记录文件位置）
                try
                {
                    // Same naming and folder scheme as the threshold snapshot; both can carry the
                    // same timestamp within one run.
                    var debugPath = System.IO.Path.Combine("logs", $"contour_inverted_{DateTime.Now:yyyyMMdd_HHmmss}.png");
                    System.IO.Directory.CreateDirectory("logs");
                    workImage.Save(debugPath);
                    _logger.Information("Saved inverted image to: {DebugPath}", debugPath);
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "Failed to save inverted image for debugging");
                }
            }

            // 查找轮廓
            using (var contours = new Emgu.CV.Util.VectorOfVectorOfPoint())
            {
                // FindContours requires the hierarchy output, but it is not read afterwards.
                using (var hierarchy = new Emgu.CV.Mat())
                {
                    // 查找外部轮廓（只检测最外层轮廓，忽略内部轮廓）
                    // Emgu.CV.CvEnum.RetrType.External - 只检测外部轮廓
                    CvInvoke.FindContours(
                        workImage,
                        contours,
                        hierarchy,
                        Emgu.CV.CvEnum.RetrType.External,
                        Emgu.CV.CvEnum.ChainApproxMethod.ChainApproxSimple);
                    
                    _logger.Debug("Found {TotalContours} total contours before filtering", contours.Size);

                    // Holds only contours that pass the area check.
                    var filteredContours = new List<ContourInfo>();

                    // 过滤轮廓并收集信息
                    for (int i = 0; i < contours.Size; i++)
                    {
                        // Area comes from the contour polygon, not from a pixel count: a contour
                        // through (0,0),(10,0),(10,10),(0,10) gives 100.
                        double area = CvInvoke.ContourArea(contours[i]);
                        
                        if (area >= minArea && area <= maxArea)
                        {
                            // Moments give the area-weighted centroid; for that square both
                            // M10/M00 and M01/M00 equal 5.
                            var moments = CvInvoke.Moments(contours[i]);
                            
                            var rect = CvInvoke.BoundingRectangle(contours[i]);
                            // Closed-curve perimeter, 40 for the same square. With
                            // ChainApproxSimple that square is stored as its 4 corners, which is
                            // also what Points will hold.
                            var perimeter = CvInvoke.ArcLength(contours[i], true);
                            var enclosingCircle = CvInvoke.MinEnclosingCircle(contours[i]);
                            // When M00 is 0, as for a contour collapsed to a line or a point, the
                            // centroid falls back to the enclosing-circle centre instead of
                            // dividing by zero. Index keeps the position in the unfiltered list,
                            // so indexes can skip values.
                            var contourInfo = new ContourInfo
                            {
                                Index = i,
                                Area = area,
                                Perimeter = perimeter,
                                CenterX = moments.M00 != 0 ? moments.M10 / moments.M00 : enclosingCircle.Center.X,
                                CenterY = moments.M00 != 0 ? moments.M01 / moments.M00 : enclosingCircle.Center.Y,
                                BoundingBox = rect,
                                Points = contours[i].ToArray(),
                                CircleCenter = enclosingCircle.Center,
                                CircleRadius = enclosingCircle.Radius
                            };
                            filteredContours.Add(contourInfo);

                            _logger.Debug("Contour {Index}: Area = {Area}, Center = ({CenterX:F2}, {CenterY:F2})", 
                                i, area, contourInfo.CenterX, contourInfo.CenterY);
                        }
                        else
                        {
                            _logger.Debug("Contour {Index} filtered out: Area = {Area} (not in range {MinArea} - {MaxArea})", 
                                i, area, minArea, maxArea);
                        }
                    }

                    // ContourCount equals the length of the Contours list; both describe the
                    // filtered set only.
                    OutputData["ContourCount"] = filteredContours.Count;
                    OutputData["Contours"] = filteredContours;
                    OutputData["Thickness"] = thickness;

                    _logger.Information("Process completed: TargetColor = '{TargetColor}', Found {ContourCount} contours (filtered from {TotalContours})", 
                        targetColor, filteredContours.Count, contours.Size);

                    // 清理资源（在返回之前清理）
                    workImage.Dispose();

                    // A fresh clone is returned, so the caller gets an image separate from
                    // inputImage; workImage was released just before.
                    return inputImage.Clone();
                }
            }
        }
    }

    /// <summary>
    /// 轮廓信息
    /// </summary>
    public class ContourInfo
    {
        /// <summary>
        /// Position of this contour among all contours FindContours returned, before area
        /// filtering.
        /// </summary>
        public int Index { get; set; }
        public double Area { get; set; }
        public double Perimeter { get; set; }
        /// <summary>
        /// Centroid from image moments, or the enclosing-circle centre when the moment area is
        /// zero.
        /// </summary>
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public Rectangle BoundingBox { get; set; }
        /// <summary>
        /// Centre and radius of the smallest circle that contains all contour points.
        /// </summary>
        public PointF CircleCenter { get; set; }
        public float CircleRadius { get; set; }
        /// <summary>
        /// Defaults to an empty array, so a default-constructed instance never holds null here.
        /// </summary>
        public Point[] Points { get; set; } = Array.Empty<Point>();
    }
}
