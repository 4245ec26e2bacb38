/*
 * Equalizes the contrast of a grayscale image, either across the whole image with OpenCV's
 * histogram equalization or by splitting it into square tiles that are each equalized on their own
 * histogram. In the tiled path, each tile's equalized pixels are blended back toward the original
 * pixels by a factor taken from ClipLimit. The constructor sets the localized name and
 * description, and InitializeParameters registers Method, ClipLimit and TileSize. Process reads
 * those three parameters, picks a path and returns a newly allocated image. During tiling, the
 * input's ROI is set and then reset to empty around each copy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using MELVANOR.ImageProcessing.Core;
using Serilog;

namespace MELVANOR.ImageProcessing.Processors
{
    /// <summary>
    /// 直方图均衡化处理类
    /// </summary>
    public class HistogramEqualizationProcessor : ImageProcessorBase
    {
        private static readonly ILogger _logger = Log.ForContext<HistogramEqualizationProcessor>();

        public HistogramEqualizationProcessor()
        {
            Name = LocalizationHelper.GetString("HistogramEqualizationProcessor_Name");
            Description = LocalizationHelper.GetString("HistogramEqualizationProcessor_Description");
        }

        protected override void InitializeParameters()
        {
            // 初始化参数
            Parameters.Add("Method", new ProcessorParameter(
                "Method",
                LocalizationHelper.GetString("HistogramEqualizationProcessor_Method"),
                typeof(string),
                "Global",
                null,
                null,
                LocalizationHelper.GetString("HistogramEqualizationProcessor_Method_Desc"),
                new[] { "Global", "CLAHE" }
            ));

            // ClipLimit is read only by the CLAHE branch. It is divided by 10 and capped at 1 to
            // become the blend factor between the original and equalized tile.
            Parameters.Add("ClipLimit", new ProcessorParameter(
                "ClipLimit",
                LocalizationHelper.GetString("HistogramEqualizationProcessor_ClipLimit"),
                typeof(double),
                2.0,
                1.0,
                10.0,
                LocalizationHelper.GetString("HistogramEqualizationProcessor_ClipLimit_Desc")
            ));

            // TileSize is the tile edge length in pixels and is used only by the CLAHE branch. The
            // global method ignores it, but it is still logged.
            Parameters.Add("TileSize", new ProcessorParameter(
                "TileSize",
                LocalizationHelper.GetString("HistogramEqualizationProcessor_TileSize"),
                typeof(int),
                8,
                4,
                32,
                LocalizationHelper.GetString("HistogramEqualizationProcessor_TileSize_Desc")
            ));
            _logger.Debug("InitializeParameters");
        }

        /// <summary>
        /// 执行直方图均衡化处理
        /// </summary>
        /// <param name="inputImage">输入图像</param>
        /// <returns>处理后的图像</returns>
        public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
        {
            string method = GetParameter<string>("Method");
            double clipLimit = GetParameter<double>("ClipLimit");
            int tileSize = GetParameter<int>("TileSize");

            Image<Gray, byte> result;
            
            // The comparison is an exact, case-sensitive string match. Any other value, including
            // null, takes the global equalization path.
            if (method == "CLAHE")
            {
                // 使用CLAHE（对比度限制的自适应直方图均衡化）
                result = ApplyCLAHE(inputImage, clipLimit, tileSize);
            }
            else
            {
                // 使用全局直方图均衡化
                result = new Image<Gray, byte>(inputImage.Size);
                // The whole image is equalized from one histogram into a pre-allocated result of
                // the same size.
                CvInvoke.EqualizeHist(inputImage, result);
            }

            _logger.Debug("Process: Method = {Method}, ClipLimit = {ClipLimit}, TileSize = {TileSize}", method, clipLimit, tileSize);

            return result;
        }

        /// <summary>
        /// 应用CLAHE（对比度限制的自适应直方图均衡化）
        /// </summary>
        private Image<Gray, byte> ApplyCLAHE(Image<Gray, byte> inputImage, double clipLimit, int tileSize)
        {
            // 计算图像分块数量
            int width = inputImage.Width;
            int height = inputImage.Height;
            
            // Ceiling division, so partial tiles at the right and bottom edges are still covered.
            // For example, width 100 with tileSize 8 gives 13 tiles, and the last starts at x=96.
            int tilesX = (width + tileSize - 1) / tileSize;
            int tilesY = (height + tileSize - 1) / tileSize;

            // 创建结果图像
            Image<Gray, byte> result = new Image<Gray, byte>(width, height);

            // 对每个子块应用直方图均衡化
            for (int y = 0; y < tilesY; y++)
            {
                for (int x = 0; x < tilesX; x++)
                {
                    int startX = x * tileSize;
                    int startY = y * tileSize;
                    // Clamps edge tiles to the image. In the width-100 example, the last tile is
                    // min(8, 100-96) = 4 pixels wide.
                    int tileWidth = Math.Min(tileSize, width - startX);
                    int tileHeight = Math.Min(tileSize, height - startY);

                    // 提取子块
                    Rectangle roi = new Rectangle(startX, startY, tileWidth, tileHeight);
                    // Setting the ROI makes Copy return only this rectangle. Resetting it to empty
                    // afterwards restores full-image access for the next tile and for the caller.
                    inputImage.ROI = roi;
                    Image<Gray, byte> tile = inputImage.Copy();
                    inputImage.ROI = Rectangle.Empty;

                    // 应用直方图均衡化
                    Image<Gray, byte> equalizedTile = new Image<Gray, byte>(tile.Size);
                    // Each tile's mapping depends only on that tile's own pixels. There is no
                    // interpolation between neighboring tiles.
                    CvInvoke.EqualizeHist(tile, equalizedTile);

                    // 对比度限制（简化实现，实际CLAHE应更复杂）
                    Image<Gray, float> floatTile = tile.Convert<Gray, float>();
                    Image<Gray, float> floatEqualized = equalizedTile.Convert<Gray, float>();
                    Image<Gray, float> diff = floatEqualized - floatTile;
                    // Computes original + (equalized - original) * min(clipLimit/10, 1). With
                    // clipLimit 2 the factor is 0.2, so an original 100 that equalizes to 200
                    // becomes 120. A clipLimit of 10 keeps the fully equalized value. The result
                    // always lies between the two byte values.
                    Image<Gray, float> constrainedDiff = floatTile + (diff * Math.Min(clipLimit / 10.0, 1.0));
                    Image<Gray, byte> constrainedTile = constrainedDiff.Convert<Gray, byte>();

                    // 将处理后的子块复制回结果图像
                    result.ROI = roi;
                    // While result's ROI is set to the same rectangle, CopyTo writes the tile into
                    // its original position.
                    constrainedTile.CopyTo(result);
                    result.ROI = Rectangle.Empty;

                    // 释放资源
                    tile.Dispose();
                    equalizedTile.Dispose();
                    floatTile.Dispose();
                    floatEqualized.Dispose();
                    diff.Dispose();
                    constrainedDiff.Dispose();
                    constrainedTile.Dispose();
                }
            }

            return result;
        }
    }
}
