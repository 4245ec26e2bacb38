/*
 * Highlights horizontal edges by measuring how intensity changes between the rows above and below
 * each pixel. Process reads Method, Sensitivity and Threshold and passes them to one of three
 * helpers. ApplySobel uses the OpenCV y-derivative, ApplyPrewitt sums a 3×3 Prewitt kernel by
 * hand, and ApplySimple takes a central difference within a single column. Each helper scales the
 * absolute response by Sensitivity, caps it at 255 and sets it to 0 unless it exceeds Threshold.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.CvEnum;
using MELVANOR.ImageProcessing.Core;
using Serilog;
using System.Drawing;

namespace MELVANOR.ImageProcessing.Processors
{
    /// <summary>
    /// 水平邊緣處理器 - 與垂直方向差異
    /// </summary>
    public class HorizontalEdgeProcessor : ImageProcessorBase
    {
        private static readonly ILogger _logger = Log.ForContext<HorizontalEdgeProcessor>();

        public HorizontalEdgeProcessor()
        {
            Name = LocalizationHelper.GetString("HorizontalEdgeProcessor_Name");
            Description = LocalizationHelper.GetString("HorizontalEdgeProcessor_Description");
        }

        protected override void InitializeParameters()
        {
            // Method is a string parameter whose offered choices are Sobel, Prewitt and Simple,
            // with Sobel as the default.
            Parameters.Add("Method", new ProcessorParameter(
                "Method",
                LocalizationHelper.GetString("HorizontalEdgeProcessor_Method"),
                typeof(string),
                "Sobel",
                null,
                null,
                LocalizationHelper.GetString("HorizontalEdgeProcessor_Method_Desc"),
                new[] { "Sobel", "Prewitt", "Simple" }));

            Parameters.Add("Sensitivity", new ProcessorParameter(
                "Sensitivity",
                LocalizationHelper.GetString("HorizontalEdgeProcessor_Sensitivity"),
                typeof(double),
                1.0,
                0.1,
                5.0,
                LocalizationHelper.GetString("HorizontalEdgeProcessor_Sensitivity_Desc")));

            Parameters.Add("Threshold", new ProcessorParameter(
                "Threshold",
                LocalizationHelper.GetString("HorizontalEdgeProcessor_Threshold"),
                typeof(int),
                20,
                0,
                255,
                LocalizationHelper.GetString("HorizontalEdgeProcessor_Threshold_Desc")));
            
            _logger.Debug("InitializeParameters");
        }

        public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
        {
            string method = GetParameter<string>("Method");
            double sensitivity = GetParameter<double>("Sensitivity");
            int threshold = GetParameter<int>("Threshold");

            Image<Gray, byte> result;

            // The comparison is exact and case-sensitive. Any value other than "Sobel" or
            // "Prewitt", including "Simple", falls through to ApplySimple.
            if (method == "Sobel")
            {
                result = ApplySobel(inputImage, sensitivity, threshold);
            }
            else if (method == "Prewitt")
            {
                result = ApplyPrewitt(inputImage, sensitivity, threshold);
            }
            else
            {
                result = ApplySimple(inputImage, sensitivity, threshold);
            }

            _logger.Debug("Process: Method = {Method}, Sensitivity = {Sensitivity}, Threshold = {Threshold}", 
                method, sensitivity, threshold);
            return result;
        }

        private Image<Gray, byte> ApplySobel(Image<Gray, byte> inputImage, double sensitivity, int threshold)
        {
            Image<Gray, float> sobelY = new Image<Gray, float>(inputImage.Size);
            // dx = 0 and dy = 1 with a 3×3 aperture give the vertical derivative, which responds
            // to horizontal edges. Reflect101 lets the border rows get a value as well, unlike the
            // hand-written helpers.
            CvInvoke.Sobel(inputImage, sobelY, DepthType.Cv32F, 0, 1, 3, 1, 0, BorderType.Reflect101);

            Image<Gray, byte> result = new Image<Gray, byte>(inputImage.Size);
            // ConvertScaleAbs computes |value × sensitivity| and saturates it to 0–255. A
            // derivative of −100 with sensitivity 1.5 becomes 150.
            CvInvoke.ConvertScaleAbs(sobelY, result, sensitivity, 0);
            
            // 應用閾值
            if (threshold > 0)
            {
                // ToZero keeps pixels strictly above threshold and zeroes the rest, so with
                // threshold 20 a pixel of 20 becomes 0 and 21 stays. A threshold of 0 skips this
                // block and keeps every response.
                CvInvoke.Threshold(result, result, threshold, 255, ThresholdType.ToZero);
                CvInvoke.Threshold(result, result, 0, 255, ThresholdType.ToZero);
            }

            sobelY.Dispose();
            return result;
        }

        private Image<Gray, byte> ApplyPrewitt(Image<Gray, byte> inputImage, double sensitivity, int threshold)
        {
            int width = inputImage.Width;
            int height = inputImage.Height;
            
            byte[,,] inputData = inputImage.Data;
            Image<Gray, byte> result = new Image<Gray, byte>(width, height);
            byte[,,] outputData = result.Data;

            // Prewitt horizontal operator
            for (int y = 1; y < height - 1; y++)
            {
                // The loops start at 1 and stop one short of each edge because the kernel reads
                // all eight neighbours. The outer one-pixel frame of result is never written here.
                for (int x = 1; x < width - 1; x++)
                {
                    // The kernel weights are +1 on the row above and −1 on the row below, so the
                    // sum ranges from −765 to 765. A row of 100s above and 40s below gives 300 −
                    // 120 = 180.
                    int prewitt = 0;
                    
                    // Top row
                    prewitt += inputData[y - 1, x - 1, 0];
                    prewitt += inputData[y - 1, x, 0];
                    prewitt += inputData[y - 1, x + 1, 0];
                    
                    // Bottom row
                    prewitt -= inputData[y + 1, x - 1, 0];
                    prewitt -= inputData[y + 1, x, 0];
                    prewitt -= inputData[y + 1, x + 1, 0];

                    // The cast truncates toward zero, so 7 × 0.5 = 3.5 becomes 3 before the
                    // threshold test.
                    int value = (int)(Math.Abs(prewitt) * sensitivity);
                    // The test is strict, so a value equal to threshold becomes 0, matching the
                    // ToZero rule in ApplySobel.
                    if (value > threshold)
                    {
                        outputData[y, x, 0] = (byte)Math.Min(255, value);
                    }
                    else
                    {
                        outputData[y, x, 0] = 0;
                    }
                }
            }

            return result;
        }

        private Image<Gray, byte> ApplySimple(Image<Gray, byte> inputImage, double sensitivity, int threshold)
        {
            int width = inputImage.Width;
            int height = inputImage.Height;
            
            byte[,,] inputData = inputImage.Data;
            Image<Gray, byte> result = new Image<Gray, byte>(width, height);
            byte[,,] outputData = result.Data;

            // 簡單的水平差分
            for (int y = 1; y < height - 1; y++)
            {
                // Only vertical neighbours are read, so every column is processed while the first
                // and last rows are skipped.
                for (int x = 0; x < width; x++)
                {
                    // diff lies in −255 to 255. With sensitivity 5 the scaled value can reach
                    // 1275, which Math.Min caps at 255.
                    int diff = inputData[y - 1, x, 0] - inputData[y + 1, x, 0];
                    int value = (int)(Math.Abs(diff) * sensitivity);
                    
                    if (value > threshold)
                    {
                        outputData[y, x, 0] = (byte)Math.Min(255, value);
                    }
                    else
                    {
                        outputData[y, x, 0] = 0;
                    }
                }
            }

            return result;
        }
    }
}
