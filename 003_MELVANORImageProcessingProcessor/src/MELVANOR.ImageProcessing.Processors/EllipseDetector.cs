/*
 * Finds ellipse-shaped outlines in a grayscale image and describes each one as an EllipseInfo.
 * Detect binarizes the image either by Otsu or by an inclusive gray range, optionally ANDs it with
 * a region mask, then lists every contour, outer and inner. Each contour must pass, in order, a
 * point-count, area, major-axis, eccentricity and fit-error check. FitEllipse supplies centre,
 * axes and angle, and ComputeFitError measures how far the points stray from that ellipse.
 * Settings are public properties set before calling Detect, which writes no fields, so nothing
 * carries over between calls.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using System.Drawing;
using Serilog;

namespace MELVANOR.ImageProcessing.Processors
{
    /// <summary>
    /// 椭圆信息
    /// </summary>
    public class EllipseInfo
    {
        /// <summary>
        /// Consecutive number among accepted ellipses, starting at 0, not the raw contour index.
        /// </summary>
        public int Index { get; set; }
        public float CenterX { get; set; }
        public float CenterY { get; set; }
        /// <summary>
        /// Full axis lengths from FitEllipse, not semi-axes; MajorAxis is the larger of the two
        /// fitted sizes.
        /// </summary>
        public float MajorAxis { get; set; }
        public float MinorAxis { get; set; }
        /// <summary>
        /// Rotation in degrees as FitEllipse reports it for the Width side of its rectangle.
        /// </summary>
        public float Angle { get; set; }
        /// <summary>
        /// Area and Perimeter are measured on the contour itself, not derived from the fitted
        /// ellipse.
        /// </summary>
        public double Area { get; set; }
        public double Perimeter { get; set; }
        /// <summary>
        /// 0 for a circle, approaching 1 as the ellipse flattens.
        /// </summary>
        public double Eccentricity { get; set; }
        public double FitError { get; set; }
        public Rectangle BoundingBox { get; set; }
        /// <summary>
        /// Every boundary pixel of the contour, because contours are found without chain
        /// compression.
        /// </summary>
        public Point[] ContourPoints { get; set; } = Array.Empty<Point>();
    }

    /// <summary>
    /// 椭圆检测器 - 用于检测图像中的椭圆形状
    /// 支持灰度图像输入，返回所有检测到的椭圆（包括圆形）
    /// </summary>
    public class EllipseDetector
    {
        private static readonly ILogger _logger = Log.ForContext<EllipseDetector>();

        /// <summary>
        /// 是否使用自动阈值（Otsu阈值）进行图像分割，默认为 false
        /// 如果为 false，使用 MinThreshold 和 MaxThreshold 进行分割
        /// </summary>
        public bool UseOtsu { get; set; } = false;

        /// <summary>
        /// 最小阈值，默认为 64（如果 UseOtsu=false）
        /// </summary>
        public int MinThreshold { get; set; } = 64;

        /// <summary>
        /// 最大阈值，默认为 192（如果 UseOtsu=false）
        /// </summary>
        public int MaxThreshold { get; set; } = 192;

        /// <summary>
        /// 最小轮廓点数，默认为 30
        /// </summary>
        public int MinContourPoints { get; set; } = 30;

        /// <summary>
        /// 最小面积，默认为 100.0
        /// </summary>
        public double MinArea { get; set; } = 100.0;

        /// <summary>
        /// 最大面积，默认为 1000000.0
        /// </summary>
        public double MaxArea { get; set; } = 1000000.0;

        /// <summary>
        /// 最小长轴长度，默认为 10.0（设为 0 或负数取消限制）
        /// </summary>
        public float MinMajorAxis { get; set; } = 10.0f;

        /// <summary>
        /// 最大离心率，默认为 0.95
        /// </summary>
        public double MaxEccentricity { get; set; } = 0.95;

        /// <summary>
        /// 最大拟合误差，默认为 5.0
        /// </summary>
        public double MaxFitError { get; set; } = 5.0;

        /// <summary>
        /// 椭圆线条粗细，默认为 2
        /// </summary>
        public int Thickness { get; set; } = 2;

        /// <summary>
        /// 检测椭圆
        /// </summary>
        /// <param name="inputImage">输入图像（灰度图）</param>
        /// <param name="roiMask">ROI 掩码，只有 ROI 区域内的轮廓才会被检测</param>
        /// <returns>检测到的椭圆列表</returns>
        public List<EllipseInfo> Detect(Image<Gray, byte> inputImage, Image<Gray, byte>? roiMask = null)
        {
            _logger.Debug("Ellipse detection started: UseOtsu={UseOtsu}, MinThreshold={Min}, MaxThreshold={Max}",
                UseOtsu, MinThreshold, MaxThreshold);

            var ellipses = new List<EllipseInfo>();


            // 转灰度图直接分割（保持纯黑背景）
            using var binary = new Image<Gray, byte>(inputImage.Size);
            
            // Otsu takes the cut from the histogram, so the MinThreshold passed here has no effect
            // and MaxThreshold is unused.
            if (UseOtsu)
            {
                // 使用 Otsu 自动阈值（标准的背景和目标分割）
                CvInvoke.Threshold(inputImage, binary, MinThreshold, 255, Emgu.CV.CvEnum.ThresholdType.Otsu);
                _logger.Debug("Using Otsu auto threshold");
            }
            else
            {
                // 使用双阈值分割：不在范围内 = 背景（黑色），范围内 = 目标（白色）
                var inputData = inputImage.Data;
                // The raw [row, column, channel] arrays let the loop read and write each pixel
                // directly.
                var binaryData = binary.Data;
                int height = inputImage.Height;
                int width = inputImage.Width;
                
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // The range test is inclusive at both ends: with 64 and 192, values 64 and
                        // 192 become 255, while 63 and 193 become 0.
                        byte grayValue = inputData[y, x, 0];
                        // 如果灰度值不在阈值范围内，保持黑色背景；只有在阈值范围内才设为白色目标
                        binaryData[y, x, 0] = (grayValue >= MinThreshold && grayValue <= MaxThreshold) ? (byte)255 : (byte)0;
                    }
                }
                
                _logger.Debug("Dual threshold segmentation: MinThreshold={Min}, MaxThreshold={Max}", MinThreshold, MaxThreshold);
            }

            // 如果使用 ROI，只保留 ROI 区域内的二值图像
            if (roiMask != null)
            {
                // The mask must have the input's size; pixels where it is 0 are cleared in place,
                // so contours can only form inside the region.
                CvInvoke.BitwiseAnd(binary, roiMask, binary);
            }

            // 查找轮廓 - 使用 RetrType.List 来检测所有轮廓（包括内外轮廓）
            using (var contours = new Emgu.CV.Util.VectorOfVectorOfPoint())
            {
                using (var hierarchy = new Emgu.CV.Mat())
                {
                    // List retrieval returns every contour without nesting, so a ring yields both
                    // its outer edge and its hole, and both can be reported. ChainApproxNone keeps
                    // every boundary pixel, which the point-count check and the fit error rely on.
                    CvInvoke.FindContours(
                        binary,
                        contours,
                        hierarchy,
                        Emgu.CV.CvEnum.RetrType.List,
                        Emgu.CV.CvEnum.ChainApproxMethod.ChainApproxNone
                    );

                    _logger.Debug("Found {Count} contours", contours.Size);

                    // Advances only for accepted ellipses, so Index stays consecutive even when
                    // contours are skipped.
                    int index = 0;
                    for (int i = 0; i < contours.Size; i++)
                    {
                        // A contour is skipped at the first check it fails. FitEllipse needs at
                        // least 5 points, hence the floor of 5 on MinContourPoints.
                        var contour = contours[i];

                        // 应用最小轮廓点数限制
                        if (contour.Size < Math.Max(5, MinContourPoints))
                            continue;

                        // 计算轮廓面积
                        double area = CvInvoke.ContourArea(contour);

                        // 应用面积范围限制
                        if (area < MinArea || area > MaxArea)
                            continue;

                        // 拟合椭圆
                        var ellipse = CvInvoke.FitEllipse(contour);

                        // 获取椭圆参数
                        float majorAxis = Math.Max(ellipse.Size.Width, ellipse.Size.Height);
                        // Width and Height of the fitted rectangle are not ordered, so the larger
                        // becomes the major axis and the smaller the minor.
                        float minorAxis = Math.Min(ellipse.Size.Width, ellipse.Size.Height);

                        // 应用最小长轴长度限制
                        if (majorAxis < MinMajorAxis)
                            continue;

                        // 计算离心率（圆的离心率为0，椭圆的离心率在0-1之间）
                        double eccentricity = 0;
                        // Guards the division when MinMajorAxis is 0 or negative and a zero-size
                        // fit gets through; eccentricity then stays 0.
                        if (majorAxis > 0)
                        {
                            // 椭圆离心率 = sqrt(1 - (短轴/长轴)^2)
                            double minorRatio = (double)minorAxis / majorAxis;
                            // With axes 10 and 6 the ratio is 0.6, giving an eccentricity of
                            // sqrt(1 - 0.36) = 0.8.
                            eccentricity = Math.Sqrt(1.0 - minorRatio * minorRatio);
                        }

                        // 应用最大离心率限制
                        if (eccentricity > MaxEccentricity)
                            continue;

                        // 计算拟合误差
                        double fitError = ComputeFitError(contour.ToArray(), ellipse);

                        // 应用最大拟合误差限制
                        if (fitError > MaxFitError)
                            continue;

                        // 创建椭圆信息
                        var ellipseInfo = new EllipseInfo
                        {
                            Index = index++,
                            CenterX = ellipse.Center.X,
                            CenterY = ellipse.Center.Y,
                            MajorAxis = majorAxis,
                            MinorAxis = minorAxis,
                            Angle = ellipse.Angle,
                            Area = area,
                            Perimeter = CvInvoke.ArcLength(contour, true), // true 表示计算闭合轮廓的周长
                            Eccentricity = eccentricity,
                            FitError = fitError,
                            ContourPoints = contour.ToArray(),
                            BoundingBox = CvInvoke.BoundingRectangle(contour)
                        };

                        // Accepted ellipses keep the order in which FindContours returned their
                        // contours.
                        ellipses.Add(ellipseInfo);
                    }
                }
            }

            _logger.Information("Ellipse detection completed: detected {Count} ellipses", ellipses.Count);
            // The list is empty, never null, when nothing qualifies.
            return ellipses;
        }

        /// <summary>
        /// 计算椭圆拟合误差
        /// </summary>
        private static double ComputeFitError(Point[] contourPoints, RotatedRect ellipse)
        {
            // 计算轮廓点到椭圆的平均距离
            double cx = ellipse.Center.X;
            // Returns the mean absolute deviation of each point's normalized radius from 1, scaled
            // into roughly pixel units; Detect compares the result with MaxFitError.
            double cy = ellipse.Center.Y;
            double a = ellipse.Size.Width / 2.0; // 沿 Angle 方向的半轴（Width 对应 Angle 方向）
            double b = ellipse.Size.Height / 2.0; // 垂直方向的半轴
            // The angle is converted to radians; its cosine and sine rotate points so the Width
            // side lies along the x axis.
            double angle = ellipse.Angle * Math.PI / 180.0;
            double cosAngle = Math.Cos(angle);
            // A width below 1e-6 makes the normalization meaningless; returning double.MaxValue
            // exceeds any MaxFitError, so the caller rejects such a fit.
            double sinAngle = Math.Sin(angle);

            // 如果长轴为0，返回最大误差
            if (a < 1e-6) return double.MaxValue;

            double totalError = 0.0;
            foreach (var point in contourPoints)
            {
                // 将点转换到椭圆坐标系
                double x = point.X - cx;
                double y = point.Y - cy;
                // Rotating by minus the angle expresses the point in the ellipse's own axes.
                double xEllipse = x * cosAngle + y * sinAngle;
                double yEllipse = -x * sinAngle + y * cosAngle;

                // 计算点到椭圆的距离（使用标准公式）
                double distanceSquared = (xEllipse * xEllipse) / (a * a) + (yEllipse * yEllipse) / (b * b);
                // The normalized radius is exactly 1 on the ellipse, and multiplying by the
                // geometric-mean semi-axis turns the gap into about pixels. For a circle of radius
                // 10, a point 11 from the centre gives r = 1.1 and adds 0.1 × 10 = 1.0.
                totalError += Math.Abs(Math.Sqrt(distanceSquared) - 1.0) * Math.Sqrt(a * b);
            }

            // Detect only passes contours with at least 5 points, so the divisor is never 0 here.
            return totalError / contourPoints.Length;
        }
    }
}
