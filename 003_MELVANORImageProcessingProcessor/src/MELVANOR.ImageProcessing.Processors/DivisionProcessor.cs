/*
 * Divides each pixel of a grayscale image by a divisor and multiplies the quotient by a scale
 * factor, working in 32-bit float so fractions and values above 255 survive the arithmetic.
 * Process reads the three parameters that InitializeParameters registers, by the same key strings.
 * With normalization on, the float result is compressed in proportion only when its peak exceeds
 * 255, then converted back to an 8-bit image.
 */
using MELVANOR.ImageProcessing.Core;
using Emgu.CV;
using Emgu.CV.Structure;
using System;
using System.Drawing;

namespace MELVANOR.ImageProcessing.Processors;

/// <summary>
/// 除法运算处理器。
/// 产品名称：除法处理
/// 产品描述：利用设定的归一化基准参考数值与缩放因子，修正图像的全局灰度梯度分布。
/// 应用场景：适用于均匀光照补偿、消除非线性明暗梯度背景及增强微米级缺陷区域。
/// </summary>
public class DivisionProcessor : ImageProcessorBase
{
    static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<DivisionProcessor>();

    /// <summary>
    /// 构造函数
    /// </summary>
    public DivisionProcessor()
    {
        Name = LocalizationHelper.GetString("DivisionProcessor_Name");
        Description = LocalizationHelper.GetString("DivisionProcessor_Description");
    }

    /// <summary>
    /// 初始化参数
    /// </summary>
    protected override void InitializeParameters()
    {
        Parameters.Add("Divisor", new ProcessorParameter(
            "Divisor", 
            LocalizationHelper.GetString("DivisionProcessor_Divisor"),
            typeof(double), 
            2.0,
            0.01, 
            255.0, 
            LocalizationHelper.GetString("DivisionProcessor_Divisor_Desc")));

        Parameters.Add("Scale", new ProcessorParameter(
            "Scale", 
            LocalizationHelper.GetString("DivisionProcessor_Scale"),
            typeof(double), 
            1.0,
            0.1, 
            10.0, 
            LocalizationHelper.GetString("DivisionProcessor_Scale_Desc")));

        Parameters.Add("Normalize", new ProcessorParameter(
            "Normalize", 
            LocalizationHelper.GetString("DivisionProcessor_Normalize"),
            typeof(bool), 
            true,
            null,
            null,
            LocalizationHelper.GetString("DivisionProcessor_Normalize_Desc")));
        _logger.Debug("InitializeParameters");
    }

    /// <summary>
    /// 处理图像
    /// </summary>
    /// <param name="inputImage">输入图像</param>
    /// <returns>处理后的除法图像</returns>
    public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
    {
        double divisor = GetParameter<double>("Divisor");
        double scale = GetParameter<double>("Scale");
        bool normalize = GetParameter<bool>("Normalize");

        // Float conversion keeps quotients such as 201 / 2 = 100.5, and products above 255, until
        // the final byte conversion. The using declarations free these intermediates when Process
        // returns.
        using var floatImage = inputImage.Convert<Gray, float>();
        using var divided = floatImage / divisor;
        var resultImage = divided * scale;

        if (normalize)
        {
            double min = 0, max = 0;
            System.Drawing.Point minLoc = default, maxLoc = default;
            CvInvoke.MinMaxLoc(resultImage, ref min, ref max, ref minLoc, ref maxLoc);

            // 仅当结果超出 8 位范围时按比例压回（拉伸到最小-最大会抵消系数）| Scale back only what leaves the 8-bit range (a min-max stretch would cancel the factor)
            if (max > 255)
            {
                // Example: divisor 0.5 and scale 2 turn a pixel of 200 into 800 and a pixel of 100
                // into 400. With max 800 the factor is 255/800, so 800 becomes 255 and 400 becomes
                // 127.5. The using block disposes the unscaled image after the new one has been
                // assigned.
                using (var unscaled = resultImage) resultImage = unscaled * (255.0 / max);
            }
        }
        _logger.Debug("Process:Divisor = {0}, Scale = {1}, Normalize = {2}", divisor, scale, normalize);

        // Only the float result is disposed here. The 8-bit copy that is returned is left to the
        // caller.
        using (resultImage) return resultImage.Convert<Gray, byte>();
    }
}
