/*
 * Sharpens an 8-bit grayscale image in the frequency domain. Process turns the image into a
 * two-plane complex matrix and runs a forward DFT. It then scales both the real and imaginary
 * planes by a Gaussian high-pass mask from CreateHighPassFilter, runs a scaled inverse DFT and
 * converts the real plane back to bytes. The mask is laid out for the unshifted spectrum, so no
 * quadrant swap is needed before or after filtering. CutoffFrequency is the Gaussian spread,
 * measured in frequency-index units.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.CvEnum;
using MELVANOR.ImageProcessing.Core;
using Serilog;
using System.Drawing;
using Emgu.CV.Util;

namespace MELVANOR.ImageProcessing.Processors
{
    /// <summary>
    /// 高通濾波處理器 - 透過頻域高斯高通濾波實現銳利化
    /// </summary>
    public class HighPassFilterProcessor : ImageProcessorBase
    {
        private static readonly ILogger _logger = Log.ForContext<HighPassFilterProcessor>();

        public HighPassFilterProcessor()
        {
            Name = LocalizationHelper.GetString("HighPassFilterProcessor_Name");
            Description = LocalizationHelper.GetString("HighPassFilterProcessor_Description");
        }

        protected override void InitializeParameters()
        {
            // CutoffFrequency defaults to 30 within 1 to 200. A larger value suppresses more of
            // the spectrum, because the mask only gets close to 1 farther from the DC term.
            Parameters.Add("CutoffFrequency", new ProcessorParameter(
                "CutoffFrequency",
                LocalizationHelper.GetString("HighPassFilterProcessor_CutoffFrequency"),
                typeof(double),
                30.0,
                1.0,
                200.0,
                LocalizationHelper.GetString("HighPassFilterProcessor_CutoffFrequency_Desc")));
            
            _logger.Debug("InitializeParameters");
        }

        public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
        {
            double cutoff = GetParameter<double>("CutoffFrequency");

            // 獲取圖像尺寸
            int rows = inputImage.Rows;
            int cols = inputImage.Cols;

            // 轉換為浮點圖像
            Image<Gray, float> floatImage = inputImage.Convert<Gray, float>();
            
            // 準備複數矩陣
            Mat complexImage = new Mat();
            using (VectorOfMat matVector = new VectorOfMat())
            {
                matVector.Push(floatImage.Mat);
                // The zero plane becomes the imaginary part, so Merge yields a two-channel complex
                // input of the image's size. The forward DFT then returns a full two-channel
                // spectrum.
                matVector.Push(Mat.Zeros(rows, cols, DepthType.Cv32F, 1));
                CvInvoke.Merge(matVector, complexImage);
            }

            // 執行DFT
            Mat dftImage = new Mat();
            CvInvoke.Dft(complexImage, dftImage, DxtType.Forward);

            // 分離DFT結果
            using (VectorOfMat dftChannels = new VectorOfMat())
            {
                CvInvoke.Split(dftImage, dftChannels);
                // real and imaginary are the planes held by dftChannels. The Multiply calls below
                // write their results back into these same Mats, so the mask must be a rows by
                // cols single-channel float matrix to match them.
                Mat real = dftChannels[0];
                Mat imaginary = dftChannels[1];

                // 創建High-Pass濾波器
                Mat highPass = CreateHighPassFilter(rows, cols, cutoff);

                // 應用濾波器
                CvInvoke.Multiply(real, highPass, real, 1, DepthType.Default);
                CvInvoke.Multiply(imaginary, highPass, imaginary, 1, DepthType.Default);

                // 重建複數圖像
                using (VectorOfMat resultChannels = new VectorOfMat())
                {
                    resultChannels.Push(real);
                    resultChannels.Push(imaginary);
                    
                    Mat resultComplex = new Mat();
                    CvInvoke.Merge(resultChannels, resultComplex);

                    // 執行逆DFT
                    Mat inverseDft = new Mat();
                    // InvScale divides by rows times cols, so values come back on the pixel scale
                    // instead of being rows×cols times larger.
                    CvInvoke.Dft(resultComplex, inverseDft, DxtType.InvScale);

                    // 提取實部並轉換為8位元
                    using (VectorOfMat resultDftChannels = new VectorOfMat())
                    {
                        CvInvoke.Split(inverseDft, resultDftChannels);
                        Mat result = new Mat();
                        // Only the real plane is kept, and ConvertTo to Cv8U rounds and saturates.
                        // The mask is 0 at the DC term, so the filtered image has zero mean;
                        // negative samples become 0 and values above 255 become 255.
                        resultDftChannels[0].ConvertTo(result, DepthType.Cv8U);

                        Image<Gray, byte> outputImage = result.ToImage<Gray, byte>();

                        // 清理資源
                        floatImage.Dispose();
                        // Temporaries are released here, while outputImage is returned to the
                        // caller without being disposed.
                        complexImage.Dispose();
                        dftImage.Dispose();
                        highPass.Dispose();
                        resultComplex.Dispose();
                        inverseDft.Dispose();
                        result.Dispose();

                        _logger.Debug("Process: CutoffFrequency = {CutoffFrequency}", cutoff);
                        return outputImage;
                    }
                }
            }
        }

        /// <summary>
        /// 創建High-Pass濾波器
        /// </summary>
        private Mat CreateHighPassFilter(int rows, int cols, double d0)
        {
            // Builds a rows by cols float mask H = 1 − exp(−D²/(2·d0²)), where D is the distance
            // to the nearest spectrum corner. H is 0 at the DC term and approaches 1 at high
            // frequencies. Example: d0 = 30 and D = 30 gives 1 − e^−0.5 ≈ 0.39.
            Image<Gray, float> filter = new Image<Gray, float>(cols, rows);

            // 未平移頻譜的直流分量位於四角
            for (int i = 0; i < rows; i++)
            {
                // i and rows − i count the same frequency from either wrap-around side, so the
                // smaller one is the vertical distance. With rows = 8, row 6 gives dy = 2 and row
                // 0 gives 0.
                int dy = Math.Min(i, rows - i);
                for (int j = 0; j < cols; j++)
                {
                    // The same wrap-around distance is used for columns, which makes the mask
                    // symmetric about all four corners.
                    int dx = Math.Min(j, cols - j);
                    double distance = Math.Sqrt(Math.Pow(dy, 2) + Math.Pow(dx, 2));
                    float value = (float)(1.0 - Math.Exp(-(distance * distance) / (2 * d0 * d0)));
                    filter.Data[i, j, 0] = value;
                }
            }

            return filter.Mat;
        }
    }
}
