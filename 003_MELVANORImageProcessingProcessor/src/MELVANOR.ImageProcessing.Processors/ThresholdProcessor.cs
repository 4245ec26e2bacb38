using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Serilog;
using MELVANOR.ImageProcessing.Core;

namespace MELVANOR.ImageProcessing.Processors;

/// <summary>
/// 灰度阈值处理器
/// </summary>
public class ThresholdProcessor : ImageProcessorBase
{
    private static readonly ILogger _logger = Log.ForContext<ThresholdProcessor>();

    public ThresholdProcessor()
    {
        Name = LocalizationHelper.GetString("ThresholdProcessor_Name");
        Description = LocalizationHelper.GetString("ThresholdProcessor_Description");
    }

    /// <summary>
    /// 初始化参数
    /// </summary>
    protected override void InitializeParameters()
    {
        Parameters.Add("MinThreshold", new ProcessorParameter(
            "MinThreshold",
            LocalizationHelper.GetString("ThresholdProcessor_MinThreshold"),
            typeof(int),
            64,
            0, 255,
            LocalizationHelper.GetString("ThresholdProcessor_MinThreshold_Desc")));

        Parameters.Add("MaxThreshold", new ProcessorParameter(
            "MaxThreshold",
            LocalizationHelper.GetString("ThresholdProcessor_MaxThreshold"),
            typeof(int),
            192,
            0, 255,
            LocalizationHelper.GetString("ThresholdProcessor_MaxThreshold_Desc")));

        Parameters.Add("UseOtsu", new ProcessorParameter(
            "UseOtsu",
            LocalizationHelper.GetString("ThresholdProcessor_UseOtsu"),
            typeof(bool),
            false,
            description: LocalizationHelper.GetString("ThresholdProcessor_UseOtsu_Desc")));

        _logger.Debug("InitializeParameters");
    }

    /// <summary>
    /// 处理图像
    /// </summary>
    public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
    {
        int minThreshold = GetParameter<int>("MinThreshold");
        int maxThreshold = GetParameter<int>("MaxThreshold");
        bool useOtsu = GetParameter<bool>("UseOtsu");

        var result = new Image<Gray, byte>(inputImage.Size);

        if (useOtsu)
        {
            // OTSU阈值
            CvInvoke.Threshold(inputImage, result, minThreshold, 255, ThresholdType.Otsu);
            _logger.Debug("Process: UseOtsu = true");
        }
        else
        {
            // 手动阈值
            var resultData = result.Data;
            var inputData = inputImage.Data;
            int height = inputImage.Height;
            int width = inputImage.Width;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    byte pixel = inputData[y, x, 0];
                    resultData[y, x, 0] = (pixel >= minThreshold && pixel <= maxThreshold)
                        ? (byte)255
                        : (byte)0;
                }
            }

            _logger.Debug("Process: MinThreshold = {MinThreshold}, MaxThreshold = {MaxThreshold}",
                minThreshold, maxThreshold);
        }

        return result;
    }
}
