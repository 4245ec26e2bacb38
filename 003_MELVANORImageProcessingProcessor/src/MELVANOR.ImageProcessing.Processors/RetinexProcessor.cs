/*
 * Enhances a grayscale image by Retinex: the log of each pixel minus the log of a Gaussian-blurred
 * copy, which serves as the illumination estimate. SSR uses one blur at Sigma2, MSR averages this
 * difference over Sigma1, Sigma2 and Sigma3, and MSRCR reweights the MSR result by the log
 * brightness of the original. Each path stretches its float result to 0–255 with
 * NormalizeToByteImage and then applies Gain and Offset. MSRCR calls MultiScaleRetinex with gain 1
 * and offset 0, so the user's gain and offset are applied only once, at the end.
 */
using System;
using System.Linq;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using MELVANOR.ImageProcessing.Core;
using Serilog;

namespace MELVANOR.ImageProcessing.Processors
{
    /// <summary>
    /// Retinex图像增强处理类
    /// </summary>
    public class RetinexProcessor : ImageProcessorBase
    {
        private static readonly ILogger _logger = Log.ForContext<RetinexProcessor>();

        public RetinexProcessor()
        {
            Name = LocalizationHelper.GetString("RetinexProcessor_Name");
            Description = LocalizationHelper.GetString("RetinexProcessor_Description");
        }

        protected override void InitializeParameters()
        {
            // 初始化参数
            Parameters.Add("Method", new ProcessorParameter(
                "Method",
                LocalizationHelper.GetString("RetinexProcessor_Method"),
                typeof(string),
                "MSR",
                null,
                null,
                LocalizationHelper.GetString("RetinexProcessor_Method_Desc"),
                new[] { "SSR", "MSR", "MSRCR" }
            ));

            Parameters.Add("Sigma1", new ProcessorParameter(
                "Sigma1",
                LocalizationHelper.GetString("RetinexProcessor_Sigma1"),
                typeof(double),
                15.0,
                1.0,
                100.0,
                LocalizationHelper.GetString("RetinexProcessor_Sigma1_Desc")
            ));

            // Sigma2 is the only scale that SSR uses, and it is also the middle scale for MSR and
            // MSRCR.
            Parameters.Add("Sigma2", new ProcessorParameter(
                "Sigma2",
                LocalizationHelper.GetString("RetinexProcessor_Sigma2"),
                typeof(double),
                80.0,
                1.0,
                200.0,
                LocalizationHelper.GetString("RetinexProcessor_Sigma2_Desc")
            ));

            Parameters.Add("Sigma3", new ProcessorParameter(
                "Sigma3",
                LocalizationHelper.GetString("RetinexProcessor_Sigma3"),
                typeof(double),
                250.0,
                1.0,
                500.0,
                LocalizationHelper.GetString("RetinexProcessor_Sigma3_Desc")
            ));

            Parameters.Add("Gain", new ProcessorParameter(
                "Gain",
                LocalizationHelper.GetString("RetinexProcessor_Gain"),
                typeof(double),
                1.0,
                0.1,
                5.0,
                LocalizationHelper.GetString("RetinexProcessor_Gain_Desc")
            ));

            Parameters.Add("Offset", new ProcessorParameter(
                "Offset",
                LocalizationHelper.GetString("RetinexProcessor_Offset"),
                typeof(int),
                0,
                -100,
                100,
                LocalizationHelper.GetString("RetinexProcessor_Offset_Desc")
            ));
            _logger.Debug("InitializeParameters");
        }

        /// <summary>
        /// 执行Retinex图像增强
        /// </summary>
        /// <param name="inputImage">输入图像</param>
        /// <returns>处理后的图像</returns>
        public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
        {
            string method = GetParameter<string>("Method");
            double sigma1 = GetParameter<double>("Sigma1");
            double sigma2 = GetParameter<double>("Sigma2");
            double sigma3 = GetParameter<double>("Sigma3");
            double gain = GetParameter<double>("Gain");
            int offset = GetParameter<int>("Offset");

            Image<Gray, byte> result;
            
            // Exact, case-sensitive match. Any value other than "SSR" or "MSR", including unknown
            // strings, falls through to MSRCR.
            if (method == "SSR")
            {
                // 单尺度Retinex (SSR)
                result = SingleScaleRetinex(inputImage, sigma2, gain, offset);
            }
            else if (method == "MSR")
            {
                // 多尺度Retinex (MSR)
                result = MultiScaleRetinex(inputImage, new double[] { sigma1, sigma2, sigma3 }, gain, offset);
            }
            else // MSRCR
            {
                // 多尺度Retinex带色彩恢复 (MSRCR)
                result = MultiScaleRetinexCR(inputImage, new double[] { sigma1, sigma2, sigma3 }, gain, offset);
            }

            _logger.Debug("Process: Method = {Method}, Sigma1 = {Sigma1}, Sigma2 = {Sigma2}, Sigma3 = {Sigma3}, Gain = {Gain}, Offset = {Offset}", method, sigma1, sigma2, sigma3, gain, offset);

            return result;
        }

