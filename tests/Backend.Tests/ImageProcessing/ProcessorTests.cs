/*
 * Runs the image processors end to end on small grayscale images built with Flat and Fill, passes
 * named parameter values through Run, and checks single pixels, whole byte sequences or the
 * nonzero-pixel count from Count. Expected values are worked out from the input levels, so a
 * change in a processor's rounding, clipping or border handling shows up as a mismatch.
 */
using System.Drawing;
using Emgu.CV;
using Emgu.CV.Structure;
using MELVANOR.ImageProcessing.Core;
using MELVANOR.ImageProcessing.Processors;
using Xunit;

namespace Backend.Tests.ImageProcessing;

/// <summary>The processors as a caller uses them: construct, set parameters, Process, read the image and OutputData.</summary>
public class ProcessorTests
{
    internal static Image<Gray, byte> Flat(int w, int h, byte v) => new(w, h, new Gray(v));

    internal static Image<Gray, byte> Run(ImageProcessorBase p, Image<Gray, byte> img, params (string Key, object Value)[] values)
    {
        // Parameters are set in the order given before Process runs, so a test names only the
        // values it cares about.
        foreach (var (key, value) in values) p.Parameters[key].Value = value;
        return p.Process(img);
    }

    private static void Fill(Image<Gray, byte> img, Rectangle r, byte v)
    {
        // Rectangle's Right and Bottom are exclusive, so a 10-wide rectangle at 15 fills columns
        // 15 to 24; Data is indexed [row, column, channel].
        for (var y = r.Top; y < r.Bottom; y++)
            for (var x = r.Left; x < r.Right; x++) img.Data[y, x, 0] = v;
    }

    /// <summary>
    /// Counts pixels above zero, which measures a shape's area after morphology or edge detection.
    /// </summary>
    private static int Count(Image<Gray, byte> img) => img.Data.Cast<byte>().Count(v => v > 0);

    [Fact]
    public void Names_come_from_the_common_resources()
    {
        Assert.Equal("Gamma", new GammaProcessor().Name);
        Assert.Equal("Kernel Size: 1 to 31 (default 5)", new MedianFilterProcessor().Parameters["KernelSize"].Description);
    }

    [Fact]
    public void Spatial_filters_remove_a_salt_pixel_and_average_it()
    {
        var img = Flat(32, 32, 100);
        // In the 3x3 window the median is 100, so the bright pixel vanishes; the mean is (8*100 +
        // 255)/9 = 117.2, expected as 117; the Gaussian must fall between the two levels.
        img.Data[16, 16, 0] = 255;
        Assert.Equal(100, Run(new MedianFilterProcessor(), img, ("KernelSize", 3)).Data[16, 16, 0]);
        Assert.Equal(117, Run(new MeanFilterProcessor(), img, ("KernelSize", 3)).Data[16, 16, 0]); // 100 + 155/9
        Assert.InRange(Run(new GaussianBlurProcessor(), img, ("KernelSize", 3), ("Sigma", 1.0)).Data[16, 16, 0], 101, 150);
    }

    [Fact]
    public void Frequency_filters_keep_or_drop_the_mean()
    {
        var stripes = Flat(32, 32, 0);
        // Columns alternate 200 and 0, so the mean is 100; a cutoff of 5 should pass only that
        // mean, and a flat image through the high-pass should keep nothing.
        for (var x = 0; x < 32; x += 2) Fill(stripes, new Rectangle(x, 0, 1, 32), 200);
        var low = Run(new LowPassFilterProcessor(), stripes, ("CutoffFrequency", 5.0));
        Assert.All(low.Data.Cast<byte>(), v => Assert.InRange(v, 95, 105));
        var high = Run(new HighPassFilterProcessor(), Flat(32, 32, 100), ("CutoffFrequency", 5.0));
        Assert.All(high.Data.Cast<byte>(), v => Assert.InRange(v, 0, 2));
        var checker = Flat(32, 32, 0); // highest diagonal frequency, 22.6 from DC (inside the 10..50 band)
        for (var y = 0; y < 32; y++) for (var x = y % 2; x < 32; x += 2) checker.Data[y, x, 0] = 200;
        // The checker starts at 200 in column 0, so the passed band gives alternating 255 and 0
        // along the first row.
        Assert.Equal(new byte[] { 255, 0, 255, 0 }, Run(new BandPassFilterProcessor(), checker).Data.Cast<byte>().Take(4));
    }

    [Fact]
    public void Morphology_erodes_and_dilates_a_square()
    {
        var img = Flat(40, 40, 0);
        // A 3x3 kernel removes or adds one pixel on each side of the 10x10 square: 8x8 = 64 after
        // erosion, 12x12 = 144 after dilation.
        Fill(img, new Rectangle(15, 15, 10, 10), 255);
        Assert.Equal(64, Count(Run(new MorphologyProcessor(), img, ("Operation", "Erode"), ("KernelSize", 3))));
        Assert.Equal(144, Count(Run(new MorphologyProcessor(), img, ("Operation", "Dilate"), ("KernelSize", 3))));
    }

