/*
 * Finds rotated copies of a template in a grayscale image by driving TemplateMatcherHandle. It
 * loads a saved model from ModelPath when possible; otherwise it learns the template from
 * TemplatePath and tries to save a model for later runs, then matches against the input's pixel
 * buffer. Results go to OutputData as Matched, MatchCount, MatchTime and per-match position,
 * angle, score and corner keys, while the returned image is an unchanged clone of the input. Each
 * failure path returns that clone with Matched false, MatchCount 0 and a Message.
 */
using System.Diagnostics;
using MELVANOR.ImageProcessing.Core;
using Emgu.CV;
using Emgu.CV.Structure;

namespace MELVANOR.ImageProcessing.Processors;

/// <summary>
/// 旋转模板匹配处理器。
/// 产品名称：旋转模板匹配
/// 产品描述：使用旋转模板匹配在图像中搜索定位具有任意旋转角度的物体，返回匹配位置、角度和置信度。
/// 应用场景：支持工业视觉引导、旋转物体定位、姿态识别、零件检测等场景。
/// </summary>
public class RotatedTemplateMatchingProcessor : ImageProcessorBase
{
    static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<RotatedTemplateMatchingProcessor>();

    public RotatedTemplateMatchingProcessor()
    {
        Name = LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_Name");
        Description = LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_Description");
    }
    /// <summary>
    /// Registers eleven parameters; the matching ones feed TM_Params fields, and their defaults
    /// equal TM_Params.Default.
    /// </summary>
    protected override void InitializeParameters()
    {
        Parameters.Add("TemplatePath", new ProcessorParameter(
            "TemplatePath",
            LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_TemplatePath"),
            typeof(string),
            string.Empty,
            null, 
            null, 
            LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_TemplatePath_Desc")));

        Parameters.Add("MatchThreshold", new ProcessorParameter(
            "MatchThreshold",
            LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_MatchThreshold"),
            typeof(double),
            0.75,
            0.0, 
            1.0, 
            LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_MatchThreshold_Desc")));

        // MaxMatchCount also sizes the result buffer that Match allocates.
        Parameters.Add("MaxMatchCount", new ProcessorParameter(
            "MaxMatchCount",
            LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_MaxMatchCount"),
            typeof(int),
            1,
            1,
            100,
            LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_MaxMatchCount_Desc")));

        Parameters.Add("ToleranceAngle", new ProcessorParameter(
            "ToleranceAngle",
            LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_ToleranceAngle"),
            typeof(double),
            0.0,
            0.0,
            180.0,
            LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_ToleranceAngle_Desc")));

        Parameters.Add("MaxOverlap", new ProcessorParameter(
            "MaxOverlap",
            LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_MaxOverlap"),
            typeof(double),
            0.3,
            0.0,
            1.0,
            LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_MaxOverlap_Desc")));

        Parameters.Add("MinReduceArea", new ProcessorParameter(
            "MinReduceArea",
            LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_MinReduceArea"),
            typeof(int),
            256,
            64,
            4096,
            LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_MinReduceArea_Desc")));

        Parameters.Add("UseSIMD", new ProcessorParameter(
            "UseSIMD",
            LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_UseSIMD"),
            typeof(bool),
            true,
            null, 
            null, 
            LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_UseSIMD_Desc")));

        Parameters.Add("UseSubPixel", new ProcessorParameter(
            "UseSubPixel",
            LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_UseSubPixel"),
            typeof(bool),
            false,
            null, 
            null,
            LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_UseSubPixel_Desc")));

        Parameters.Add("DrawResults", new ProcessorParameter(
            "DrawResults",
            LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_DrawResults"),
            typeof(bool),
            true,
            null,
            null,
            LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_DrawResults_Desc")));

        Parameters.Add("DrawThickness", new ProcessorParameter(
            "DrawThickness",
            LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_DrawThickness"),
            typeof(int),
            1,
            1,
            8,
            LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_DrawThickness_Desc")));

        // ModelPath is both a source and a destination: an existing model that loads is used,
        // otherwise a model learned from TemplatePath is written here.
        Parameters.Add("ModelPath", new ProcessorParameter(
            "ModelPath",
            LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_ModelPath"),
            typeof(string),
            string.Empty,
            null,
            null,
            LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_ModelPath_Desc")));
    }

    public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
    {
        // Null becomes empty and surrounding whitespace is trimmed, so a blank path counts as not
        // set.
        var templatePath = (GetParameter<string>("TemplatePath") ?? string.Empty).Trim();
        var modelPath = (GetParameter<string>("ModelPath") ?? string.Empty).Trim();
        double matchThreshold = GetParameter<double>("MatchThreshold");
        int maxMatchCount = GetParameter<int>("MaxMatchCount");
        double toleranceAngle = GetParameter<double>("ToleranceAngle");
        double maxOverlap = GetParameter<double>("MaxOverlap");
        int minReduceArea = GetParameter<int>("MinReduceArea");
        bool useSIMD = GetParameter<bool>("UseSIMD");
        bool useSubPixel = GetParameter<bool>("UseSubPixel");

        // Clearing first removes keys from an earlier run that this run would not overwrite, such
        // as the indexed keys left by a run with several matches.
        OutputData.Clear();

        // Every return path hands back this copy, and the input itself is not changed.
        var resultImage = inputImage.Clone();

        // A path counts only if its file exists at call time.
        bool hasModel = !string.IsNullOrEmpty(modelPath) && File.Exists(modelPath);
        bool hasTemplate = !string.IsNullOrEmpty(templatePath) && File.Exists(templatePath);

        // This check runs before any native object is created, so when neither file exists a
        // missing native library is not reported.
        if (!hasModel && !hasTemplate)
        {
            _logger.Warning("RotatedTemplateMatching: no template or model file found");
            OutputData["Matched"] = false;
            OutputData["MatchCount"] = 0;
            OutputData["Message"] = LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_Msg_TemplateNotFound");
            return resultImage;
        }

        try
        {
            // The handle is disposed when the try block exits, including through the early returns
            // below.
            using var matcher = new TemplateMatcherHandle();

            bool modelLoaded = false;

            if (hasModel)
            {
                // A model that fails to load is not fatal: control falls through to learning from
                // the template.
                modelLoaded = matcher.LoadModel(modelPath);
                if (modelLoaded)
                    _logger.Debug("RotatedTemplateMatching: loaded model from {Path}", modelPath);
            }

            if (!modelLoaded)
            {
                // Reached when a model file existed but could not be loaded, and no template file
                // exists.
                if (!hasTemplate)
                {
                    OutputData["Matched"] = false;
                    OutputData["MatchCount"] = 0;
                    OutputData["Message"] = LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_Msg_TemplateNotFound");
                    return resultImage;
                }

                if (!matcher.LearnPatternFromFile(templatePath))
                {
                    OutputData["Matched"] = false;
                    OutputData["MatchCount"] = 0;
                    OutputData["Message"] = LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_Msg_TemplateLearnFailed");
                    return resultImage;
                }

                // 保存模型文件
                if (!string.IsNullOrEmpty(modelPath))
                {
                    // A bare file name gives an empty directory, and then no directory is created.
                    var dir = Path.GetDirectoryName(modelPath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                    if (matcher.SaveModel(modelPath))
                        _logger.Information("RotatedTemplateMatching: model saved to {Path}", modelPath);
                    else
                        _logger.Warning("RotatedTemplateMatching: failed to save model to {Path}", modelPath);
                }
            }

            // The boolean options are passed as 1 or 0 because the structure carries them as int
            // fields.
            var param = new TM_Params
            {
                Score = matchThreshold,
                ToleranceAngle = toleranceAngle,
                MaxOverlap = maxOverlap,
                MaxCount = maxMatchCount,
                MinReduceArea = minReduceArea,
                UseSIMD = useSIMD ? 1 : 0,
                UseSubPixel = useSubPixel ? 1 : 0
            };

            // The native matcher reads the input's own buffer. Step is the byte length of one row,
            // which can exceed the width when rows are padded.
            IntPtr srcPtr = inputImage.Mat.DataPointer;
            int w = inputImage.Width, h = inputImage.Height, step = inputImage.Mat.Step;

            var matches = matcher.Match(srcPtr, w, h, step, param);

            // MatchTime is written only on this path, so failure results carry no timing.
            OutputData["Matched"] = matches.Length > 0;
            OutputData["MatchCount"] = matches.Length;
            OutputData["MatchTime"] = matcher.LastMatchTime;

            for (int i = 0; i < matches.Length; i++)
            {
                TM_Result m = matches[i];
                // With exactly one match the keys are plain, such as CenterX; with two or more
                // they carry an index, such as CenterX[0] and CenterX[1]. Zero matches add no
                // per-match keys.
                string suffix = matches.Length == 1 ? "" : $"[{i}]";
                OutputData["CenterX" + suffix] = m.CenterX;
                OutputData["CenterY" + suffix] = m.CenterY;
                OutputData["Angle" + suffix] = m.Angle;
                OutputData["Score" + suffix] = m.Score;
                // The corner values are copied as the native result gives them, one X and Y pair
                // per corner field.
                OutputData["LtX" + suffix] = m.LtX;
                OutputData["LtY" + suffix] = m.LtY;
                OutputData["RtX" + suffix] = m.RtX;
                OutputData["RtY" + suffix] = m.RtY;
                OutputData["RbX" + suffix] = m.RbX;
                OutputData["RbY" + suffix] = m.RbY;
                OutputData["LbX" + suffix] = m.LbX;
                OutputData["LbY" + suffix] = m.LbY;
            }

            _logger.Debug("RotatedTemplateMatching: Found {Count} matches in {Time:F1}ms",
                matches.Length, matcher.LastMatchTime);

            return resultImage;
        }
        catch (DllNotFoundException dllEx)
        {
            _logger.Error(dllEx, "RotatedTemplateMatching: TemplateMatchLib.dll not found");
            OutputData["Matched"] = false;
            OutputData["MatchCount"] = 0;
            OutputData["Message"] = LocalizationHelper.GetString("RotatedTemplateMatchingProcessor_Msg_DllNotFound");
            return resultImage;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "RotatedTemplateMatching: unexpected error");
            OutputData["Matched"] = false;
            OutputData["MatchCount"] = 0;
            OutputData["Message"] = ex.Message;
            return resultImage;
        }
    }
}
