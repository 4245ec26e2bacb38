/*
 * Blurs a grayscale image with a square Gaussian kernel whose size and sigma come from the
 * KernelSize and Sigma entries that InitializeParameters registers. Process forces the size to be
 * odd, filters into a clone so the input stays unchanged, and logs the values it actually used.
 */
using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Serilog;
using MELVANOR.ImageProcessing.Core;

namespace MELVANOR.ImageProcessing.Processors;

/// <summary>
/// 高斯模糊处理器
/// 用于平滑图像，减少噪声
/// </summary>
public class GaussianBlurProcessor : ImageProcessorBase
{
    private static readonly ILogger _logger = Log.ForContext<GaussianBlurProcessor>();

    public GaussianBlurProcessor()
    {
        Name = LocalizationHelper.GetString("GaussianBlurProcessor_Name");
        Description = LocalizationHelper.GetString("GaussianBlurProcessor_Description");
    }

    protected override void InitializeParameters()
    {
        Parameters.Add("KernelSize", new ProcessorParameter(
            "KernelSize",
            LocalizationHelper.GetString("GaussianBlurProcessor_KernelSize"),
            typeof(int),
            5,
            1,
            31,
            LocalizationHelper.GetString("GaussianBlurProcessor_KernelSize_Desc")));

        Parameters.Add("Sigma", new ProcessorParameter(
            "Sigma",
            LocalizationHelper.GetString("GaussianBlurProcessor_Sigma"),
            typeof(double),
            1.5,
            0.1,
            10.0,
            LocalizationHelper.GetString("GaussianBlurProcessor_Sigma_Desc")));

        _logger.Debug("InitializeParameters");
    }

    public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
    {
     // An even size is raised by one because OpenCV needs an odd kernel width; for example, 4
     // becomes 5 while 31 stays 31.
     var kernelSize = GetParameter<int>("KernelSize");
        var sigma = GetParameter<double>("Sigma");

        // 确保核大小为奇数
        if (kernelSize % 2 == 0) kernelSize++;

        var outputImage = inputImage.Clone();
        // A vertical sigma of 0 makes OpenCV reuse the horizontal sigma, so the blur is the same
        // in both directions.
        CvInvoke.GaussianBlur(inputImage, outputImage, new Size(kernelSize, kernelSize), sigma, 0, BorderType.Reflect);

// This logs the adjusted size, so a stored value of 4 appears here as 5.
_logger.Debug("Process: KernelSize = {KernelSize}, Sigma = {Sigma}", kernelSize, sigma);
        return outputImage;
    }
}
