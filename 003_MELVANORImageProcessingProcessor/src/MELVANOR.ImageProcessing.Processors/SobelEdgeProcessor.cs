/*
 * Computes a Sobel edge map for an 8-bit grayscale image, with direction, kernel size and scale as
 * its user-set parameters. The constructor sets the localized name and description, and
 * InitializeParameters registers the three parameters with their defaults and ranges. Process
 * reads the parameters back and corrects the kernel size. It then runs Sobel into 32-bit float
 * gradient buffers and reduces them to an 8-bit image that the caller receives as a new object. On
 * the normal path, every intermediate image is disposed before Process returns.
 */
using System;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Serilog;
using MELVANOR.Common.Localization;
using MELVANOR.ImageProcessing.Core;

namespace MELVANOR.ImageProcessing.Processors
{
    /// <summary>
    /// Sobel邊緣檢測圖像處理器
    /// 使用方向性的Sobel算子檢測圖像邊緣，可自定義檢測方向和參數
    /// 參數：
    /// - 方向：水平、垂直或兩者結合
    /// - KernelSize：Sobel核心大小（1、3、5或7）
    /// - 標度：調整輸出的亮度
    /// </summary>
    public class SobelEdgeProcessor : ImageProcessorBase
    {
        /// <summary>
        /// A single static logger is shared by all instances and tagged with this class as its
        /// source context.
        /// </summary>
        private static readonly ILogger _logger = Log.ForContext<SobelEdgeProcessor>();

        /// <summary>
        /// 初始化 SobelEdgeProcessor 類別的新實例
        /// </summary>
        public SobelEdgeProcessor()
        {
            // Use localization for name and description
            Name = LocalizationHelper.GetString("SobelEdgeProcessor_Name");
            Description = LocalizationHelper.GetString("SobelEdgeProcessor_Description");
        }

        /// <summary>
        /// 初始化處理器參數
        /// </summary>
        protected override void InitializeParameters()
        {
            // Direction (dropdown)
            Parameters.Add("Direction", new ProcessorParameter(
                "Direction",
                LocalizationHelper.GetString("SobelEdgeProcessor_Direction"),
                typeof(string),
                "Both",
                description: LocalizationHelper.GetString("SobelEdgeProcessor_Direction_Desc"),
                options: new[] { "Both", "Horizontal", "Vertical" }
            ));
            // KernelSize
            Parameters.Add("KernelSize", new ProcessorParameter(
                "KernelSize",
                LocalizationHelper.GetString("SobelEdgeProcessor_KernelSize"),
                typeof(int),
                3, // Default value 3
                minValue: 1, // Sobel Kernel typically 1, 3, 5, 7
                maxValue: 7,
                description: LocalizationHelper.GetString("SobelEdgeProcessor_KernelSize_Desc")
            ));
            // Scale
            Parameters.Add("Scale", new ProcessorParameter(
                "Scale",
                LocalizationHelper.GetString("SobelEdgeProcessor_Scale"),
                typeof(double),
                1.0, // Default value 1.0
                minValue: 0.1,
                maxValue: 5.0,
                description: LocalizationHelper.GetString("SobelEdgeProcessor_Scale_Desc")
            ));
            _logger.Debug("InitializeParameters");
        }

        /// <summary>
        /// 處理單通道灰度圖像，生成邊緣檢測圖
        /// </summary>
        /// <param name="inputImage">輸入的灰度圖像</param>
        /// <returns>處理後的邊緣檢測圖像</returns>
        public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
        {
            // The direction is matched against the option strings by exact, case-sensitive
            // comparison.
            string direction = GetParameter<string>("Direction");
            int kernelSize = GetParameter<int>("KernelSize");
            double scale = GetParameter<double>("Scale");

            // 確保參數有效
            if (kernelSize % 2 == 0) kernelSize++;
            // The even-to-odd bump on the line above runs before these clamps, so 4 becomes 5, 0
            // becomes 1, and 8 becomes 9 before it is capped to 7. Both bounds are odd, so the
            // final size stays odd.
            if (kernelSize > 7) kernelSize = 7;
            if (kernelSize < 1) kernelSize = 1;

            // 創建輸出圖像
            Image<Gray, float> gradX = new Image<Gray, float>(inputImage.Size);
            // Float buffers hold the signed derivatives, which can fall below 0 and go above 255.
            // Both buffers are allocated whatever the direction, so every later branch has a valid
            // image to read.
            Image<Gray, float> gradY = new Image<Gray, float>(inputImage.Size);
            // This byte image is written in place by the single-direction branches and replaced in
            // the "Both" branch.
            Image<Gray, byte> result = new Image<Gray, byte>(inputImage.Size);

            // 根據選擇的方向計算梯度
            if (direction == "Horizontal" || direction == "Both")
            {
                // 計算水平方向的梯度 (檢測垂直邊緣)
                CvInvoke.Sobel(inputImage, gradX, DepthType.Cv32F, 1, 0, kernelSize);
            }

            // Derivative order (0, 1) differentiates along y.
            if (direction == "Vertical" || direction == "Both")
            {
                // 計算垂直方向的梯度 (檢測水平邊緣)
                CvInvoke.Sobel(inputImage, gradY, DepthType.Cv32F, 0, 1, kernelSize);
            }

            // 根據選擇的方向處理結果
            if (direction == "Both")
            {
                // 先創建一個臨時圖像來存儲梯度計算結果
                Image<Gray, float> combinedGrad = new Image<Gray, float>(inputImage.Size);
                
                // 結合水平和垂直梯度 (使用平方根的平方和)
                for (int y = 0; y < inputImage.Height; y++)
                {
                    // Each pixel's gradient magnitude is the Euclidean norm, so dx = 3 and dy = 4
                    // give 5.
                    for (int x = 0; x < inputImage.Width; x++)
                    {
                        float dx = gradX.Data[y, x, 0];
                        float dy = gradY.Data[y, x, 0];
                        combinedGrad.Data[y, x, 0] = (float)Math.Sqrt(dx * dx + dy * dy);
                    }
                }
                
                // 應用縮放並轉換回 byte 類型
                Image<Gray, float> scaledGrad = combinedGrad * scale;
                // Convert returns a new image, so the preallocated result is released first to
                // avoid leaking its native buffer.
                result.Dispose();
                // Scaled magnitudes above 255 saturate when converted to byte, so a magnitude of
                // 200 with scale 2.0 becomes 255.
                result = scaledGrad.Convert<Gray, byte>();
                
                // 釋放臨時圖像資源
                combinedGrad.Dispose();
                scaledGrad.Dispose();
            }
            else if (direction == "Horizontal")
            {
                // 只使用水平梯度
                CvInvoke.ConvertScaleAbs(gradX, result, scale, 0);
            }
            else // "Vertical"
            {
                // 只使用垂直梯度
                CvInvoke.ConvertScaleAbs(gradY, result, scale, 0);
            }
            
            // 釋放資源
            gradX.Dispose();
            // gradY is disposed even when Sobel never wrote to it, because it was always
            // allocated.
            gradY.Dispose();

            // The logged kernel size is the corrected value, so a stored 4 is logged as 5.
            _logger.Debug("Process: Direction = {Direction}, KernelSize = {KernelSize}, Scale = {Scale}",
                          direction, kernelSize, scale);

            // 返回結果
            return result;
        }
    }
}
