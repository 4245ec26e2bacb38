/*
 * Counts a 256-bin grayscale histogram and derives min, max, mean, median, mode and standard
 * deviation. It publishes them through OutputData as the raw bin array and as a tab-separated text
 * table. It then converts the image to BGR, darkens a box in the top-left corner, and draws a
 * blue-tinted bar chart with axes, ticks and dashed grid lines there, storing the result as the
 * pseudo-color image. The histogram array and its tallest bin feed both the statistics and the
 * chart scaling. The input pixels are not modified, and a clone is returned.
 */
using System;
using System.Drawing;
using System.Text;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using MELVANOR.ImageProcessing.Core;
using Serilog;

namespace MELVANOR.ImageProcessing.Processors
{
    /// <summary>
    /// 直方图统计处理器 —— 内部计算灰度直方图，不修改原始图像
    /// 提供 OutputData["Histogram"]（256-bin 数组）
    ///        OutputData["HistogramTable"]（文本统计表）
    ///        OutputData["PseudoColorImage"]（叠加直方图的彩色图像）
    /// </summary>
    public class HistogramOverlayProcessor : ImageProcessorBase
    {
        private static readonly ILogger _logger = Log.ForContext<HistogramOverlayProcessor>();

        // -- CP-Chart 风格 --
        private const int ChartWidth = 256;
        /// <summary>
        /// ChartHeight caps the plot height in pixels. The margin and padding constants reserve
        /// space around the plot for axis labels and are subtracted from the available area in
        /// Process.
        /// </summary>
        private const int ChartHeight = 200;
        private const int AxisMarginLeft = 50;
        private const int AxisMarginBottom = 25;
        private const int Padding = 8;
        private const int PaddingRight = 25;
        private const int Margin = 10;          // 图表距左上角的边距
        private const float BgAlpha = 0.6f;     // 背景透明度
        private const double FontScale = 0.35;
        private const int FontThickness = 1;

        public HistogramOverlayProcessor()
        {
            Name = LocalizationHelper.GetString("HistogramOverlayProcessor_Name");
            Description = LocalizationHelper.GetString("HistogramOverlayProcessor_Description");
        }

        protected override void InitializeParameters() { }

