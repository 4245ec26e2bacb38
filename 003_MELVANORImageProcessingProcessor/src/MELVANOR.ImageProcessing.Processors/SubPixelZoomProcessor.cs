/*
 * Enlarges a grayscale image by a fractional scale factor with a chosen OpenCV interpolation, and
 * can follow it with an unsharp-mask pass to restore edge contrast lost in the resize. Process
 * reads all four parameters first and maps the interpolation name to an Inter value. It then
 * computes the target size and resizes into a newly allocated image. When SharpenAfter is set, it
 * rewrites that image in place pixel by pixel.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using MELVANOR.ImageProcessing.Core;
using MELVANOR.Common.Logging.Interfaces;

namespace MELVANOR.ImageProcessing.Processors;

public class SubPixelZoomProcessor : ImageProcessorBase
{
    private static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<SubPixelZoomProcessor>();

    public SubPixelZoomProcessor()
    {
        Name = LocalizationHelper.GetString("SubPixelZoomProcessor_Name");
        Description = LocalizationHelper.GetString("SubPixelZoomProcessor_Description");
    }

    protected override void InitializeParameters()
    {
        Parameters.Add("ScaleFactor", new ProcessorParameter(
            "ScaleFactor",
            LocalizationHelper.GetString("SubPixelZoomProcessor_ScaleFactor"),
            typeof(double),
            2.0,
            1.0, 16.0,
            LocalizationHelper.GetString("SubPixelZoomProcessor_ScaleFactor_Desc")));

        Parameters.Add("Interpolation", new ProcessorParameter(
            "Interpolation",
            LocalizationHelper.GetString("SubPixelZoomProcessor_Interpolation"),
            typeof(string),
            "Lanczos",
            null, null,
            LocalizationHelper.GetString("SubPixelZoomProcessor_Interpolation_Desc"),
            new[] { "Nearest", "Bilinear", "Bicubic", "Lanczos" }));

        Parameters.Add("SharpenAfter", new ProcessorParameter(
            "SharpenAfter",
            LocalizationHelper.GetString("SubPixelZoomProcessor_SharpenAfter"),
            typeof(bool),
            false,
            null, null,
            LocalizationHelper.GetString("SubPixelZoomProcessor_SharpenAfter_Desc")));

        Parameters.Add("SharpenStrength", new ProcessorParameter(
            "SharpenStrength",
            LocalizationHelper.GetString("SubPixelZoomProcessor_SharpenStrength"),
            typeof(double),
            0.5,
            0.1, 3.0,
            LocalizationHelper.GetString("SubPixelZoomProcessor_SharpenStrength_Desc")));

        _logger.Debug("InitializeParameters");
    }

    public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
    {
        var scaleFactor = GetParameter<double>("ScaleFactor");
        var interpolation = GetParameter<string>("Interpolation");
        var sharpenAfter = GetParameter<bool>("SharpenAfter");
        var sharpenStrength = GetParameter<double>("SharpenStrength");

        // Any name other than the first three, including an unexpected one, falls back to
        // Lanczos4.
        var inter = interpolation switch
        {
            "Nearest" => Inter.Nearest,
            "Bilinear" => Inter.Linear,
            "Bicubic" => Inter.Cubic,
            _ => Inter.Lanczos4
        };

        // Math.Round rounds halves to even, so a 101-pixel width at scale 1.5 (151.5) becomes 152.
        // The Max(1, ...) guards below keep both dimensions at least one pixel.
        var newWidth = (int)Math.Round(inputImage.Width * scaleFactor);
        var newHeight = (int)Math.Round(inputImage.Height * scaleFactor);

        newWidth = Math.Max(1, newWidth);
        newHeight = Math.Max(1, newHeight);

        var outputImage = new Image<Gray, byte>(newWidth, newHeight);
        CvInvoke.Resize(inputImage, outputImage, new System.Drawing.Size(newWidth, newHeight), 0, 0, inter);

        if (sharpenAfter)
        {
            // OR-ing with 1 makes the Gaussian kernel odd: scale 2.0 gives 4 | 1 = 5, scale 2.5
            // gives 5 | 1 = 5, and scale 1.0 gives 2 | 1 = 3. The Max keeps the kernel at least 3.
            var kernelSize = Math.Max(3, (int)(scaleFactor * 2) | 1);
            using var blurred = outputImage.SmoothGaussian(kernelSize);
            // The loop reads and writes outputImage in the same pass, but each pixel's blur value
            // comes from the separate blurred copy, so earlier writes do not feed into later
            // pixels.
            for (int y = 0; y < newHeight; y++)
            {
                for (int x = 0; x < newWidth; x++)
                {
                    var original = outputImage.Data[y, x, 0];
                    var blur = blurred.Data[y, x, 0];
                    // The value is computed in double, and the cast to int truncates toward zero
                    // before Clamp limits it to the byte range. For example, 250 + 0.5 * (250 -
                    // 200) = 275 is stored as 255.
                    var sharpened = original + sharpenStrength * (original - blur);
                    outputImage.Data[y, x, 0] = (byte)Math.Clamp((int)sharpened, 0, 255);
                }
            }
        }

        _logger.Debug("Process: Scale={Scale}, Interp={Interp}, Size={W}x{H}, Sharpen={Sharpen}",
            scaleFactor, interpolation, newWidth, newHeight, sharpenAfter);

        return outputImage;
    }
}
