/*
 * Sharpens edges by pushing the pixels on each side of an edge toward opposite extremes. Process
 * converts the image to float and runs ShockFilterIteration Iterations times, then converts the
 * result back to bytes. Each pass reads only the previous pass's image and writes a new one. A
 * pixel moves against the sign of its Laplacian by Dt times its gradient magnitude, but only where
 * that magnitude exceeds Theta. Border pixels are copied unchanged.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using System.Drawing;
using MELVANOR.ImageProcessing.Core;
using Serilog;

namespace MELVANOR.ImageProcessing.Processors
{
    /// <summary>
    /// 震動濾波器處理器 - 邊緣極端化
    /// </summary>
    public class ShockFilterProcessor : ImageProcessorBase
    {
        private static readonly ILogger _logger = Log.ForContext<ShockFilterProcessor>();

        public ShockFilterProcessor()
        {
            Name = LocalizationHelper.GetString("ShockFilterProcessor_Name");
            Description = LocalizationHelper.GetString("ShockFilterProcessor_Description");
        }

        protected override void InitializeParameters()
        {
            // Iterations sets how many passes run, from 1 to 20 with a default of 5.
            Parameters.Add("Iterations", new ProcessorParameter(
                "Iterations",
                LocalizationHelper.GetString("ShockFilterProcessor_Iterations"),
                typeof(int),
                5,
                1,
                20,
                LocalizationHelper.GetString("ShockFilterProcessor_Iterations_Desc")));

            // Theta is the gradient magnitude a pixel must exceed to change. At 0, every interior
            // pixel with any gradient moves.
            Parameters.Add("Theta", new ProcessorParameter(
                "Theta",
                LocalizationHelper.GetString("ShockFilterProcessor_Theta"),
                typeof(double),
                0.5,
                0.0,
                2.0,
                LocalizationHelper.GetString("ShockFilterProcessor_Theta_Desc")));

            // Dt scales each step. A pixel with gradient magnitude 20 moves by 5 when Dt is 0.25.
            Parameters.Add("Dt", new ProcessorParameter(
                "Dt",
                LocalizationHelper.GetString("ShockFilterProcessor_Dt"),
                typeof(double),
                0.25,
                0.1,
                1.0,
                LocalizationHelper.GetString("ShockFilterProcessor_Dt_Desc")));
            
            _logger.Debug("InitializeParameters");
        }

        public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
        {
            int iterations = GetParameter<int>("Iterations");
            double theta = GetParameter<double>("Theta");
            double dt = GetParameter<double>("Dt");

            Image<Gray, float> floatImage = inputImage.Convert<Gray, float>();

            for (int i = 0; i < iterations; i++)
            {
                // Each call returns a fresh image, so updates within one pass never see neighbours
                // that were already changed in that pass.
                floatImage = ShockFilterIteration(floatImage, theta, dt);
            }

            _logger.Debug("Process: Iterations = {Iterations}, Theta = {Theta}, Dt = {Dt}", 
                iterations, theta, dt);
            return floatImage.Convert<Gray, byte>();
        }

        private Image<Gray, float> ShockFilterIteration(Image<Gray, float> input, double theta, double dt)
        {
            int width = input.Width;
            int height = input.Height;

            // Every pixel of output is written, either by the interior loop or by the border
            // copies below.
            Image<Gray, float> output = new Image<Gray, float>(width, height);

            // Shock filter using PDE: ∂u/∂t = -sign(∇²u) * |∇u|
            for (int y = 1; y < height - 1; y++)
            {
                for (int x = 1; x < width - 1; x++)
                {
                    // 計算梯度
                    float gradX = (input.Data[y, x + 1, 0] - input.Data[y, x - 1, 0]) / 2.0f;
                    float gradY = (input.Data[y + 1, x, 0] - input.Data[y - 1, x, 0]) / 2.0f;
                    
                    // 梯度幅值
                    float gradMag = (float)Math.Sqrt(gradX * gradX + gradY * gradY);
                    
                    // 拉普拉斯算子
                    float laplacian = input.Data[y, x + 1, 0] - 2 * input.Data[y, x, 0] + 
                                     input.Data[y, x - 1, 0] + 
                                     input.Data[y + 1, x, 0] - 2 * input.Data[y, x, 0] + 
                                     input.Data[y - 1, x, 0];
                    
                    // 符號
                    float sign = laplacian > 0 ? 1.0f : -1.0f;
                    
                    // 更新
                    if (gradMag > theta)
                    {
                        output.Data[y, x, 0] = input.Data[y, x, 0] - (float)(dt * sign * gradMag);
                    }
                    else
                    {
                        output.Data[y, x, 0] = input.Data[y, x, 0];
                    }
                }
            }

            // 邊緣處理
            for (int x = 0; x < width; x++)
            {
                output.Data[0, x, 0] = input.Data[0, x, 0];
                output.Data[height - 1, x, 0] = input.Data[height - 1, x, 0];
            }
            
            for (int y = 0; y < height; y++)
            {
                output.Data[y, 0, 0] = input.Data[y, 0, 0];
                output.Data[y, width - 1, 0] = input.Data[y, width - 1, 0];
            }

            return output;
        }
    }
}
