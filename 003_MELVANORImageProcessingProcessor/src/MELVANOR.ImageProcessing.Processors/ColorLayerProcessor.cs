/*
 * Reduces an 8-bit grayscale image to a few intensity bands. Process builds an ascending list of
 * thresholds, either evenly spaced or found by recursive Otsu splitting of the image histogram. It
 * then gives each band an output gray level and sorts every pixel into a band with GetLayerIndex.
 * With TargetLayer 0 each pixel takes its band's level; otherwise the output is a mask that is 255
 * where the pixel falls in the chosen band and 0 elsewhere.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using Serilog;
using System;
using MELVANOR.ImageProcessing.Core;

namespace MELVANOR.ImageProcessing.Processors
{
    /// <summary>
    /// 色层处理器
    /// </summary>
    public class ColorLayerProcessor : ImageProcessorBase
    {
        private static readonly ILogger _logger = Log.ForContext<ColorLayerProcessor>();
        public ColorLayerProcessor()
        {
            Name = LocalizationHelper.GetString("ColorLayerProcessor_Name");
            Description = LocalizationHelper.GetString("ColorLayerProcessor_Description");
        }

        protected override void InitializeParameters()
        {
            // Layers must be at least 2, because ComputeUniformThresholds sizes its array as
            // layers - 1 and EqualSpaced divides by layers - 1.
            Parameters.Add("Layers", new ProcessorParameter(
                "Layers", LocalizationHelper.GetString("ColorLayerProcessor_Layers"), typeof(int), 4, 2, 16,
                LocalizationHelper.GetString("ColorLayerProcessor_Layers_Desc")));
            Parameters.Add("Method", new ProcessorParameter(
                "Method", LocalizationHelper.GetString("ColorLayerProcessor_Method"), typeof(string), "Uniform", null, null,
                LocalizationHelper.GetString("ColorLayerProcessor_Method_Desc"), new string[] { "Uniform", "Otsu" }));
            Parameters.Add("OutputMode", new ProcessorParameter(
                "OutputMode", LocalizationHelper.GetString("ColorLayerProcessor_OutputMode"), typeof(string), "EqualSpaced", null, null,
                LocalizationHelper.GetString("ColorLayerProcessor_OutputMode_Desc"), new string[] { "EqualSpaced", "MidValue" }));
            Parameters.Add("TargetLayer", new ProcessorParameter(
                "TargetLayer", LocalizationHelper.GetString("ColorLayerProcessor_TargetLayer"), typeof(int), 0, 0, 16,
                LocalizationHelper.GetString("ColorLayerProcessor_TargetLayer_Desc")));
            _logger.Debug("InitializeParameters");
        }

        public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
        {
            int layers = GetParameter<int>("Layers");
            string method = GetParameter<string>("Method");
            string outputMode = GetParameter<string>("OutputMode");
            int targetLayer = GetParameter<int>("TargetLayer");
            // TargetLayer is a 1-based band index, with 0 meaning all bands. A value above the
            // current count, e.g. 9 with Layers 4, falls back to the all-bands output.
            if (targetLayer < 0 || targetLayer > layers)
                targetLayer = 0;

            _logger.Debug("Process: Layers={Layers}, Method={Method}, OutputMode={OutputMode}, TargetLayer={TargetLayer}",
                layers, method, outputMode, targetLayer);

            // Compute threshold values
            byte[] thresholds = method == "Otsu"
                ? ComputeOtsuMultiThresholds(inputImage, layers)
                : ComputeUniformThresholds(layers);

            // Compute layer output values
            byte[] layerValues = ComputeLayerValues(thresholds, layers, outputMode);

            int width = inputImage.Width;
            int height = inputImage.Height;
            var result = new Image<Gray, byte>(width, height);

            byte[,,] srcData = inputImage.Data;
            byte[,,] dstData = result.Data;

            // Each Parallel.For iteration writes only its own row of dstData and only reads
            // thresholds and layerValues, so rows need no locking.
            if (targetLayer == 0)
            {
                // All layers mode
                System.Threading.Tasks.Parallel.For(0, height, y =>
                {
                    for (int x = 0; x < width; x++)
                    {
                        byte pixel = srcData[y, x, 0];
                        int layerIndex = GetLayerIndex(pixel, thresholds);
                        // Both threshold helpers return at most layers - 1 thresholds and
                        // GetLayerIndex returns at most thresholds.Length, so the index always
                        // fits in layerValues.
                        dstData[y, x, 0] = layerValues[layerIndex];
                    }
                });
            }
            else
            {
                // Single layer mode: 1-based index of target layer
                int target = targetLayer - 1; // convert to 0-based
                System.Threading.Tasks.Parallel.For(0, height, y =>
                {
                    for (int x = 0; x < width; x++)
                    {
                        byte pixel = srcData[y, x, 0];
                        int layerIndex = GetLayerIndex(pixel, thresholds);
                        dstData[y, x, 0] = (layerIndex == target) ? (byte)255 : (byte)0;
                    }
                });
            }

            _logger.Debug("Process completed: {Layers} layers, target={TargetLayer}", layers, targetLayer);
            return result;
        }

        /// <summary>
        /// Compute uniformly spaced thresholds
        /// </summary>
        private static byte[] ComputeUniformThresholds(int layers)
        {
            byte[] thresholds = new byte[layers - 1];
            // Example with 4 layers: step is 64, giving thresholds 64, 128 and 192. With 3 layers,
            // step 85.33 truncates to thresholds 85 and 170.
            double step = 256.0 / layers;
            for (int i = 0; i < layers - 1; i++)
            {
                thresholds[i] = (byte)Math.Clamp((int)((i + 1) * step), 0, 255);
            }
            return thresholds;
        }

        /// <summary>
        /// Compute multi-threshold values based on Otsu algorithm (recursive binary splitting)
        /// </summary>
        private static byte[] ComputeOtsuMultiThresholds(Image<Gray, byte> image, int layers)
        {
            // Compute histogram
            int[] histogram = new int[256];
            byte[,,] data = image.Data;
            int height = image.Height;
            int width = image.Width;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    histogram[(int)data[y, x, 0]]++;
                }
            }

            // Recursive binary splitting to compute multi-thresholds
            System.Collections.Generic.List<byte> thresholdList = new System.Collections.Generic.List<byte>();
            RecursiveOtsu(histogram, 0, 255, layers, thresholdList);
            // The recursion appends thresholds parent-first, then lower half, then upper half, so
            // sorting is needed before GetLayerIndex scans them in ascending order.
            thresholdList.Sort();
            return thresholdList.ToArray();
        }

        /// <summary>
        /// Recursive Otsu binary splitting
        /// </summary>
        private static void RecursiveOtsu(int[] histogram, int low, int high, int layers, System.Collections.Generic.List<byte> thresholds)
        {
            // Each call adds one threshold and passes floor(layers/2) bands to the lower range and
            // the rest to the upper range, so L bands yield at most L - 1 thresholds. Example: 4
            // splits into 2 and 2, giving 3 thresholds; 3 splits into 1 and 2, giving 2.
            if (layers <= 1 || low >= high)
                return;

            // Compute total pixel count and total pixel value in range
            long totalSum = 0;
            long totalIntensity = 0;
            for (int t = low; t <= high; t++)
            {
                totalSum += histogram[t];
                totalIntensity += (long)t * histogram[t];
            }

            // A range with no pixels adds no threshold, so an image with few distinct levels can
            // end up with fewer bands than requested.
            if (totalSum == 0)
                return;

            // Find best Otsu threshold within range
            long sumB = 0;
            long sumIntB = 0;
            double maxVariance = 0;
            // If no candidate scores above zero, as when every pixel in the range has one level,
            // the range midpoint is used.
            int bestThreshold = (low + high) / 2;

            // Candidate t puts levels low..t in the lower class; stopping before high keeps the
            // upper class non-empty.
            for (int t = low; t < high; t++)
            {
                sumB += histogram[t];
                sumIntB += (long)t * histogram[t];

                long sumF = totalSum - sumB;
                if (sumB == 0 || sumF == 0)
                    continue;

                double meanB = (double)sumIntB / sumB;
                double meanF = (double)(totalIntensity - sumIntB) / sumF;
                // This is the between-class variance times the squared pixel count, which is fixed
                // for the range, so it ranks candidates the same way. Example: 10 pixels at 20 and
                // 10 at 200 score 10*10*180² = 3,240,000 for every t from 20 to 199, and the
                // strict > keeps t = 20.
                double variance = (double)sumB * sumF * (meanB - meanF) * (meanB - meanF);

                if (variance > maxVariance)
                {
                    maxVariance = variance;
                    bestThreshold = t;
                }
            }

            thresholds.Add((byte)bestThreshold);

            // Recursively split lower and upper portions
            int lowerLayers = layers / 2;
            int upperLayers = layers - lowerLayers;
            // The lower range ends at bestThreshold and the upper range starts one above it, so no
            // threshold repeats.
            RecursiveOtsu(histogram, low, bestThreshold, lowerLayers, thresholds);
            RecursiveOtsu(histogram, bestThreshold + 1, high, upperLayers, thresholds);
        }

        /// <summary>
        /// Compute output value for each layer
        /// </summary>
        private static byte[] ComputeLayerValues(byte[] thresholds, int layers, string outputMode)
        {
            byte[] values = new byte[layers];

            if (outputMode == "EqualSpaced")
            {
                // Evenly spaced output: 0, step, 2*step, ..., 255
                for (int i = 0; i < layers; i++)
                {
                    // Example with 4 layers: 255*i/3 gives 0, 85, 170 and 255, whatever the
                    // thresholds are.
                    values[i] = (byte)Math.Clamp((int)(255.0 * i / (layers - 1)), 0, 255);
                }
            }
            else // MidValue
            {
                // Mid-value output: first layer = half of first threshold,
                // last layer = (last threshold + 255) / 2, middle = average of adjacent thresholds
                values[0] = (byte)(thresholds.Length > 0 ? thresholds[0] / 2 : 128);
                // With thresholds 64, 128 and 192 this gives 32 for band 0, then 96 and 160.
                for (int i = 1; i < layers - 1 && i < thresholds.Length; i++)
                {
                    values[i] = (byte)((thresholds[i - 1] + thresholds[i]) / 2);
                }
                // The top value is stored at index min(thresholds.Length, layers - 1), the band
                // above the last threshold, even when Otsu found fewer thresholds. With 192 it is
                // (192+255)/2 = 223.
                values[Math.Min(thresholds.Length, layers - 1)] = (byte)(thresholds.Length > 0 ? (thresholds[thresholds.Length - 1] + 255) / 2 : 128);
            }

            return values;
        }

        /// <summary>
        /// Determine which layer a pixel belongs to based on thresholds
        /// </summary>
        private static int GetLayerIndex(byte pixel, byte[] thresholds)
        {
            // A pixel equal to a threshold goes into the band above it. With thresholds 64, 128
            // and 192: a pixel of 63 gives band 0, 64 gives 1, and 200 gives 3.
            for (int i = 0; i < thresholds.Length; i++)
            {
                if (pixel < thresholds[i])
                    return i;
            }
            return thresholds.Length;
        }
    }
}
