/*
 * Band-pass filters a grayscale image in the frequency domain. The float copy of the input becomes
 * the real plane of a two-channel complex image, and its imaginary plane is all zeros. A forward
 * DFT follows, and both spectrum planes are multiplied by a radial mask from CreateBandPassMask.
 * An inverse scaled DFT comes next, and its real plane is min-max stretched to 0–255 and returned
 * as bytes. Process reads the four parameters registered in InitializeParameters through
 * GetParameter. The spectrum is never shifted, so the mask measures frequency distance from the
 * image corners rather than its center.
 */
using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Serilog;
using MELVANOR.ImageProcessing.Core;
using MELVANOR.ImageProcessing.Core.Enums;

namespace MELVANOR.ImageProcessing.Processors;

/// <summary>
/// 带通滤波处理器
/// 支持理想、巴特沃斯、高斯滤波器
/// </summary>
public class BandPassFilterProcessor : ImageProcessorBase
{
    private static readonly ILogger _logger = Log.ForContext<BandPassFilterProcessor>();

    public BandPassFilterProcessor()
    {
        Name = LocalizationHelper.GetString("BandPassFilterProcessor_Name");
        Description = LocalizationHelper.GetString("BandPassFilterProcessor_Description");
    }

    protected override void InitializeParameters()
    {
        // Cutoffs are radii in DFT bins, measured from the zero-frequency corner in
        // CreateBandPassMask.
        Parameters.Add("LowCutoff", new ProcessorParameter(
            "LowCutoff",
            LocalizationHelper.GetString("BandPassFilterProcessor_LowCutoff"),
            typeof(int),
            10,
            1,
            200,
            LocalizationHelper.GetString("BandPassFilterProcessor_LowCutoff_Desc")));

        Parameters.Add("HighCutoff", new ProcessorParameter(
            "HighCutoff",
            LocalizationHelper.GetString("BandPassFilterProcessor_HighCutoff"),
            typeof(int),
            50,
            2,
            500,
            LocalizationHelper.GetString("BandPassFilterProcessor_HighCutoff_Desc")));

        // CreateBandPassMask also accepts the Chinese names. Any other string leaves every mask
        // value at 0, so the spectrum is zeroed and the output is a flat image.
        Parameters.Add("FilterType", new ProcessorParameter(
            "FilterType",
            LocalizationHelper.GetString("BandPassFilterProcessor_FilterType"),
            typeof(string),
            "Ideal",
            null,
            null,
            LocalizationHelper.GetString("BandPassFilterProcessor_FilterType_Desc"),
            new[] { "Ideal", "Butterworth", "Gaussian" }));

        // Only the Butterworth branch reads Order, where it becomes the exponent 2 * order and
        // sets how steep the band edges are.
        Parameters.Add("Order", new ProcessorParameter(
            "Order",
            LocalizationHelper.GetString("BandPassFilterProcessor_Order"),
            typeof(int),
            2,
            1,
            10,
            LocalizationHelper.GetString("BandPassFilterProcessor_Order_Desc")));

        _logger.Debug("InitializeParameters");
    }

