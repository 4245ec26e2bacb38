/*
 * Adjusts the contrast of an 8-bit grayscale image by one of three methods chosen in Process. With
 * UseCLAHE set it equalizes the image tile by tile; otherwise AutoContrast applies a global
 * min-max stretch; otherwise it applies a linear scale by Contrast plus a Brightness offset. Each
 * branch returns a new image, and the input's ROI is set and then reset during the tile pass.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using Serilog;
using MELVANOR.ImageProcessing.Core;
using System;
using System.Drawing;

namespace MELVANOR.ImageProcessing.Processors
{
    /// <summary>
    /// 对比度处理器
    /// </summary>
    public class ContrastProcessor : ImageProcessorBase
    {
        private static readonly ILogger _logger = Log.ForContext<ContrastProcessor>();
        public ContrastProcessor()
        {
            Name = LocalizationHelper.GetString("ContrastProcessor_Name");
            Description = LocalizationHelper.GetString("ContrastProcessor_Description");
        }

        protected override void InitializeParameters()
        {
            Parameters.Add("Contrast", new ProcessorParameter(
              "Contrast", LocalizationHelper.GetString("ContrastProcessor_Contrast"), typeof(double), 1.0, 0.1, 3.0,
                LocalizationHelper.GetString("ContrastProcessor_Contrast_Desc")
            ));

            Parameters.Add("Brightness", new ProcessorParameter(
                "Brightness", LocalizationHelper.GetString("ContrastProcessor_Brightness"), typeof(int), 0, -100, 100,
                LocalizationHelper.GetString("ContrastProcessor_Brightness_Desc")
            ));


            Parameters.Add("AutoContrast", new ProcessorParameter(
               "AutoContrast", LocalizationHelper.GetString("ContrastProcessor_AutoContrast"), typeof(bool), false, null, null,
                LocalizationHelper.GetString("ContrastProcessor_AutoContrast_Desc"))
            );


            Parameters.Add("UseCLAHE", new ProcessorParameter(
                "UseCLAHE",
                LocalizationHelper.GetString("ContrastProcessor_UseCLAHE"),
                typeof(bool),
                false,
                null, null,
                LocalizationHelper.GetString("ContrastProcessor_UseCLAHE_Desc")
            ));

            Parameters.Add("ClipLimit", new ProcessorParameter(
                "ClipLimit",
                LocalizationHelper.GetString("ContrastProcessor_ClipLimit"),
                typeof(double),
                2.0, 1.0, 10.0,
                LocalizationHelper.GetString("ContrastProcessor_ClipLimit_Desc")
            ));
            _logger.Debug("InitializeParameters");
        }

        public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
        {
            var contrast = GetParameter<double>("Contrast");
            var brightness = GetParameter<int>("Brightness");
            var autoContrast = GetParameter<bool>("AutoContrast");
            var useCLAHE = GetParameter<bool>("UseCLAHE");
            var clipLimit = GetParameter<double>("ClipLimit");


            Image<Gray, byte> destImage;
            // UseCLAHE takes precedence over AutoContrast, and both branches ignore Contrast and
            // Brightness.
            if (useCLAHE)
            {
                destImage = ApplyCLAHE(inputImage, clipLimit);
            }

            else if (autoContrast)
            {
                destImage = AutoContrastStretch(inputImage);
            }
            else
            {
                // Example: a pixel of 100 with contrast 1.5 and brightness 20 becomes 170. Results
                // outside 0-255 are saturated by the OpenCV arithmetic.
                destImage = (inputImage) * contrast + brightness;
            }
            _logger.Debug("Process: Contrast = {contrast},Brightness = {brightness},AutoContrast = {autoContrast},UseCLAHE = {useCLAHE}, ClipLimit = {clipLimit}", contrast, brightness, autoContrast, useCLAHE, clipLimit);
            return destImage;
        }



        /// <summary>
        /// 全局自动对比度拉伸
        /// </summary>
        /// <param name="inputImage"></param>
        /// <returns></returns>
        private Image<Gray, byte> AutoContrastStretch(Image<Gray, byte> inputImage)
        {
            double minVal = 0;
            double maxVal = 0;
            Point minLoc = new Point();
            Point maxLoc = new Point();
            CvInvoke.MinMaxLoc(inputImage, ref minVal, ref maxVal, ref minLoc, ref maxLoc);

            // An image that already spans 0-255 is cloned, so the caller always gets an image of
            // its own.
            if (minVal == 0 && maxVal == 255)
            {
                return inputImage.Clone();
            }
            var destImage = inputImage.Convert<Gray, float>();
            // When max equals min the scaling step is skipped, which avoids dividing by zero, and
            // the image converts back unchanged.
            if (maxVal > minVal)
            {
                // Shifts so that the minimum becomes 0, then scales so that the maximum becomes
                // 255. Example: min 50 and max 200 give scale 1.7, mapping 125 to 127.5. The using
                // blocks free the unscaled and shifted intermediates.
                using (var unscaled = destImage) using (var shifted = unscaled - minVal) destImage = shifted * (255.0 / (maxVal - minVal));
            }

            _logger.Debug("AutoContrastStretch");
            // The float image is disposed once it has been converted back to bytes.
            using (destImage) return destImage.Convert<Gray, byte>();
        }

        private Image<Gray, byte> ApplyCLAHE(Image<Gray, byte> inputImage, double clipLimit)
        {
            int tileSize = 8;

            int width = inputImage.Width;
            int height = inputImage.Height;

            // Ceiling division covers partial edge tiles. A width of 20 gives 3 tiles, the last
            // one 4 pixels wide.
            int tilesX = (width + tileSize - 1) / tileSize;
            int tilesY = (height + tileSize - 1) / tileSize;

            var result = new Image<Gray, byte>(width, height);

            //逐块处理
            for (int ty = 0; ty < tilesY; ty++)
            {
                // Each 8x8 tile is equalized with its own histogram and nothing is blended across
                // tile edges, so neighbouring tiles can differ sharply.
                for (int tx = 0; tx < tilesX; tx++)
                {
                    int startX = tx * tileSize;
                    int startY = ty * tileSize;
                    int tileWidth = Math.Min(tileSize, width - startX);
                    int tileHeight = Math.Min(tileSize, height - startY);

                    //提取块
                    Rectangle roi = new Rectangle(startX, startY, tileWidth, tileHeight);
                    // The input's ROI is held only while the tile is copied and is reset straight
                    // after, so the input ends with no ROI set.
                    inputImage.ROI = roi;

                    // 使用 Copy 方法显式创建一块新图像，它拥有独立的内存和 Stride
                    Image<Gray, byte> tile = inputImage.Copy(null);

                    // 重置原图 ROI
                    inputImage.ROI = Rectangle.Empty;

                    // 使用新的 Image 来接收结果，避免直接修改参与运算的图像
                    var tileResult = new Image<Gray, byte>(tile.Size);

                    // 执行直方图均衡化
                    CvInvoke.EqualizeHist(tile, tileResult);

                    // 放回结果图
                    result.ROI = roi;
                    // With the result's ROI set to the same rectangle, CopyTo places the equalized
                    // tile at its position in the full output.
                    tileResult.CopyTo(result);

                    //重置 ROI
                    result.ROI = Rectangle.Empty;

                    // 及时释放资源
                    tile.Dispose();
                    tileResult.Dispose();
                }
            }
            _logger.Debug("ApplyCLAHE");
            return result;
        }

    }
}
