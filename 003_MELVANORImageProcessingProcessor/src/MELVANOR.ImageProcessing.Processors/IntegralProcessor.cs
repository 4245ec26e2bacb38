/*
 * Builds an inclusive, same-size integral image: each output pixel is the sum of all input pixels
 * above and to the left of it, including itself. The sums accumulate in double, are converted to
 * float and are optionally min-max stretched to 0–255 before a byte image is returned.
 */
using MELVANOR.ImageProcessing.Core;
using Emgu.CV;
using Emgu.CV.Structure;
using System;
using System.Drawing;

namespace MELVANOR.ImageProcessing.Processors;

/// <summary>
/// 积分运算处理器。
/// 产品名称：积分处理
/// 产品描述：计算输入二维灰度图像的离散二维积分图，累加图像左侧及上方区域的所有像素值。
/// 应用场景：可用于多尺度区域均值滤波的快速加速，以及提升图像对比度和曝光均衡度。
/// </summary>
public class IntegralProcessor : ImageProcessorBase
{
    static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<IntegralProcessor>();

    /// <summary>
    /// 构造函数
    /// </summary>
    public IntegralProcessor()
    {
        Name = LocalizationHelper.GetString("IntegralProcessor_Name");
        Description = LocalizationHelper.GetString("IntegralProcessor_Description");
    }

    /// <summary>
    /// 初始化参数
    /// </summary>
    protected override void InitializeParameters()
    {
        Parameters.Add("Normalize", new ProcessorParameter(
            "Normalize", 
            LocalizationHelper.GetString("IntegralProcessor_Normalize"),
            typeof(bool), 
            true,
            null, 
            null,
            LocalizationHelper.GetString("IntegralProcessor_Normalize_Desc")));
        _logger.Debug("InitializeParameters");
    }

    /// <summary>
    /// 处理图像
    /// </summary>
    /// <param name="inputImage">输入图像</param>
    /// <returns>处理后的积分图像</returns>
    public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
    {
        bool normalize = GetParameter<bool>("Normalize");

        int width = inputImage.Width;
        int height = inputImage.Height;

        // The output has the same size as the input, with no extra padding row or column.
        var integralImage = new Image<Gray, double>(width, height);

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Recurrence: the pixel's own value plus the sums to the left and above, minus the
                // upper-left sum that both of those already count. For input rows [1,2] and [3,4]
                // the result is [1,3] and [4,10], since 4+4+3-1 = 10.
                double sum = inputImage.Data[y, x, 0];

                if (x > 0)
                    sum += integralImage.Data[y, x - 1, 0];
                if (y > 0)
                    sum += integralImage.Data[y - 1, x, 0];
                if (x > 0 && y > 0)
                    sum -= integralImage.Data[y - 1, x - 1, 0];

                integralImage.Data[y, x, 0] = sum;
            }
        }

        // Float stores whole numbers exactly only up to 16,777,216, so larger sums are rounded by
        // this conversion.
        var resultImage = integralImage.Convert<Gray, float>();

        if (normalize)
        {
            double min = 0, max = 0;
            System.Drawing.Point minLoc = default, maxLoc = default;
            // Input pixels are never negative, so the sums only grow to the right and downward:
            // min is the top-left pixel and max is the total of the whole image.
            CvInvoke.MinMaxLoc(resultImage, ref min, ref max, ref minLoc, ref maxLoc);

            // Equal min and max, as in an all-zero image, skips the stretch.
            if (max > min)
            {
                using (var unscaled = resultImage) using (var shifted = unscaled - min) resultImage = shifted * (255.0 / (max - min));
            }
        }

        integralImage.Dispose();
        _logger.Debug("Process: Normalize = {Normalize}", normalize);

        // Disposes the float result after the byte copy is made; the caller owns the returned
        // image.
        using (resultImage) return resultImage.Convert<Gray, byte>();
    }
}