        /// <summary>
        /// 单尺度Retinex
        /// </summary>
        private Image<Gray, byte> SingleScaleRetinex(Image<Gray, byte> inputImage, double sigma, double gain, int offset)
        {
            // 转换为浮点型
            Image<Gray, float> floatImage = inputImage.Convert<Gray, float>();
            // Shifting every pixel to 1..256 keeps the log at zero or above and avoids log(0). A
            // Gaussian blur of values that are all at least 1 is also at least 1, so the blurred
            // log below is safe too.
            floatImage += 1.0; // 避免对0取对数

            // 计算对数图像
            Image<Gray, float> logImage = new Image<Gray, float>(inputImage.Size);
            for (int y = 0; y < inputImage.Height; y++)
            {
                for (int x = 0; x < inputImage.Width; x++)
                {
                    // Natural log, computed pixel by pixel through the Data array.
                    logImage.Data[y, x, 0] = (float)Math.Log(floatImage.Data[y, x, 0]);
                }
            }

            // 应用高斯模糊
            Image<Gray, float> blurredImage = new Image<Gray, float>(inputImage.Size);
            
            // 计算高斯核大小
            int kernelSize = (int)(sigma * 6) | 1; // 保证核大小为奇数
            // The kernel is about six sigma wide, forced odd by OR-ing in 1. Sigma 15 gives 91,
            // sigma 80 gives 481 and sigma 250 gives 1501, so large sigmas make the blur costly.
            // The floor of 3 applies only to sigmas below 0.5.
            if (kernelSize < 3) kernelSize = 3;
            
            // 创建高斯核
            CvInvoke.GaussianBlur(floatImage, blurredImage, 
                new System.Drawing.Size(kernelSize, kernelSize), sigma, 0, BorderType.Default);

            // 计算模糊后的对数图像
            Image<Gray, float> blurredLog = new Image<Gray, float>(inputImage.Size);
            // The per-pixel difference log(I+1) - log(blur(I+1)) is the reflectance estimate. It
            // is positive where a pixel is brighter than its neighborhood and negative where it is
            // darker.
            for (int y = 0; y < inputImage.Height; y++)
            {
                for (int x = 0; x < inputImage.Width; x++)
                {
                    blurredLog.Data[y, x, 0] = (float)Math.Log(blurredImage.Data[y, x, 0]);
                }
            }

            // 计算Retinex输出
            Image<Gray, float> retinexOutput = logImage - blurredLog;
            
            // 归一化到0-255
            Image<Gray, byte> result = NormalizeToByteImage(retinexOutput);
            
            // 增益和偏移调整
            result = result * gain + offset;

            // 释放资源
            floatImage.Dispose();
            logImage.Dispose();
            blurredImage.Dispose();
            blurredLog.Dispose();
            retinexOutput.Dispose();

            // After the difference is stretched to 0–255, the returned image is multiplied by gain
            // and then offset is added, with saturation to byte range. For example, gain 1.5 and
            // offset -20 turn 100 into 130.
            return result;
        }

        /// <summary>
        /// 多尺度Retinex
        /// </summary>
        private Image<Gray, byte> MultiScaleRetinex(Image<Gray, byte> inputImage, double[] sigmas, double gain, int offset)
        {
            // 转换为浮点型
            Image<Gray, float> floatImage = inputImage.Convert<Gray, float>();
            floatImage += 1.0; // 避免对0取对数

            // 计算对数图像
            Image<Gray, float> logImage = new Image<Gray, float>(inputImage.Size);
            for (int y = 0; y < inputImage.Height; y++)
            {
                for (int x = 0; x < inputImage.Width; x++)
                {
                    logImage.Data[y, x, 0] = (float)Math.Log(floatImage.Data[y, x, 0]);
                }
            }

            // 初始化输出
            Image<Gray, float> output = new Image<Gray, float>(inputImage.Size);
            // The accumulator starts at zero so that the per-scale differences can be summed into
            // it.
            output.SetZero();

            // 不同尺度的高斯模糊
            foreach (double sigma in sigmas)
            {
                Image<Gray, float> blurredImage = new Image<Gray, float>(inputImage.Size);
                
                // 计算高斯核大小
                int kernelSize = (int)(sigma * 6) | 1; // 保证核大小为奇数
                // Each scale builds its own kernel. The defaults of 15, 80 and 250 give 91, 481
                // and 1501.
                if (kernelSize < 3) kernelSize = 3;
                
                // 创建高斯核并应用
                CvInvoke.GaussianBlur(floatImage, blurredImage, 
                    new System.Drawing.Size(kernelSize, kernelSize), sigma, 0, BorderType.Default);

                // 计算模糊后的对数图像
                Image<Gray, float> blurredLog = new Image<Gray, float>(inputImage.Size);
                for (int y = 0; y < inputImage.Height; y++)
                {
                    for (int x = 0; x < inputImage.Width; x++)
                    {
                        blurredLog.Data[y, x, 0] = (float)Math.Log(blurredImage.Data[y, x, 0]);
                    }
                }

                // 计算当前尺度的Retinex输出并累加
                Image<Gray, float> scaleOutput = logImage - blurredLog;
                // The per-scale difference is added into output. The sum is divided by the number
                // of scales after the loop.
                output += scaleOutput;

                // 释放当前尺度资源
                blurredImage.Dispose();
                blurredLog.Dispose();
                scaleOutput.Dispose();
            }

            // 平均所有尺度
            output /= sigmas.Length;
            
            // 归一化到0-255
            Image<Gray, byte> result = NormalizeToByteImage(output);
            
            // 增益和偏移调整
            result = result * gain + offset;

            // 释放资源
            floatImage.Dispose();
            logImage.Dispose();
            output.Dispose();

            // The returned image has been stretched and then adjusted by gain and offset, the same
            // as in SingleScaleRetinex.
            return result;
        }

