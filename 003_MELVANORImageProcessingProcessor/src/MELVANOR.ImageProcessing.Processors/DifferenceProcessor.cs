/*
 * Takes forward pixel differences of a grayscale image in float so that negative steps survive.
 * The difference runs either along rows (next column minus current) or down columns (next row
 * minus current), or the code takes the magnitude of both. It then optionally min-max stretches
 * the result to 0–255 and converts it back to byte. Process reads the two parameters that
 * InitializeParameters registers, and it disposes each intermediate image once the next one
 * exists.
 */
using MELVANOR.ImageProcessing.Core;
using Emgu.CV;
using Emgu.CV.Structure;
using System;

namespace MELVANOR.ImageProcessing.Processors;

/// <summary>
/// 差分运算处理器。
/// 产品名称：差分处理
/// 产品描述：计算二维灰度图像的横向或纵向差分值，实质上是提取图像中的高频边缘信息。
/// 应用场景：适用于边缘锐化提升、裂纹特征分析及高低梯度的灰度跳变边界识别。
/// </summary>
public class DifferenceProcessor : ImageProcessorBase
{
    static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<DifferenceProcessor>();

    /// <summary>
    /// 构造函数
    /// </summary>
    public DifferenceProcessor()
    {
        Name = LocalizationHelper.GetString("DifferenceProcessor_Name");
        Description = LocalizationHelper.GetString("DifferenceProcessor_Description");
    }

    /// <summary>
    /// 初始化参数
    /// </summary>
    protected override void InitializeParameters()
    {
        // Process compares this value by exact string equality: "Horizontal" and "Vertical" pick
        // their own branches, and any other value, including "Both", falls through to the
        // gradient-magnitude branch.
        Parameters.Add("Direction", new ProcessorParameter(
            "Direction", 
            LocalizationHelper.GetString("DifferenceProcessor_Direction"),
            typeof(string), 
            "Horizontal",
            null,
            null,
            LocalizationHelper.GetString("DifferenceProcessor_Direction_Desc"),
            new[] { "Horizontal", "Vertical", "Both" }));

        Parameters.Add("Normalize", new ProcessorParameter(
            "Normalize", 
            LocalizationHelper.GetString("DifferenceProcessor_Normalize"),
            typeof(bool), 
            true,
            null, 
            null, 
            LocalizationHelper.GetString("DifferenceProcessor_Normalize_Desc")));
        _logger.Debug("InitializeParameters");
    }

    /// <summary>
    /// 处理图像
    /// </summary>
    /// <param name="inputImage">输入图像</param>
    /// <returns>处理后的差分图像</returns>
    public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
    {
        string direction = GetParameter<string>("Direction");
        bool normalize = GetParameter<bool>("Normalize");

        int width = inputImage.Width;
        int height = inputImage.Height;

        // 转换为float类型以保留负值
        var floatImage = inputImage.Convert<Gray, float>();
        // Pixels that no branch writes, such as the last row and column in the gradient-magnitude
        // case, keep whatever values this new image starts with.
        var diffImage = new Image<Gray, float>(width, height);

        if (direction == "Horizontal")
        {
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width - 1; x++)
                {
                    diffImage.Data[y, x, 0] = floatImage.Data[y, x + 1, 0] - floatImage.Data[y, x, 0];
                }
                // The last column has no right neighbour, so it is set to 0; with width 1 the
                // inner loop never runs and only this write happens.
                diffImage.Data[y, width - 1, 0] = 0;
            }
        }
        else if (direction == "Vertical")
        {
            for (int y = 0; y < height - 1; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    diffImage.Data[y, x, 0] = floatImage.Data[y + 1, x, 0] - floatImage.Data[y, x, 0];
                }
            }
            for (int x = 0; x < width; x++)
            {
                // The last row has no neighbour below and is zeroed the same way.
                diffImage.Data[height - 1, x, 0] = 0;
            }
        }
        else
        {
            // 双向差分（梯度幅度）
            for (int y = 0; y < height - 1; y++)
            {
                for (int x = 0; x < width - 1; x++)
                {
                    float dx = floatImage.Data[y, x + 1, 0] - floatImage.Data[y, x, 0];
                    float dy = floatImage.Data[y + 1, x, 0] - floatImage.Data[y, x, 0];
                    // Example: a pixel of 10 with 13 to its right and 14 below gives dx 3, dy 4
                    // and a magnitude of 5.
                    diffImage.Data[y, x, 0] = (float)Math.Sqrt(dx * dx + dy * dy);
                }
            }
        }

        if (normalize)
        {
            double min = 0, max = 0;
            System.Drawing.Point minLoc = default, maxLoc = default;
            CvInvoke.MinMaxLoc(diffImage, ref min, ref max, ref minLoc, ref maxLoc);

            // The stretch maps min to 0 and max to 255: with min -40 and max 60, a difference of
            // 10 becomes (10+40)*2.55 = 127.5. A flat result, where max equals min, is left
            // unscaled, which avoids dividing by zero.
            if (max > min)
            {
                // The using blocks dispose the old image and the shifted temporary after the
                // scaled image has been assigned to diffImage.
                using (var unscaled = diffImage) using (var shifted = unscaled - min) diffImage = shifted * (255.0 / (max - min));
            }
        }

        floatImage.Dispose();
        _logger.Debug("Process: Direction = {Direction}, Normalize = {Normalize}", direction, normalize);
        // The float image is disposed after the byte copy is made; the caller owns the returned
        // image.
        using (diffImage) return diffImage.Convert<Gray, byte>();
    }
}
