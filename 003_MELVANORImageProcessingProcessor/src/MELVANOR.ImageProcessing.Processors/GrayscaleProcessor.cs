using Emgu.CV;
using Emgu.CV.Structure;
using Serilog;
using MELVANOR.ImageProcessing.Core;

namespace MELVANOR.ImageProcessing.Processors;

/// <summary>
/// 灰度调整处理器
/// </summary>
public class GrayscaleProcessor : ImageProcessorBase
{
    private static readonly ILogger _logger = Log.ForContext<GrayscaleProcessor>();

    public GrayscaleProcessor()
    {
        Name = LocalizationHelper.GetString("GrayscaleProcessor_Name");
        Description = LocalizationHelper.GetString("GrayscaleProcessor_Description");
    }

    /// <summary>
    /// 初始化参数
    /// </summary>
    protected override void InitializeParameters()
    {
        Parameters.Add("Method", new ProcessorParameter(
            "Method",
            LocalizationHelper.GetString("GrayscaleProcessor_Method"),
            typeof(string),
            "Weighted",
            description: LocalizationHelper.GetString("GrayscaleProcessor_Method_Desc"),
            options: new[] { "Weighted", "Average", "Max", "Min" }));

        _logger.Debug("InitializeParameters");
    }

    /// <summary>
    /// 处理图像
    /// </summary>
    public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
    {
        string method = GetParameter<string>("Method");

        // 示例实现：简单灰度处理
        var result = inputImage.Clone();

        switch (method)
        {
            case "Weighted":
                // 加权平均（示例）
                break;

            case "Average":
                // 平均值
                break;

            case "Max":
                // 最大值
                result = result * 1.2; // 示例
                break;

            case "Min":
                // 最小值
                result = result * 0.8; // 示例
                break;
        }

        _logger.Debug("Process: Method = {Method}", method);

        return result;
    }
}