    [Fact]
    public void Edge_processors_answer_to_the_gradient_direction()
    {
        var img = Flat(20, 20, 0);
        Fill(img, new Rectangle(0, 10, 20, 10), 200); // horizontal edge between rows 9 and 10
        var horizontal = Run(new HorizontalEdgeProcessor(), img, ("Method", "Sobel"));
        Assert.Equal(255, horizontal.Data[10, 5, 0]);
        Assert.Equal(0, horizontal.Data[3, 5, 0]);
        // Across a horizontal edge the x-derivative is zero everywhere, so Horizontal should leave
        // no nonzero pixel, while Both finds the edge at row 9.
        var sobelX = Run(new SobelEdgeProcessor(), img, ("Direction", "Horizontal"));
        Assert.Equal(0, Count(sobelX));
        Assert.Equal(255, Run(new SobelEdgeProcessor(), img, ("Direction", "Both")).Data[9, 5, 0]);
    }

    [Fact]
    public void Sharpen_raises_an_edge_contrast()
    {
        var img = Flat(20, 20, 80);
        Fill(img, new Rectangle(10, 0, 10, 20), 160); // vertical edge between columns 9 and 10
        var sharp = Run(new SharpenProcessor(), img, ("Method", "Laplacian"), ("Strength", 1.0));
        // The input step across the edge is 160 - 80 = 80, and sharpening must widen it.
        Assert.True(sharp.Data[5, 10, 0] - sharp.Data[5, 9, 0] > 80);
    }

    [Fact]
    public void Threshold_contrast_and_gamma_map_gray_levels()
    {
        var img = Flat(3, 1, 0);
        img.Data[0, 0, 0] = 20; img.Data[0, 1, 0] = 100; img.Data[0, 2, 0] = 200;
        // Only 100 lies within 50..150. Contrast maps v to 2v + 10, giving 50, 210, and 410
        // clipped to 255.
        var band = Run(new ThresholdProcessor(), img, ("MinThreshold", 50), ("MaxThreshold", 150));
        Assert.Equal(new byte[] { 0, 255, 0 }, band.Data.Cast<byte>());
        var contrast = Run(new ContrastProcessor(), img, ("Contrast", 2.0), ("Brightness", 10));
        Assert.Equal(new byte[] { 50, 210, 255 }, contrast.Data.Cast<byte>());
        var gamma = Run(new GammaProcessor(), img, ("Gamma", 2.0));
        Assert.Equal(159, gamma.Data[0, 1, 0]); // 255 * (100/255)^(1/2)
    }

    [Fact]
    public void Retinex_gain_and_offset_change_the_output()
    {
        var img = Flat(32, 32, 40);
        Fill(img, new Rectangle(8, 8, 16, 16), 200);
        var plain = Run(new RetinexProcessor(), img, ("Method", "SSR"));
        var shifted = Run(new RetinexProcessor(), img, ("Method", "SSR"), ("Gain", 0.5), ("Offset", 20));
        // Every shifted pixel must equal round(plain * 0.5 + 20), so gain and offset act on the
        // finished SSR result.
        Assert.Equal(plain.Data.Cast<byte>().Select(v => (byte)Math.Round(v * 0.5 + 20)), shifted.Data.Cast<byte>());
    }

    [Fact]
    public void Color_layer_keeps_the_top_layer_when_otsu_finds_fewer_thresholds()
    {
        var img = Flat(4, 1, 0);
        // With only two levels, Otsu finds fewer thresholds than the four layers asked for.
        img.Data[0, 2, 0] = 255; img.Data[0, 3, 0] = 255;
        var layered = Run(new ColorLayerProcessor(), img, ("Method", "Otsu"), ("OutputMode", "MidValue"), ("Layers", 4));
        Assert.Equal(191, layered.Data[0, 3, 0]); // (128 + 255) / 2, not black
    }

    [Fact]
    public void Multiplication_and_division_keep_their_factor_when_normalizing()
    {
        var img = Flat(2, 1, 50);
        img.Data[0, 1, 0] = 100;
        // Quadrupled, the pixels become 200 and 400; scaling 400 down to 255 maps 200 to 127.5,
        // expected as 128. With no parameter set, division is expected to halve each pixel.
        Assert.Equal(new byte[] { 100, 200 }, Run(new MultiplicationProcessor(), img, ("Multiplier", 2.0)).Data.Cast<byte>());
        Assert.Equal(new byte[] { 128, 255 }, Run(new MultiplicationProcessor(), img, ("Multiplier", 4.0)).Data.Cast<byte>()); // 400 scaled back to 255
        Assert.Equal(new byte[] { 25, 50 }, Run(new DivisionProcessor(), img).Data.Cast<byte>());
    }

    [Fact]
    public void Geometry_moves_pixels_where_expected()
    {
        var img = Flat(20, 20, 0);
        // The pixel sits at row 10, column 15, so a horizontal mirror puts it at column 19 - 15 =
        // 4 and a 2x zoom covers columns 30..31.
        img.Data[10, 15, 0] = 255;
        Assert.Equal(255, Run(new MirrorProcessor(), img, ("Direction", "Horizontal")).Data[10, 4, 0]);
        var rotated = Run(new RotateProcessor(), img, ("Angle", 90.0), ("Interpolation", "Nearest"));
        Assert.Equal(255, rotated.Data[5, 10, 0]); // counter-clockwise about (10, 10)
        var zoomed = Run(new SubPixelZoomProcessor(), img, ("ScaleFactor", 2.0), ("Interpolation", "Nearest"));
        Assert.Equal(new Size(40, 40), zoomed.Size);
        Assert.Equal(255, zoomed.Data[21, 31, 0]);
    }
}
