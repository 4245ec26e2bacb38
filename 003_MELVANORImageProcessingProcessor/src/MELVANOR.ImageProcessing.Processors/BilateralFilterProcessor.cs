/*
 * Smooths a grayscale image while keeping edges sharp by running OpenCV's bilateral filter with
 * three settings held in the inherited parameter collection. The constructor sets localized
 * display text, InitializeParameters adds the Diameter, SigmaColor and SigmaSpace entries, and
 * Process reads them back by the same string keys, so renaming a key in one place means renaming
 * it in the other. Process returns a new image and leaves its input untouched.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Serilog;
using MELVANOR.ImageProcessing.Core;
using MELVANOR.ImageProcessing.Core.Enums;

namespace MELVANOR.ImageProcessing.Processors;

/// <summary>
/// 双边滤波处理器
/// 在平滑图像的同时保护边缘
/// </summary>
public class BilateralFilterProcessor : ImageProcessorBase
{
    /// <summary>
    /// One logger is shared by all instances, and its events carry this class as their source
    /// context.
    /// </summary>
    private static readonly ILogger _logger = Log.ForContext<BilateralFilterProcessor>();

    public BilateralFilterProcessor()
    {
        Name = LocalizationHelper.GetString("BilateralFilterProcessor_Name");
        Description = LocalizationHelper.GetString("BilateralFilterProcessor_Description");
    }

    protected override void InitializeParameters()
    {
        Parameters.Add("Diameter", new ProcessorParameter(
            "Diameter",
            LocalizationHelper.GetString("BilateralFilterProcessor_Diameter"),
            typeof(int),
            9,
            1,
            31,
            LocalizationHelper.GetString("BilateralFilterProcessor_Diameter_Desc")));

        Parameters.Add("SigmaColor", new ProcessorParameter(
            "SigmaColor",
            LocalizationHelper.GetString("BilateralFilterProcessor_SigmaColor"),
            typeof(double),
            75.0,
            1.0,
            200.0,
            LocalizationHelper.GetString("BilateralFilterProcessor_SigmaColor_Desc")));

        Parameters.Add("SigmaSpace", new ProcessorParameter(
            "SigmaSpace",
            LocalizationHelper.GetString("BilateralFilterProcessor_SigmaSpace"),
            typeof(double),
            75.0,
            1.0,
            200.0,
            LocalizationHelper.GetString("BilateralFilterProcessor_SigmaSpace_Desc")));

        _logger.Debug("InitializeParameters");
    }

    public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
    {
     // The types passed here match the types the entries were registered with: int for Diameter
     // and double for both sigmas.
     var diameter = GetParameter<int>("Diameter");
        var sigmaColor = GetParameter<double>("SigmaColor");
        var sigmaSpace = GetParameter<double>("SigmaSpace");

        // The clone gives a destination of the same size and depth in a separate buffer, because
        // OpenCV's bilateral filter cannot work in place.
        var outputImage = inputImage.Clone();
      // Reflect mirrors the image at its borders, so edge pixels are weighted against mirrored
      // neighbours rather than a constant fill.
      CvInvoke.BilateralFilter(inputImage, outputImage, diameter, sigmaColor, sigmaSpace, BorderType.Reflect);

        _logger.Debug("Process: Diameter = {Diameter}, SigmaColor = {SigmaColor}, SigmaSpace = {SigmaSpace}", diameter, sigmaColor, sigmaSpace);
        return outputImage;
    }
}
