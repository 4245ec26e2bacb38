/*
 * Checks the measurement processors on synthetic grayscale images. Each test draws a known shape
 * or sets coordinates, runs a processor through the shared Run helper, and compares OutputData
 * entries with values worked out by hand. Images come from Flat and the local Disk helper, so
 * every expected number follows from the drawn geometry.
 */
using System.Drawing;
using Emgu.CV;
using Emgu.CV.Structure;
using MELVANOR.ImageProcessing.Processors;
using Xunit;
using static Backend.Tests.ImageProcessing.ProcessorTests;

namespace Backend.Tests.ImageProcessing;

public class MeasurementTests
{
    /// <summary>
    /// Sets to v every pixel whose position lies inside or on the axis-aligned ellipse centred at
    /// (cx, cy), with semi-axis a along x and b along y; equal a and b draw a disk. Later calls
    /// overwrite earlier ones, which is how the void disk is painted over the ball.
    /// </summary>
    private static void Disk(Image<Gray, byte> img, double cx, double cy, double a, double b, byte v)
    {
        for (var y = 0; y < img.Height; y++)
            for (var x = 0; x < img.Width; x++)
                if (Math.Pow((x - cx) / a, 2) + Math.Pow((y - cy) / b, 2) <= 1) img.Data[y, x, 0] = v;
    }

    [Fact]
    public void Geometric_measurements_report_distances_and_angles()
    {
        var img = Flat(100, 100, 0);
        var line = new LineMeasurementProcessor();
        // A 30 by 40 offset gives a pixel distance of 50, and a PixelSize of 0.5 turns that into
        // 25 in the chosen unit.
        Run(line, img, ("X1", 0), ("Y1", 0), ("X2", 30), ("Y2", 40), ("PixelSize", 0.5), ("Unit", "mm"));
        Assert.Equal(50.0, (double)line.OutputData["PixelDistance"]!);
        Assert.Equal(25.0, (double)line.OutputData["ActualDistance"]!);

        var angle = new AngleMeasurementProcessor();
        // The arms run from the vertex at the origin along +x and +y, so the angle between them is
        // 90 degrees, checked to six decimals.
        Run(angle, img, ("VX", 0.0), ("VY", 0.0), ("AX", 10.0), ("AY", 0.0), ("BX", 0.0), ("BY", 10.0));
        Assert.Equal(90.0, (double)angle.OutputData["AngleDeg"]!, 6);

        var toLine = new PointToLineProcessor();
        // The line lies on y = 0, so the point (5, 7) is 7 pixels away and its perpendicular foot
        // is (5, 0).
        Run(toLine, img, ("L1X", 0), ("L1Y", 0), ("L2X", 10), ("L2Y", 0), ("PX", 5), ("PY", 7));
        Assert.Equal(7.0, (double)toLine.OutputData["PixelDistance"]!);
        Assert.Equal(new Point(5, 0), toLine.OutputData["FootPoint"]);

        var fill = new FillRateProcessor();
        // The E1 and E2 points are 100 apart and the E3 and E4 points are 60 apart; the expected
        // fill rate of 60 matches their ratio in percent.
        Run(fill, img, ("E1_CX", 0), ("E1_CY", 0), ("E2_CX", 0), ("E2_CY", 100), ("E3_CX", 0), ("E3_CY", 0), ("E4_CX", 0), ("E4_CY", 60));
        Assert.Equal(60.0, (double)fill.OutputData["FillRate"]!);
        Assert.Equal("FAIL", fill.OutputData["Classification"]); // below THTLimit 75
    }

