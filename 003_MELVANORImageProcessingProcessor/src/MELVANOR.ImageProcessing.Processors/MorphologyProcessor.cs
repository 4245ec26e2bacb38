/*
 * Applies one of four rectangular-kernel morphological operations to a grayscale image through
 * OpenCV. Erosion takes the minimum over each kernel-sized neighbourhood and dilation the maximum;
 * opening erodes then dilates, and closing dilates then erodes. Each operation is repeated
 * Iterations times, writing into a clone of the input.
 */
using MELVANOR.ImageProcessing.Core;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace MELVANOR.ImageProcessing.Processors;

/// <summary>
/// 形态学操作处理器。
/// 产品名称：形态学操作
/// 产品描述：对二值光影图像执行腐蚀、膨胀、开运算和闭运算等形态学操作，有效去除噪点毛刺、填充内部孔洞。
/// 应用场景：适用于预处理滤波、缺陷分割前提取、边缘平滑以及精度微调阶段。
/// </summary>
public class MorphologyProcessor : ImageProcessorBase
{
    static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<MorphologyProcessor>();

    /// <summary>
    /// 构造函数
    /// </summary>
    public MorphologyProcessor()
    {
        Name = LocalizationHelper.GetString("MorphologyProcessor_Name");
        Description = LocalizationHelper.GetString("MorphologyProcessor_Description");
    }

    /// <summary>
    /// 初始化参数
    /// </summary>
    protected override void InitializeParameters()
    {
        // Process matches these four strings exactly; any other value leaves the result as an
        // unchanged copy of the input.
        Parameters.Add("Operation", new ProcessorParameter(
            "Operation", 
            LocalizationHelper.GetString("MorphologyProcessor_Operation"),
            typeof(string), 
            "Erode",
            null, 
            null,
            LocalizationHelper.GetString("MorphologyProcessor_Operation_Desc"),
            new[] { "Erode", "Dilate", "Open", "Close" }));

        // Used as both the width and the height of the square kernel; a size of 1 gives a
        // single-pixel element, under which every operation leaves the image unchanged.
        Parameters.Add("KernelSize", new ProcessorParameter(
            "KernelSize", 
            LocalizationHelper.GetString("MorphologyProcessor_KernelSize"),
            typeof(int), 
            3,
            1, 
            21, 
            LocalizationHelper.GetString("MorphologyProcessor_KernelSize_Desc")));

        Parameters.Add("Iterations", new ProcessorParameter(
            "Iterations", 
            LocalizationHelper.GetString("MorphologyProcessor_Iterations"),
            typeof(int), 
            1,
            1, 
            10, 
            LocalizationHelper.GetString("MorphologyProcessor_Iterations_Desc")));
        _logger.Debug("InitializeParameters");
    }

    /// <summary>
    /// 处理图像
    /// </summary>
    /// <param name="inputImage">输入的单通道图像</param>
    /// <returns>处理后的形态学操作结果</returns>
    public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
    {
        string operation = GetParameter<string>("Operation");
        int kernelSize = GetParameter<int>("KernelSize");
        int iterations = GetParameter<int>("Iterations");

        // 创建结构元素
        var kernel = CvInvoke.GetStructuringElement(ElementShape.Rectangle,
            new System.Drawing.Size(kernelSize, kernelSize),
            new System.Drawing.Point(-1, -1));

        // The clone gives the destination the input's size and type, and it is the result returned
        // when no case matches.
        var resultImage = inputImage.Clone();

        switch (operation)
        {
            case "Erode":
                // With a 3x3 kernel and 2 iterations, erosion shrinks bright regions by about two
                // pixels on each side.
                CvInvoke.Erode(inputImage, resultImage, kernel, new System.Drawing.Point(-1, -1),
                    iterations, BorderType.Default, new MCvScalar());
                break;
            case "Dilate":
                CvInvoke.Dilate(inputImage, resultImage, kernel, new System.Drawing.Point(-1, -1),
                    iterations, BorderType.Default, new MCvScalar());
                break;
            // For opening and closing, Iterations repeats each half: 2 iterations erode twice and
            // then dilate twice.
            case "Open":
                CvInvoke.MorphologyEx(inputImage, resultImage, MorphOp.Open, kernel,
                    new System.Drawing.Point(-1, -1), iterations, BorderType.Default, new MCvScalar());
                break;
            case "Close":
                CvInvoke.MorphologyEx(inputImage, resultImage, MorphOp.Close, kernel,
                    new System.Drawing.Point(-1, -1), iterations, BorderType.Default, new MCvScalar());
                break;
        }

        _logger.Debug("Process:Operation = {operation},KernelSize = {kernelSize},Iterations = {iterations}",operation,kernelSize,iterations);
        // The caller owns the returned image.
        return resultImage;
    }
}
