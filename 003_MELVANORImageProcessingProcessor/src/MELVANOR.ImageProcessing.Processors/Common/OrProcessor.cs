/*
 * Applies a bitwise OR of one constant byte to every pixel of a grayscale image. The result is
 * written into a clone, so the input image is left unchanged.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System.Drawing;
using System.Text;
using MELVANOR.ImageProcessing.Core;
using Serilog;

namespace MELVANOR.ImageProcessing.Processors
{
    /// <summary>
    /// 或操作类
    /// </summary>
    public class OrProcessor : ImageProcessorBase
    {
        private static readonly ILogger _logger = Log.ForContext<OrProcessor>();

        public OrProcessor()
        {
            Name = LocalizationHelper.GetString("OrProcessor_Name");
            Description = LocalizationHelper.GetString("OrProcessor_Description");
        }

        /// <summary>
        /// 初始化参数
        /// </summary>
        protected override void InitializeParameters()
        {
            // The declared range of 0 to 255 matches one byte; a value of 0 leaves every pixel as
            // it was.
            Parameters.Add("Value", new ProcessorParameter(
                "Value",
                LocalizationHelper.GetString("OrProcessor_Value"),
                typeof(int),
                0,
                0,
                255,
                LocalizationHelper.GetString("OrProcessor_Value_Desc")
            ));

            _logger.Debug("InitializeParameters");
        }

        /// <summary>
        /// 处理图像
        /// </summary>
        public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
        {
            int value = GetParameter<int>("Value");

            // The clone has the input's size and data, so each pixel can be overwritten in place.
            Image<Gray, byte> outputImage = inputImage.Clone();
            for (int r = 0; r < inputImage.Height; r++)
            {
                for (int c = 0; c < inputImage.Width; c++)
                {
                    // OR only sets bits, so a pixel can get brighter but never darker; for
                    // example, 18 | 15 gives 31.
                    outputImage.Data[r, c, 0] = (byte)(inputImage.Data[r, c, 0] | (byte)value);
                }
            }

            _logger.Debug("Process: Value = {Value}", value);

            return outputImage;
        }

    }
}