    public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
    {
        var lowCutoff = GetParameter<int>("LowCutoff");
        var highCutoff = GetParameter<int>("HighCutoff");
        var filterType = GetParameter<string>("FilterType");
        var order = GetParameter<int>("Order");

        // An inverted or empty band is widened rather than rejected. For example, LowCutoff 60
        // with HighCutoff 50 becomes 60–70.
        if (highCutoff <= lowCutoff)
        {
            highCutoff = lowCutoff + 10;
        }

        // 转换为浮点型
        using var floatImage = inputImage.Convert<Gray, float>();

        // 创建复数图像
        using var complexImage = new Image<Gray, float>(floatImage.Size);
        // The zeroed plane serves as the imaginary part, so the merged input is a purely real
        // signal stored as complex.
        complexImage.SetZero();

        using (var planes = new VectorOfMat())
        {
            planes.Push(floatImage.Mat);
            planes.Push(complexImage.Mat);

            var planesMat = new Mat();
            // Merging to two channels makes Dft produce a full complex spectrum of the same size,
            // which the later Split expects as real and imaginary planes.
            CvInvoke.Merge(planes, planesMat);

            // 傅里叶变换
            var dftMat = new Mat();
            CvInvoke.Dft(planesMat, dftMat, DxtType.Forward, 0);

            // 创建带通滤波掩膜
            using var bandPassMask = CreateBandPassMask(floatImage.Size, lowCutoff, highCutoff, filterType, order);

            // 应用滤波器
            using (var dftPlanes = new VectorOfMat())
            {
                // The mask is single-channel float at the image size, so it multiplies each plane
                // element by element. Scaling real and imaginary parts by the same factor changes
                // magnitude but keeps phase.
                CvInvoke.Split(dftMat, dftPlanes);

                var real = dftPlanes[0];
                var imaginary = dftPlanes[1];

                CvInvoke.Multiply(real, bandPassMask.Mat, real);
                CvInvoke.Multiply(imaginary, bandPassMask.Mat, imaginary);

                // 逆傅里叶变换
                using (var mergedPlanes = new VectorOfMat())
                {
                    mergedPlanes.Push(real);
                    mergedPlanes.Push(imaginary);

                    var mergedMat = new Mat();
                    CvInvoke.Merge(mergedPlanes, mergedMat);

                    var idftMat = new Mat();
                    // Scale divides by the pixel count so the inverse returns values near the
                    // input's range. The imaginary plane of the result is discarded, and only
                    // plane 0 is kept.
                    CvInvoke.Dft(mergedMat, idftMat, DxtType.Inverse | DxtType.Scale, 0);

                    // 转换回单通道图像
                    using (var idftPlanes = new VectorOfMat())
                    {
                        CvInvoke.Split(idftMat, idftPlanes);

                        var resultImage = new Image<Gray, float>(floatImage.Size);
                        idftPlanes[0].CopyTo(resultImage);

                        // 归一化到0-255范围
                        double minVal = 0, maxVal = 0;
                        System.Drawing.Point minLoc = new System.Drawing.Point(), maxLoc = new System.Drawing.Point();
                        // The filtered values can be negative or above 255, so the min and max are
                        // needed for the linear stretch below.
                        CvInvoke.MinMaxLoc(resultImage, ref minVal, ref maxVal, ref minLoc, ref maxLoc);

                        // For example, min -20 and max 180 shift by +20 and scale by 255/200 =
                        // 1.275. A flat result (max == min) skips the stretch and is converted as
                        // is.
                        if (maxVal > minVal)
                        {
                            using (var shifted = resultImage - minVal)
                            {
                                var scaled = shifted * (255.0 / (maxVal - minVal));
                                resultImage.Dispose();
                                resultImage = scaled;
                            }
                        }

                        // 释放资源
                        planesMat.Dispose();
                        dftMat.Dispose();
                        mergedMat.Dispose();
                        idftMat.Dispose();

                        _logger.Debug("Process: LowCutoff = {0}, HighCutoff = {1}, FilterType = {2}, Order = {3}", lowCutoff, highCutoff, filterType, order);
                        var output = resultImage.Convert<Gray, byte>();
                        resultImage.Dispose();
                        return output;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds a float mask the size of the image with values in 0–1. Each value depends only on a
    /// pixel's wrapped distance to the nearest corner, because the unshifted spectrum has its zero
    /// frequency at (0,0) and wraps around.
    /// </summary>
    private Image<Gray, float> CreateBandPassMask(Size size, int lowCutoff, int highCutoff, string filterType, int order)
    {
        var mask = new Image<Gray, float>(size);

        for (var y = 0; y < size.Height; y++)
        {
            for (var x = 0; x < size.Width; x++)
            {
                // 计算距离
                var dx = Math.Min(x, size.Width - x);  // 未平移频谱的直流分量位于四角
                // For example, with width 256, x = 250 gives dx = min(250, 6) = 6, so high column
                // indices count as small negative frequencies.
                var dy = Math.Min(y, size.Height - y);
                var distance = Math.Sqrt(dx * dx + dy * dy);

                float filterValue = 0;

                switch (filterType)
                {
                    case "Ideal":
                    case "理想": // 理想带通滤波器
                        // Both ends of the band are inclusive, giving a hard 0/1 edge.
                        filterValue = (distance >= lowCutoff && distance <= highCutoff) ? 1.0f : 0.0f;
                        break;

                    case "Butterworth":
                    case "巴特沃斯": // 巴特沃斯带通滤波器
                        // The high-pass term adds 0.001 to avoid dividing by zero at distance 0,
                        // where it is near 0. For example, low 10, high 50, order 2 and distance
                        // 10 give about 0.5 × 0.998 ≈ 0.499.
                        var butterworthLow = 1.0 / (1.0 + Math.Pow(lowCutoff / (distance + 0.001), 2 * order));
                        var butterworthHigh = 1.0 / (1.0 + Math.Pow(distance / (highCutoff + 0.001), 2 * order));
                        filterValue = (float)(butterworthLow * butterworthHigh);
                        break;

                    case "Gaussian":
                    case "高斯": // 高斯带通滤波器
                        // One minus a Gaussian of width LowCutoff acts as the high-pass, and a
                        // Gaussian of width HighCutoff acts as the low-pass. At distance 0 the
                        // product is exactly 0, so the DC term is always removed.
                        var gaussianLow = 1.0 - Math.Exp(-(distance * distance) / (2 * lowCutoff * lowCutoff));
                        var gaussianHigh = Math.Exp(-(distance * distance) / (2 * highCutoff * highCutoff));
                        filterValue = (float)(gaussianLow * gaussianHigh);
                        break;
                }

                mask.Data[y, x, 0] = filterValue;
            }
        }

        return mask;
    }
}
