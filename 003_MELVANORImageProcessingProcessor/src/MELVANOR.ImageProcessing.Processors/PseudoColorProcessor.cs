using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Serilog;
using MELVANOR.ImageProcessing.Core;

namespace MELVANOR.ImageProcessing.Processors;

/// <summary>
/// 伪彩色处理器
/// </summary>
public class PseudoColorProcessor : ImageProcessorBase
{
    private static readonly ILogger _logger = Log.ForContext<PseudoColorProcessor>();

    public PseudoColorProcessor()
    {
        Name = LocalizationHelper.GetString("PseudoColorProcessor_Name");
        Description = LocalizationHelper.GetString("PseudoColorProcessor_Description");
    }

    /// <summary>
    /// 初始化参数
    /// </summary>
    protected override void InitializeParameters()
    {
        Parameters.Add("ColorMap", new ProcessorParameter(
            "ColorMap",
            LocalizationHelper.GetString("PseudoColorProcessor_ColorMap"),
            typeof(string),
            "Jet",
            description: LocalizationHelper.GetString("PseudoColorProcessor_ColorMap_Desc"),
            options: new[] { "Jet", "Hot", "Cool", "Rainbow", "HSV", "Turbo", "Inferno",
                               "Magma", "Plasma", "Bone", "Ocean", "Spring", "Summer",
                               "Autumn", "Winter" }));

        Parameters.Add("MinValue", new ProcessorParameter(
            "MinValue",
            LocalizationHelper.GetString("PseudoColorProcessor_MinValue"),
            typeof(int),
            0,
            0, 255,
            LocalizationHelper.GetString("PseudoColorProcessor_MinValue_Desc")));

        Parameters.Add("MaxValue", new ProcessorParameter(
            "MaxValue",
            LocalizationHelper.GetString("PseudoColorProcessor_MaxValue"),
            typeof(int),
            255,
            0, 255,
            LocalizationHelper.GetString("PseudoColorProcessor_MaxValue_Desc")));

        Parameters.Add("InvertMap", new ProcessorParameter(
            "InvertMap",
            LocalizationHelper.GetString("PseudoColorProcessor_InvertMap"),
            typeof(bool),
            false,
            description: LocalizationHelper.GetString("PseudoColorProcessor_InvertMap_Desc")));

        _logger.Debug("InitializeParameters");
    }

    /// <summary>
    /// 处理图像
    /// </summary>
    public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
    {
        string colorMap = GetParameter<string>("ColorMap");
        int minValue = GetParameter<int>("MinValue");
        int maxValue = GetParameter<int>("MaxValue");
        bool invert = GetParameter<bool>("InvertMap");

        // 指定输出类型为伪彩色图像（UI中会加载）
        OutputData.Clear();

        // 1. 处理亮度范围（将值映射到0-255）
        Image<Gray, byte> processedImage;

        if (minValue > 0 || maxValue < 255)
        {
            processedImage = inputImage.Clone();
            double scale = 255.0 / Math.Max(maxValue - minValue, 1);

            for (int y = 0; y < processedImage.Height; y++)
            {
                for (int x = 0; x < processedImage.Width; x++)
                {
                    int value = processedImage.Data[y, x, 0];
                    value = Math.Clamp(value, minValue, maxValue);
                    processedImage.Data[y, x, 0] = (byte)((value - minValue) * scale);
                }
            }
        }
        else
        {
            processedImage = inputImage.Clone();
        }

        // 2. 反色处理
        if (invert)
        {
            CvInvoke.BitwiseNot(processedImage, processedImage);
        }

        // 3. 应用伪彩色
        ColorMapType colorMapType = colorMap switch
        {
            "Hot" => ColorMapType.Hot,
            "Cool" => ColorMapType.Cool,
            "Rainbow" => ColorMapType.Rainbow,
            "HSV" => ColorMapType.Hsv,
            "Turbo" => ColorMapType.Turbo,
            "Inferno" => ColorMapType.Inferno,
            "Magma" => ColorMapType.Magma,
            "Plasma" => ColorMapType.Plasma,
            "Bone" => ColorMapType.Bone,
            "Ocean" => ColorMapType.Ocean,
            "Spring" => ColorMapType.Spring,
            "Summer" => ColorMapType.Summer,
            "Autumn" => ColorMapType.Autumn,
            "Winter" => ColorMapType.Winter,
            _ => ColorMapType.Jet
        };

        // 应用伪彩色映射
        using (var resultImage = new Mat())
        {
            CvInvoke.ApplyColorMap(
                processedImage.Mat,
                resultImage,
                colorMapType);

            // 转换为Image<Bgr, byte>
            var colorImage = resultImage.ToImage<Bgr, byte>();

            // 存储到OutputData（不进行转换，保留为伪彩色图像）
            OutputData["PseudoColorImage"] = colorImage;

            _logger.Debug("Process: ColorMap={ColorMap}, MinValue={Min}, MaxValue={Max}, InvertMap={Invert}",
                colorMap, minValue, maxValue, invert);

            // 返回原始灰度图像（插件会通过检测OutputData["PseudoColorImage"]来使用伪彩色图像）
            processedImage.Dispose();
            return inputImage.Clone();
        }
    }
}
