using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Serilog;
using MELVANOR.ImageProcessing.Core;

namespace MELVANOR.ImageProcessing.Processors;

/// <summary>
/// 镜像处理器
/// </summary>
public class MirrorProcessor : ImageProcessorBase
{
    private static readonly ILogger _logger = Log.ForContext<MirrorProcessor>();

    public MirrorProcessor()
    {
        Name = LocalizationHelper.GetString("MirrorProcessor_Name");
        Description = LocalizationHelper.GetString("MirrorProcessor_Description");
    }

    /// <summary>
    /// 初始化参数
    /// </summary>
    protected override void InitializeParameters()
    {
        Parameters.Add("Direction", new ProcessorParameter(
            "Direction",
            LocalizationHelper.GetString("MirrorProcessor_Direction"),
            typeof(string),
            "Horizontal",
            description: LocalizationHelper.GetString("MirrorProcessor_Direction_Desc"),
            options: new[] { "Horizontal", "Vertical", "Both" }));

        _logger.Debug("InitializeParameters");
    }

    /// <summary>
    /// 处理图像
    /// </summary>
    public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
    {
        string direction = GetParameter<string>("Direction");
        var result = inputImage.Clone();

        FlipType flipType = direction switch
        {
            "Horizontal" => FlipType.Horizontal,
            "Vertical" => FlipType.Vertical,
            "Both" => FlipType.Both,
            _ => FlipType.Horizontal
        };

        CvInvoke.Flip(inputImage, result, flipType);

        _logger.Debug("Process: Direction = {Direction}", direction);

        return result;
    }
}