        /// <summary>
        /// 多尺度Retinex带色彩恢复
        /// </summary>
        private Image<Gray, byte> MultiScaleRetinexCR(Image<Gray, byte> inputImage, double[] sigmas, double gain, int offset)
        {
            // 先对输入图像应用MSR
            Image<Gray, byte> msrResult = MultiScaleRetinex(inputImage, sigmas, 1.0, 0);

            // 色彩恢复处理
            Image<Gray, float> floatMsrResult = msrResult.Convert<Gray, float>();
            // msrResult is already a stretched 0–255 image because MSR ran with gain 1 and offset
            // 0. Both images are converted to float for the per-pixel weighting below.
            Image<Gray, float> floatOriginal = inputImage.Convert<Gray, float>();
            
            // 计算色彩恢复因子
            Image<Gray, float> colorRestoration = new Image<Gray, float>(inputImage.Size);
            for (int y = 0; y < inputImage.Height; y++)
            {
                for (int x = 0; x < inputImage.Width; x++)
                {
                    float origVal = floatOriginal.Data[y, x, 0];
                    float msrVal = floatMsrResult.Data[y, x, 0];
                    
                    // 简化的色彩恢复：基于原始图像的亮度调整MSR结果
                    float restoration = (float)Math.Log(origVal + 1) / (float)Math.Log(128.0);
                    // The weight is log(orig+1)/log(128). An original of 127 gives 1.0, 0 gives 0,
                    // and 255 gives log 256/log 128 = 8/7 ≈ 1.14. Dark pixels are suppressed and
                    // bright ones lifted before the result is stretched again.
                    colorRestoration.Data[y, x, 0] = msrVal * restoration;
                }
            }

            // 归一化到0-255
            Image<Gray, byte> result = NormalizeToByteImage(colorRestoration);

            // 增益和偏移调整
            result = result * gain + offset;

            // 释放资源
            msrResult.Dispose();
            floatMsrResult.Dispose();
            floatOriginal.Dispose();
            colorRestoration.Dispose();

            return result;
        }

        /// <summary>
        /// 将浮点图像归一化到0-255的字节图像
        /// </summary>
        private Image<Gray, byte> NormalizeToByteImage(Image<Gray, float> floatImage)
        {
            // 找到最小值和最大值
            double min = double.MaxValue;
            // Starting at the extreme opposite values means the first pixel sets both bounds. For
            // an image with no pixels the range comes out negative, and the fill loop is skipped.
            double max = double.MinValue;
            
            for (int y = 0; y < floatImage.Height; y++)
            {
                for (int x = 0; x < floatImage.Width; x++)
                {
                    float val = floatImage.Data[y, x, 0];
                    if (val < min) min = val;
                    if (val > max) max = val;
                }
            }

            // 创建结果图像
            Image<Gray, byte> result = new Image<Gray, byte>(floatImage.Size);
            
            // 归一化
            double range = max - min;
            // A constant image has range 0, so the loop is skipped and the new image is returned
            // with its zero initial contents.
            if (range > 0)
            {
                for (int y = 0; y < floatImage.Height; y++)
                {
                    for (int x = 0; x < floatImage.Width; x++)
                    {
                        float val = floatImage.Data[y, x, 0];
                        // Maps min to 0 and max to 255, with truncation. With min -0.5 and max
                        // 1.5, a value of 0.5 gives 0.5*255 → 127. The clamp keeps float rounding
                        // at the ends within byte range.
                        int normalized = (int)(((val - min) / range) * 255);
                        result.Data[y, x, 0] = (byte)Math.Max(0, Math.Min(255, normalized));
                    }
                }
            }

            return result;
        }
    }
}
