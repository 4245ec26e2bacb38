/*
 * Smooths an 8-bit grayscale image with a square box filter. The side of the box is the KernelSize
 * parameter, raised to an odd number when it is even.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.CvEnum;
using System.Drawing;
using MELVANOR.ImageProcessing.Core;
using Serilog;

namespace MELVANOR.ImageProcessing.Processors
{
    /// <summary>
    /// 平均濾波器處理器 - 視覺平滑化
    /// </summary>
    public class MeanFilterProcessor : ImageProcessorBase
    {
        private static readonly ILogger _logger = Log.ForContext<MeanFilterProcessor>();

        public MeanFilterProcessor()
        {
            Name = LocalizationHelper.GetString("MeanFilterProcessor_Name");
            Description = LocalizationHelper.GetString("MeanFilterProcessor_Description");
        }

        protected override void InitializeParameters()
        {
            // KernelSize defaults to 5 within 1 to 31. A size of 1 averages each pixel only with
            // itself.
            Parameters.Add("KernelSize", new ProcessorParameter(
                "KernelSize",
                LocalizationHelper.GetString("MeanFilterProcessor_KernelSize"),
                typeof(int),
                5,
                1,
                31,
                LocalizationHelper.GetString("MeanFilterProcessor_KernelSize_Desc")));
            
            _logger.Debug("InitializeParameters");
        }

        public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
        {
            int kernelSize = GetParameter<int>("KernelSize");
            
            // Even sizes are raised by one so the kernel has a centre pixel: 4 becomes 5 and 30
            // becomes 31.
            if (kernelSize % 2 == 0)
                kernelSize++;

            Image<Gray, byte> result = inputImage.Clone();
            // Anchor (−1, −1) places the anchor at the kernel centre, and Reflect101 mirrors
            // pixels at the borders. The clone only serves as a destination of matching size and
            // type, which Blur overwrites.
            CvInvoke.Blur(inputImage, result, new Size(kernelSize, kernelSize), new Point(-1, -1), BorderType.Reflect101);

            _logger.Debug("Process: KernelSize = {KernelSize}", kernelSize);
            return result;
        }
    }
}