    [Fact]
    public void Void_rate_counts_a_drawn_void_inside_the_polygon()
    {
        // A gray background of 50 with a bright 10 by 10 block at rows and columns 10 to 19 forms
        // the single void.
        var img = Flat(64, 64, 50);
        for (var y = 10; y < 20; y++)
            for (var x = 10; x < 20; x++) img.Data[y, x, 0] = 255;
        var p = new VoidMeasurementProcessor();
        // With the corner coordinates not set here left at 0, the polygon is (0,0), (31,0),
        // (31,31), (0,31). Counting its edge pixels, it covers 32 × 32 = 1024 pixels, the RoiArea
        // asserted below.
        Run(p, img, ("MergeRadius", 0), ("BlurSize", 1), ("PolyCount", 4), ("PolyX1", 31), ("PolyX2", 31), ("PolyY2", 31), ("PolyY3", 31));
        Assert.Equal(1024, p.OutputData["RoiArea"]);
        Assert.Equal(1, p.OutputData["VoidCount"]);
        Assert.Equal(81 / 1024.0 * 100, (double)p.OutputData["VoidRate"]!, 6); // contour area of a 10x10 block
        Assert.Equal("PASS", p.OutputData["Classification"]);
    }

    [Fact]
    public void Bga_void_rate_finds_the_ball_and_its_void()
    {
        // The ball is a disk of radius 25 at level 150 on a background of 20. The void is a disk
        // of radius 6 at level 240, shifted 5 pixels left inside the ball, and it is the only
        // region in the 220 to 255 threshold band.
        var img = Flat(100, 100, 20);
        Disk(img, 50, 50, 25, 25, 150);
        Disk(img, 45, 50, 6, 6, 240);
        var p = new BgaVoidRateProcessor();
        // With unset coordinates at 0, the polygon corners (0,0), (99,0), (99,99) and (0,99) span
        // the whole 100 by 100 image, which is why the mask asserted below counts 10000 pixels.
        Run(p, img, ("MinThreshold", 220), ("MaxThreshold", 255), ("VoidLimit", 3.0),
            ("RoiMode", "Polygon"), ("PolyCount", 4), ("PolyX1", 99), ("PolyX2", 99), ("PolyY2", 99), ("PolyY3", 99));
        Assert.Equal(10000, CvInvoke.CountNonZero((Image<Gray, byte>)p.OutputData["RoiMask"]!)); // still usable
        Assert.Equal(1, p.OutputData["BgaCount"]);
        var ball = Assert.Single((List<BgaBallInfo>)p.OutputData["BgaBalls"]!);
        Assert.Equal(50, ball.CenterX, 0);
        Assert.Single(ball.Voids);
        Assert.InRange((double)p.OutputData["VoidRate"]!, 4, 7); // ~ (6/25)^2
        // A void rate near 5.8 percent exceeds the VoidLimit of 3.0, so the result is FAIL.
        Assert.Equal("FAIL", p.OutputData["Classification"]);
    }

    [Fact]
    public void Contour_and_ellipse_detection_find_a_drawn_ellipse()
    {
        // The image is 120 wide and 100 high, and the ellipse is centred at (60, 50) with
        // semi-axes 30 and 18.
        var img = Flat(120, 100, 0);
        Disk(img, 60, 50, 30, 18, 200);
        var contour = new ContourProcessor();
        Run(contour, img);
        var c = Assert.Single((List<ContourInfo>)contour.OutputData["Contours"]!);
        Assert.Equal(60, c.CenterX, 0);
        // The exact area is about 1696; the band from 90 to 105 percent of it allows for the
        // pixelated outline.
        Assert.InRange(c.Area, Math.PI * 30 * 18 * 0.9, Math.PI * 30 * 18 * 1.05);

        var ellipse = new EllipseDetectionProcessor();
        Run(ellipse, img, ("MinThreshold", 128), ("MaxThreshold", 255));
        var e = Assert.Single((List<EllipseInfo>)ellipse.OutputData["Ellipses"]!);
        Assert.Equal(60, e.CenterX, 0);
        Assert.Equal(50, e.CenterY, 0);
        // The ranges bracket 60 and 36, twice the drawn semi-axes, so full axis lengths are
        // expected.
        Assert.InRange(e.MajorAxis, 58, 62);
        Assert.InRange(e.MinorAxis, 34, 38);
    }
}
