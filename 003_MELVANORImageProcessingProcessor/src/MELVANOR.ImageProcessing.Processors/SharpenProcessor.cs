/*
 * Sharpens an 8-bit grayscale image with one of two methods. Process reads Method, Strength and
 * KernelSize from the base-class parameter store and makes the kernel size odd. It then passes the
 * image to the Laplacian path or the unsharp-mask path; any Method value other than "UnsharpMask"
 * takes the Laplacian path. Both paths work in 32-bit float so negative intermediate values
 * survive, convert back to byte, and dispose every temporary image they create.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using MELVANOR.ImageProcessing.Core;
using MELVANOR.Common.Logging.Interfaces;

namespace MELVANOR.ImageProcessing.Processors;

public class SharpenProcessor : ImageProcessorBase
{
    private static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<SharpenProcessor>();

    public SharpenProcessor()
    {
        Name = LocalizationHelper.GetString("SharpenProcessor_Name");
        Description = LocalizationHelper.GetString("SharpenProcessor_Description");
    }

    protected override void InitializeParameters()
    {
        Parameters.Add("Method", new ProcessorParameter(
            "Method",
            LocalizationHelper.GetString("SharpenProcessor_Method"),
            typeof(string),
            "Laplacian",
            null, null,
            LocalizationHelper.GetString("SharpenProcessor_Method_Desc"),
            new[] { "Laplacian", "UnsharpMask" }));

        Parameters.Add("Strength", new ProcessorParameter(
            "Strength",
            LocalizationHelper.GetString("SharpenProcessor_Strength"),
            typeof(double),
            1.0,
            0.1, 5.0,
            LocalizationHelper.GetString("SharpenProcessor_Strength_Desc")));

        Parameters.Add("KernelSize", new ProcessorParameter(
            "KernelSize",
            LocalizationHelper.GetString("SharpenProcessor_KernelSize"),
            typeof(int),
            3,
            1, 15,
            LocalizationHelper.GetString("SharpenProcessor_KernelSize_Desc")));

        _logger.Debug("InitializeParameters");
    }

    public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
    {
        var method = GetParameter<string>("Method");
        var strength = GetParameter<double>("Strength");
        var kernelSize = GetParameter<int>("KernelSize");

        // GaussianBlur needs an odd kernel, so an even size is raised by one: 4 becomes 5, while 1
        // and 15, the ends of the declared range, are already odd. KernelSize only affects the
        // unsharp-mask path.
        if (kernelSize % 2 == 0)
            kernelSize++;

        Image<Gray, byte> result;

        if (method == "UnsharpMask")
        {
            result = ApplyUnsharpMask(inputImage, kernelSize, strength);
        }
        else
        {
            result = ApplyLaplacianSharpening(inputImage, strength);
        }

        _logger.Debug("Process: Method = {Method}, Strength = {Strength}, KernelSize = {KernelSize}",
            method, strength, kernelSize);

        return result;
    }

    private Image<Gray, byte> ApplyLaplacianSharpening(Image<Gray, byte> inputImage, double strength)
    {
        var laplacian = new Image<Gray, float>(inputImage.Size);
        // With aperture 1 OpenCV uses the 3x3 kernel with -4 at the centre and 1 at the four
        // neighbours. A pixel of 100 whose neighbours are all 80 gets a Laplacian of -80, so with
        // Strength 1 the result is 100 - (-80) = 180.
        CvInvoke.Laplacian(inputImage, laplacian, DepthType.Cv32F, 1, 1, 0, BorderType.Reflect101);

        var original = inputImage.Convert<Gray, float>();
        var sharpened = original - (laplacian * strength);

        var result = sharpened.Convert<Gray, byte>();

        laplacian.Dispose();
        original.Dispose();
        sharpened.Dispose();

        return result;
    }

    private Image<Gray, byte> ApplyUnsharpMask(Image<Gray, byte> inputImage, int kernelSize, double strength)
    {
        var blurred = new Image<Gray, byte>(inputImage.Size);
        CvInvoke.GaussianBlur(inputImage, blurred, new System.Drawing.Size(kernelSize, kernelSize), 0, 0, BorderType.Reflect101);

        var original = inputImage.Convert<Gray, float>();
        var blurredFloat = blurred.Convert<Gray, float>();

        // The mask is the detail the blur removed, and adding it back scaled by Strength boosts
        // edges. For example, a pixel of 120 blurred to 100 with Strength 1.5 gives 120 + 20 * 1.5
        // = 150.
        var mask = original - blurredFloat;
        var sharpened = original + (mask * strength);

        var result = sharpened.Convert<Gray, byte>();

        blurred.Dispose();
        original.Dispose();
        blurredFloat.Dispose();
        mask.Dispose();
        sharpened.Dispose();

        return result;
    }
}
