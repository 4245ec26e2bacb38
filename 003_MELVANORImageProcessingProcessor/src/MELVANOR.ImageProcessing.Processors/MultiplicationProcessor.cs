/*
 * Multiplies each pixel of a grayscale image by a configured factor in 32-bit float and converts
 * the result back to 8 bits. With Normalize set, a result whose peak exceeds 255 is scaled down in
 * proportion, so relative brightness is kept. Without it, values above 255 are cut off at 255.
 * Process reads the two parameters registered in InitializeParameters by their key strings.
 */
using MELVANOR.ImageProcessing.Core;
using Emgu.CV;
using Emgu.CV.Structure;
using System;
using System.Drawing;

namespace MELVANOR.ImageProcessing.Processors;

/// <summary>
/// 乘法运算处理器。
/// 产品名称：乘法处理
/// 产品描述：将输入的二维灰度图像矩阵与指定比例系数进行逐像素相乘，达到调整光照亮度的目的。
/// 应用场景：支持低照度图像提亮补偿，以及高亮度区域与遮罩蒙版矩阵相乘的前期阶段。
/// </summary>
public class MultiplicationProcessor : ImageProcessorBase
{
    static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<MultiplicationProcessor>();

    /// <summary>
    /// 构造函数
    /// </summary>
    public MultiplicationProcessor()
    {
        Name = LocalizationHelper.GetString("MultiplicationProcessor_Name");
        Description = LocalizationHelper.GetString("MultiplicationProcessor_Description");
    }

    /// <summary>
    /// 初始化参数
    /// </summary>
    protected override void InitializeParameters()
    {
        Parameters.Add("Multiplier", new ProcessorParameter(
            "Multiplier", 
            LocalizationHelper.GetString("MultiplicationProcessor_Multiplier"),
            typeof(double), 
            2.0,
            0.1, 
            10.0, 
            LocalizationHelper.GetString("MultiplicationProcessor_Multiplier_Desc")));

        Parameters.Add("Normalize", new ProcessorParameter(
            "Normalize", 
            LocalizationHelper.GetString("MultiplicationProcessor_Normalize"),
            typeof(bool), 
            true,
            null,
            null,
            LocalizationHelper.GetString("MultiplicationProcessor_Normalize_Desc")));
        _logger.Debug("InitializeParameters");
    }

    /// <summary>
    /// 处理图像
    /// </summary>
    /// <param name="inputImage">输入图像</param>
    /// <returns>处理后的乘法图像</returns>
    public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
    {
        double multiplier = GetParameter<double>("Multiplier");
        bool normalize = GetParameter<bool>("Normalize");

        // Unlike the other intermediates, this float copy is not in a using and is freed
        // explicitly after the branch.
        var floatImage = inputImage.Convert<Gray, float>();
        var resultImage = floatImage * multiplier;

        if (normalize)
        {
            double min = 0, max = 0;
            System.Drawing.Point minLoc = default, maxLoc = default;
            CvInvoke.MinMaxLoc(resultImage, ref min, ref max, ref minLoc, ref maxLoc);

            // 仅当结果超出 8 位范围时按比例压回（拉伸到最小-最大会抵消系数）| Scale back only what leaves the 8-bit range (a min-max stretch would cancel the factor)
            if (max > 255)
            {
                // Example: multiplier 2 maps 200 to 400. A max of 400 gives a factor of 0.6375, so
                // 400 becomes 255 and an input of 100 (200 after multiplying) becomes 127.5. The
                // old image is disposed once the scaled one is assigned.
                using (var unscaled = resultImage) resultImage = unscaled * (255.0 / max);
            }
        }
        else
        {
            // With normalization off, the 400 from the example above is clipped to 255 instead.
            // Bright areas saturate while darker ones keep the full factor. The unclipped product
            // is disposed.
            using (var product = resultImage) resultImage = product.ThresholdTrunc(new Gray(255));
        }
        floatImage.Dispose();
        _logger.Debug("Process: Multiplier = {Multiplier}, Normalize = {Normalize}", multiplier, normalize);

        // Only the float result is disposed here. The returned 8-bit copy belongs to the caller.
        using (resultImage) return resultImage.Convert<Gray, byte>();
    }
}
