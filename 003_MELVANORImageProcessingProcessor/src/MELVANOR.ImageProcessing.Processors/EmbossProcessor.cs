/*
 * Produces a relief effect from an 8-bit grayscale image. Process builds a 3x3 directional kernel
 * scaled by Strength and filters the input into a float image. It then adds a constant GrayOffset,
 * converts to bytes and mixes the relief with the original according to BlendRatio. Each
 * intermediate image is disposed inside Process, and every branch returns a newly created image.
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
    /// 浮雕处理器
    /// </summary>
    public class EmbossProcessor : ImageProcessorBase
    {
        private static readonly ILogger _logger = Log.ForContext<EmbossProcessor>();
        public EmbossProcessor()
        {
            Name = LocalizationHelper.GetString("EmbossProcessor_Name");
            Description = LocalizationHelper.GetString("EmbossProcessor_Description");
        }

        protected override void InitializeParameters()
        {
            Parameters.Add("Direction", new ProcessorParameter(
                "Direction",
                LocalizationHelper.GetString("EmbossProcessor_Direction"),
                typeof(string),
                "TopLeft",
                null, null,
                LocalizationHelper.GetString("EmbossProcessor_Direction_Desc"),
                new string[] { "TopLeft", "Top", "TopRight", "Left", "Right", "BottomLeft", "Bottom", "BottomRight" }
            ));

            Parameters.Add("Strength", new ProcessorParameter(
                "Strength",
                LocalizationHelper.GetString("EmbossProcessor_Strength"),
                typeof(double),
                1.0, 0.1, 5.0,
                LocalizationHelper.GetString("EmbossProcessor_Strength_Desc")
            ));

            // BlendRatio is the weight given to the original image: 0 gives pure relief and 1 a
            // copy of the input.
            Parameters.Add("BlendRatio", new ProcessorParameter(
               "BlendRatio",
               LocalizationHelper.GetString("EmbossProcessor_BlendRatio"),
               typeof(double),
               0.5, 0.0, 1.0,
               LocalizationHelper.GetString("EmbossProcessor_BlendRatio_Desc")));

            Parameters.Add("GrayOffset", new ProcessorParameter("GrayOffset", LocalizationHelper.GetString("EmbossProcessor_GrayOffset"), typeof(int), 128, 0, 255, LocalizationHelper.GetString("EmbossProcessor_GrayOffset_Desc")));
            _logger.Debug("InitializeParameters");
        }

        public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
        {
            // 获取参数
            string direction = GetParameter<string>("Direction");
            double strength = GetParameter<double>("Strength");
            double blendRatio = GetParameter<double>("BlendRatio");
            int grayOffset = GetParameter<int>("GrayOffset");

            // 根据方向设置卷积核
            float[,] kernelData = GetEmbossKernel(direction, strength);
            ConvolutionKernelF kernel = new ConvolutionKernelF(kernelData);

            // 应用浮雕效果
            Image<Gray, float> embossed = new Image<Gray, float>(inputImage.Size);

            // Anchor (-1, -1) centres the kernel, and Reflect101 mirrors pixels at the border
            // without repeating the edge row. Filter2D correlates without flipping the kernel, so
            // each weight acts at the position shown in its array.
            CvInvoke.Filter2D(
              inputImage,
              embossed,
              kernel,
              new Point(-1, -1),
              0,//浮雕效果需要在卷积后加上偏移量128
              Emgu.CV.CvEnum.BorderType.Reflect101
            );

            // 添加偏移，使背景呈浅灰色
            Image<Gray, float> offset = new Image<Gray, float>(inputImage.Size);
            offset.SetValue(new Gray(grayOffset));

            // Every kernel's weights sum to 1, so a flat area of level v stays v after filtering
            // and becomes v + grayOffset here. Example: 100 with the default offset of 128 gives
            // 228.
            Image<Gray, float> embossedWithOffset = embossed + offset;
            // Values outside 0-255 saturate in this conversion, so a flat area at 200 with offset
            // 128 becomes 255.
            var embossByte = embossedWithOffset.Convert<Gray, byte>();

            //根据强度混合效果
            Image<Gray, byte> result;
            // Ratios within 0.001 of either end are treated as exactly 0 or 1, which skips the
            // float blend.
            if (blendRatio < 0.001)//混合权重为0(不小于0.001,比较浮点型)
            {
                // 纯浮雕效果，无原始图像
                result = embossByte;
            }
            else if (blendRatio > 0.999)//混合权重为1
            {
                // 收到原始图像，没有浮雕效果
                embossByte.Dispose();
                // The relief image is released because only the copy of the input is returned.
                result = inputImage.Clone();
            }
            else
            {
                //浮雕效果和原始图像混合
                var inputFloat = inputImage.Convert<Gray, float>();
                var embossFloat = embossByte.Convert<Gray, float>();
                // Example with BlendRatio 0.25: an original pixel of 80 and a relief pixel of 200
                // give 0.25*80 + 0.75*200 = 170.
                var blended = inputFloat * blendRatio + embossFloat * (1.0 - blendRatio);
                result = blended.Convert<Gray, byte>();


                // Every intermediate in this branch is freed, leaving only result for the caller.
                inputFloat.Dispose();
                embossFloat.Dispose();
                blended.Dispose();
                embossByte.Dispose();
            }

            //释放资源
            kernel.Dispose();
            // These intermediates exist on every path and are no longer needed. In the pure-relief
            // branch the result is embossByte itself, so embossByte is not disposed here.
            embossed.Dispose();
            offset.Dispose();
            embossedWithOffset.Dispose();
            _logger.Debug("Process: Direction={Direction}, Strength={Strength}, BlendRatio={BlendRatio}, GrayOffset={GrayOffset}", direction, strength, blendRatio, grayOffset);
            return result;
        }

        /// <summary>
        /// 根据方向和强度获取浮雕卷积核
        /// </summary>
        private static float[,] GetEmbossKernel(string direction, double strength)
        {
            // 根据方向和强度生成卷积核
            float s = (float)strength;

            // Each kernel has a centre weight of 1 and Strength-scaled weights around it: negative
            // on the side named by the direction and positive on the opposite side. The diagonal
            // kernels give the named corner -2s, so TopLeft with strength 2 has -4 in its
            // upper-left cell.
            switch (direction)
            {
                case "TopLeft":
                    return new float[,] {
                      { -2 * s, -1 * s,  0 },
                      { -1 * s,  1,      1 * s },
                      {  0,      1 * s,  2 * s }
                  };

                case "Top":
                    return new float[,] {
                     { -1 * s, -1 * s, -1 * s},
                      { 0,      1,      0},
                      { 1 * s,  1 * s,  1 * s}
                    };

                case "TopRight":
                    return new float[,] {
                      {  0,      -1 * s, -2 * s },
                      {  1 * s,   1,     -1 * s },
                      {  2 * s,   1 * s,  0 }
                     };

                case "Left":
                    return new float[,] {
                      {  -1 * s,    0, 1 * s },
                    {  -1 * s,   1 ,1* s},
                    {  -1 * s,  0,  1 * s }
                     };

                case "Right":
                    return new float[,] {
                      {  1 * s,   0 , -1 * s },
                      {  1 * s,  1,  -1 * s},
                      {  1 * s,  0,  - 1 * s}
                     };

                case "BottomLeft":
                    return new float[,] {
                      {   0,    1 * s,  2 * s }  ,
                    {  -1 * s,  1,      1 * s },
                    {  -2 * s, -1 * s, 0 }
                     };

                case "Bottom":
                    return new float[,] {
                      {  1 * s,  1 * s,  1 * s},
                    {  0,      1,      0},
                    {  -1 * s, -1 * s, -1 * s}
                     };

                case "BottomRight":
                    return new float[,] {
                      {  2 * s,  1 * s,  0 },
                    {  1 * s,  1,     -1 * s },
                    {  0,     -1 * s, -2 * s }
                     };

                // Any unrecognised direction string, including null, gets the TopLeft kernel.
                default:
                    // 默认使用左上方向
                    return new float[,] {
                      { -2 * s, -1 * s,  0 },
                      { -1 * s,  1,      1 * s },
                      {  0,      1 * s,  2 * s }
                     };
            }
        }
    }
}