        public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
        {
            int height = inputImage.Height;
            int width = inputImage.Width;
            byte[,,] gray = inputImage.Data;

            // -- 1. 统计直方图 --
            var histogram = new int[ChartWidth];
            // ChartWidth (256) doubles as the bin count, one bin per byte value, so indexing by a
            // raw pixel byte is always within range.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    histogram[gray[y, x, 0]]++;

            // -- 2. 统计量 --
            int maxH = 0;
            // The product is taken as long so that very large images do not overflow int.
            long total = (long)height * width;
            for (int i = 0; i < ChartWidth; i++) if (histogram[i] > maxH) maxH = histogram[i];

            double sum = 0, sumSq = 0;
            // minVal starts at 255 and maxVal at 0, so for an image with no pixels the table
            // reports min 255 and max 0. The mean and deviation then become NaN through the 0/0
            // double division.
            int minVal = 255, maxVal = 0, medianVal = 0, modeVal = 0, maxCount = 0;
            long half = total / 2;
            long cum = 0;
            bool medianFound = false;

            for (int i = 0; i < ChartWidth; i++)
            {
                if (histogram[i] > 0) { if (i < minVal) minVal = i; if (i > maxVal) maxVal = i; }
                // The strict > keeps the lowest gray level when several bins tie for the highest
                // count.
                if (histogram[i] > maxCount) { maxCount = histogram[i]; modeVal = i; }
                sum += (double)i * histogram[i];
                cum += histogram[i];
                // The median is the first level whose cumulative count reaches total/2 (integer
                // division). With total 5, half is 2, so counts of 2 at level 10 and 3 at level 20
                // give median 10.
                if (!medianFound && cum >= half) { medianVal = i; medianFound = true; }
            }
            sum /= total;
            // Population variance, taken in a second pass around the mean computed above, with
            // division by total rather than total-1.
            for (int i = 0; i < ChartWidth; i++) sumSq += histogram[i] * (i - sum) * (i - sum);
            sumSq /= total;
            double std = Math.Sqrt(sumSq);

            // -- 3. 写 OutputData --
            var sb = new StringBuilder();
            sb.AppendLine("=== 灰度直方图统计 ===");
            sb.AppendLine($"图像尺寸: {width} x {height}");
            sb.AppendLine($"总像素数: {total}");
            sb.AppendLine($"最小灰度: {minVal}");
            sb.AppendLine($"最大灰度: {maxVal}");
            sb.AppendLine($"平均灰度: {sum:F2}");
            sb.AppendLine($"中位灰度: {medianVal}");
            sb.AppendLine($"众数灰度: {modeVal} (出现 {maxCount} 次)");
            sb.AppendLine($"标准差:   {std:F2}");
            sb.AppendLine();
            sb.AppendLine("灰度值\t像素数\t占比(%)");
            for (int i = 0; i < ChartWidth; i++)
                if (histogram[i] > 0)
                    sb.AppendLine($"{i}\t{histogram[i]}\t{(double)histogram[i] / total * 100:F4}");

            OutputData["HistogramTable"] = sb.ToString();
            // The same array instance counted above is stored, not a copy.
            OutputData["Histogram"] = histogram;

            // -- 4. 原图 → 彩色，在左上角绘制半透明直方图（仅渲染图表区域，避免逐像素操作）--
            var colorImg = inputImage.Convert<Bgr, byte>();
            byte[,,] colorData = colorImg.Data;

            // The box sizes follow from the constants: 339 =
            // Padding+AxisMarginLeft+ChartWidth+PaddingRight and 241 =
            // Padding+ChartHeight+AxisMarginBottom+Padding. An image with enough room therefore
            // gets the full 256x200 plot. Smaller images shrink the box to the image size minus
            // Margin.
            int chartW = 339, chartH = 241;
            int gx = Math.Min(chartW, width - Margin);
            int gy = Math.Min(chartH, height - Margin);
            // Images too small for the axis margins skip the chart entirely. The BGR copy is still
            // stored, just without an overlay.
            if (gx > Padding + AxisMarginLeft && gy > Padding + AxisMarginBottom)
            {
                // For a 200-pixel-wide image, gx = min(339, 190) = 190, so plotW = min(256,
                // 190-8-50-25) = 107.
                int plotW = Math.Min(ChartWidth, gx - Padding - AxisMarginLeft - PaddingRight);
                int plotH = Math.Min(ChartHeight, gy - Padding - AxisMarginBottom - Padding);
                if (plotW > 0 && plotH > 0)
                {
                    int plotX0 = Margin + Padding + AxisMarginLeft;
                    int plotY0 = Margin + Padding;
                    // scaleX maps the 256 bins onto plotW columns. When plotW is below 256, bins
                    // are sampled rather than summed. With plotW 107, scaleX ≈ 0.418, so column 50
                    // shows bin 119.
                    double scaleX = (double)plotW / 256.0;

                    // 预计算每个 plot 列对应的直方图柱高度
                    var barHeights = new int[plotW];
                    for (int px = 0; px < plotW; px++)
                    {
                        int idx = Math.Min((int)(px / scaleX), 255);
                        // Bars are scaled so the tallest bin reaches plotH-1. The multiplication
                        // is done in long so that large counts times plot height do not overflow.
                        barHeights[px] = maxH > 0 ? (int)((long)histogram[idx] * (plotH - 1) / maxH) : 0;
                    }

                    // 半透明背景（仅图表区域）
                    float alpha = BgAlpha;
                    float inv = 1.0f - alpha;
                    // Multiplying each channel by 0.4 darkens the chart box. Rows run in parallel,
                    // and each iteration writes only its own row.
                    System.Threading.Tasks.Parallel.For(0, gy, dy =>
                    {
                        int py = Margin + dy;
                        if (py >= height) return;
                        for (int dx = 0; dx < gx; dx++)
                        {
                            int px = Margin + dx;
                            if (px >= width) return;
                            colorData[py, px, 0] = (byte)(colorData[py, px, 0] * inv);
                            colorData[py, px, 1] = (byte)(colorData[py, px, 1] * inv);
                            colorData[py, px, 2] = (byte)(colorData[py, px, 2] * inv);
                        }
                    });

                    // 直方图柱（仅图表区域）
                    System.Threading.Tasks.Parallel.For(0, plotH, dy =>
                    {
                        int py = plotY0 + dy;
                        if (py >= height) return;
                        // dy counts rows from the top, while barY counts from the plot's bottom
                        // row. A pixel is painted when its height above the baseline is below that
                        // column's bar height.
                        int barY = plotH - 1 - dy;
                        for (int px = 0; px < plotW; px++)
                        {
                            int x = plotX0 + px;
                            if (x >= width) return;
                            if (barY < barHeights[px])
                            {
                                byte b = colorData[py, x, 0];
                                byte g = colorData[py, x, 1];
                                byte r = colorData[py, x, 2];
                                // Adds 153 (255*0.6) to blue and 30 (50*0.6) to green and red,
                                // clamped at 255, which gives the bars a blue tint over the
                                // darkened background.
                                colorData[py, x, 0] = (byte)Math.Clamp(b + (int)(255 * alpha), 0, 255);
                                colorData[py, x, 1] = (byte)Math.Clamp(g + (int)(50 * alpha), 0, 255);
                                colorData[py, x, 2] = (byte)Math.Clamp(r + (int)(50 * alpha), 0, 255);
                            }
                        }
                    });

                    // -- CP-Chart 风格坐标轴 --
                    var white = new MCvScalar(255, 255, 255);
                    var lightGray = new MCvScalar(180, 180, 180);

                    // Y 轴
                    CvInvoke.Line(colorImg, new Point(plotX0, plotY0), new Point(plotX0, plotY0 + plotH), white, 1);
                    // X 轴
                    CvInvoke.Line(colorImg, new Point(plotX0, plotY0 + plotH), new Point(plotX0 + plotW, plotY0 + plotH), white, 1);

                    // X 轴刻度: 0 / 64 / 128 / 192 / 255
                    int[] xTicks = { 0, 64, 128, 192, 255 };
                    foreach (int tickVal in xTicks)
                    {
                        // Ticks sit at the column where each gray value lands. With a full
                        // 256-wide plot, 255 lands at plotX0+255. Drawing stops at the first tick
                        // past the image edge.
                        int tx = plotX0 + (int)(tickVal * scaleX);
                        if (tx >= width) break;
                        CvInvoke.Line(colorImg, new Point(tx, plotY0 + plotH), new Point(tx, plotY0 + plotH + 4), white, 1);
                        var label = tickVal.ToString();
                        CvInvoke.PutText(colorImg, label, new Point(tx - 8, plotY0 + plotH + 18),
                            FontFace.HersheySimplex, FontScale, white, FontThickness);
                    }

                    // Y 轴刻度 + 虚线网格
                    for (int i = 0; i <= 4; i++)
                    {
                        // Labels mark quarters of the tallest bin using integer division. For maxH
                        // 1000 they read 0, 250, 500, 750 and 1000, and gridY climbs from the
                        // baseline by plotH/4 per step.
                        int count = maxH * i / 4;
                        int gridY = plotY0 + plotH - (int)((long)plotH * i / 4);

                        // 刻度线
                        CvInvoke.Line(colorImg, new Point(plotX0 - 4, gridY), new Point(plotX0, gridY), white, 1);

                        // 虚线网格（除底部外）
                        if (i > 0 && i < 4)
                        {
                            // Dashes are 2 pixels long and repeat every 6 pixels. They are drawn
                            // only for the three inner levels, not on the baseline or the top
                            // line.
                            for (int dashX = plotX0 + 2; dashX < plotX0 + plotW; dashX += 6)
                            {
                                int dashEnd = Math.Min(dashX + 2, plotX0 + plotW);
                                CvInvoke.Line(colorImg, new Point(dashX, gridY), new Point(dashEnd, gridY), lightGray, 1);
                            }
                        }

                        var label = FormatCount(count);
                        // Labels start at the left edge of the axis margin. The +4 offset roughly
                        // centers the text baseline on the tick.
                        CvInvoke.PutText(colorImg, label, new Point(Margin + Padding, gridY + 4),
                            FontFace.HersheySimplex, FontScale, white, FontThickness);
                    }
                }
            }
            // The pseudo-color image is stored whether or not the chart was drawn.
            OutputData["PseudoColorImage"] = colorImg;
            _logger.Debug("Process completed: histogram overlay, mean={Mean:F2}, stdDev={Std:F2}", sum, std);
            // A clone is returned, so the pipeline's output is a separate image with the input's
            // unchanged pixels.
            return inputImage.Clone();
        }

        private static string FormatCount(int count)
        {
            // Large counts are shortened to one decimal, so 1500 becomes "1.5K" and 2,500,000
            // becomes "2.5M". F1 formatting uses the current culture's decimal separator.
            if (count >= 1_000_000) return $"{count / 1_000_000.0:F1}M";
            if (count >= 1_000) return $"{count / 1_000.0:F1}K";
            return count.ToString();
        }
    }
}
