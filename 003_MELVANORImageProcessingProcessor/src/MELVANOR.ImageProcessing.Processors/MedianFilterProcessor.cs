/*
 * Reduces noise in an 8-bit grayscale image by replacing each pixel with the median of a square
 * neighbourhood. The side of that neighbourhood is KernelSize, raised to an odd number when it is
 * even.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using System.Drawing;
using MELVANOR.ImageProcessing.Core;
using Serilog;

namespace MELVANOR.ImageProcessing.Processors
{
    /// <summary>
    /// 中值濾波器處理器 - 雜訊修正
    /// </summary>
    public class MedianFilterProcessor : ImageProcessorBase
    {
        private static readonly ILogger _logger = Log.ForContext<MedianFilterProcessor>();

        public MedianFilterProcessor()
        {
            Name = LocalizationHelper.GetString("MedianFilterProcessor_Name");
            Description = LocalizationHelper.GetString("MedianFilterProcessor_Description");
        }

        protected override void InitializeParameters()
        {
            // KernelSize defaults to 5 within 1 to 31.
            Parameters.Add("KernelSize", new ProcessorParameter(
                "KernelSize",
                LocalizationHelper.GetString("MedianFilterProcessor_KernelSize"),
                typeof(int),
                5,
                1,
                31,
                LocalizationHelper.GetString("MedianFilterProcessor_KernelSize_Desc")));
            
            _logger.Debug("InitializeParameters");
        }

        public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
        {
            int kernelSize = GetParameter<int>("KernelSize");
            
            // OpenCV's median blur takes an odd aperture, so even values are raised by one: 2
            // becomes 3 and 30 becomes 31.
            if (kernelSize % 2 == 0)
                kernelSize++;

            Image<Gray, byte> result = inputImage.Clone();
            // The clone gives a destination of the same size and type, which MedianBlur overwrites
            // while leaving the input unchanged.
            CvInvoke.MedianBlur(inputImage, result, kernelSize);

            _logger.Debug("Process: KernelSize = {KernelSize}", kernelSize);
            return result;
        }
    }
}
