/*
 * Applies gamma correction and gain to 8-bit grayscale images through a 256-entry lookup table.
 * Process reads the Gamma and Gain parameters, rebuilds the shared _lookupTable field from them,
 * clones the input and remaps every pixel of the clone in place, so the caller's image is left
 * unchanged. Because the table is an instance field that each call overwrites, building it must
 * come before applying it within the same call.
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
    /// Gamma处理器
    /// </summary>
    public class GammaProcessor : ImageProcessorBase
    {
        private static readonly ILogger _logger = Log.ForContext<GammaProcessor>();
        private byte[] _lookupTable;

        public GammaProcessor()
        {
            Name = LocalizationHelper.GetString("GammaProcessor_Name");
            Description = LocalizationHelper.GetString("GammaProcessor_Description");
            // Sized to hold one entry for every possible byte value, so any pixel can index it
            // directly; it is allocated once and refilled on each Process call.
            _lookupTable = new byte[256];
        }

        protected override void InitializeParameters()
        {
            Parameters.Add("Gamma", new ProcessorParameter(
                "Gamma",
                LocalizationHelper.GetString("GammaProcessor_Gamma"),
                typeof(double),
                1.0,
                0.1,
                5.0,
                LocalizationHelper.GetString("GammaProcessor_Gamma_Desc")
            ));

            Parameters.Add("Gain", new ProcessorParameter(
                "Gain",
                  LocalizationHelper.GetString("GammaProcessor_Gain"),
                typeof(double),
                1.0,
                0.1,
                3.0,
                LocalizationHelper.GetString("GammaProcessor_Gain_Desc")
            ));
            _logger.Debug("InitializeParameters");
        }

        public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
        {
            var gamma = GetParameter<double>("Gamma");
            var gain = GetParameter<double>("Gain");

            // 构建查找表以提高性能
            BuildLookupTable(gamma, gain);

            // 应用查找表
            Image<Gray, byte> result = inputImage.Clone();
            ApplyLookupTable(result);

            _logger.Debug("Process:Gamma = {0}, Gain = {1}", gamma, gain);
            return result;
        }

        /// <summary>
        /// 构建查找表以提高性能
        /// </summary>
        private void BuildLookupTable(double gamma, double gain)
        {
            double gammaInverse = 1.0 / gamma;

            // The exponent is 1/gamma, so a gamma above 1 brightens midtones: with gamma 2.0 and
            // gain 1.0, input 64 gives 0.251, its square root is 0.501, times 255 is 127.8,
            // truncated to 127.
            for (int i = 0; i < 256; i++)
            {
                // 将灰度值归一化到0-1
                double normalized = i / 255.0;

                // 应用Gamma变换
                double gammaCorrected = Math.Pow(normalized, gammaInverse) * gain;

                // 缩放到0-255并确保在有效范围内
                int newValue = (int)(gammaCorrected * 255.0);
                // The clamp matters because a gain above 1 can exceed 255: gain 3.0 at input 255
                // gives 765, which is stored as 255.
                _lookupTable[i] = (byte)Math.Max(0, Math.Min(255, newValue));
            }
            _logger.Debug("Gamma and gain values recorded: gamma = {Gamma}, gain = {Gain}", gamma, gain);
        }

        /// <summary>
        /// 应用查找表
        /// </summary>
        private void ApplyLookupTable(Image<Gray, byte> image)
        {

            int width = image.Width;
            int height = image.Height;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Data is indexed as row, column, channel, and a Gray image has only channel
                    // 0.
                    byte pixel = image.Data[y, x, 0];
                    image.Data[y, x, 0] = _lookupTable[pixel];
                }
            }
        }
    }
}
