using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Serilog;
using MELVANOR.ImageProcessing.Core;

namespace MELVANOR.ImageProcessing.Processors;

/// <summary>
/// 旋转处理器
/// </summary>
public class RotateProcessor : ImageProcessorBase
{
    private static readonly ILogger _logger = Log.ForContext<RotateProcessor>();

    public RotateProcessor()
    {
        Name = LocalizationHelper.GetString("RotateProcessor_Name");
        Description = LocalizationHelper.GetString("RotateProcessor_Description");
    }

    /// <summary>
    /// 初始化参数
    /// </summary>
    protected override void InitializeParameters()
    {
        Parameters.Add("Angle", new ProcessorParameter(
            "Angle",
            LocalizationHelper.GetString("RotateProcessor_Angle"),
            typeof(double),
            90.0,
            -360.0, 360.0,
            LocalizationHelper.GetString("RotateProcessor_Angle_Desc")));

        Parameters.Add("ExpandCanvas", new ProcessorParameter(
            "ExpandCanvas",
            LocalizationHelper.GetString("RotateProcessor_ExpandCanvas"),
            typeof(bool),
            false,
            description: LocalizationHelper.GetString("RotateProcessor_ExpandCanvas_Desc")));

        Parameters.Add("BackgroundValue", new ProcessorParameter(
            "BackgroundValue",
            LocalizationHelper.GetString("RotateProcessor_BackgroundValue"),
            typeof(int),
            0,
            0, 255,
            LocalizationHelper.GetString("RotateProcessor_BackgroundValue_Desc")));

        Parameters.Add("Interpolation", new ProcessorParameter(
            "Interpolation",
            LocalizationHelper.GetString("RotateProcessor_Interpolation"),
            typeof(string),
            "Bilinear",
            description: LocalizationHelper.GetString("RotateProcessor_Interpolation_Desc"),
            options: new[] { "Nearest", "Bilinear", "Bicubic" }));

        _logger.Debug("InitializeParameters");
    }

    /// <summary>
    /// 处理图像
    /// </summary>
    public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
    {
        double angle = GetParameter<double>("Angle");
        bool expandCanvas = GetParameter<bool>("ExpandCanvas");
        int backgroundValue = GetParameter<int>("BackgroundValue");
        string interpolation = GetParameter<string>("Interpolation");

        Inter interType = interpolation switch
        {
            "Nearest" => Inter.Nearest,
            "Bilinear" => Inter.Linear,
            "Bicubic" => Inter.Cubic,
            _ => Inter.Linear
        };

        int width = inputImage.Width;
        int height = inputImage.Height;

        System.Drawing.PointF center = new System.Drawing.PointF(width / 2.0f, height / 2.0f);

        // 获取旋转矩阵
        using (var rotationMatrix = new Mat())
        {
            CvInvoke.GetRotationMatrix2D(center, angle, 1.0, rotationMatrix);

            if (expandCanvas)
            {
                // 扩展画布：计算旋转后所需的空间
                double angleRad = Math.Abs(angle * Math.PI / 180.0);
                double absSin = Math.Abs(Math.Sin(angleRad));
                double absCos = Math.Abs(Math.Cos(angleRad));

                int newWidth = (int)Math.Ceiling(width * absCos + height * absSin);
                int newHeight = (int)Math.Ceiling(width * absSin + height * absCos);

                // 修正旋转矩阵的中心
                double[] matrix = new double[6];
                // 使用CopyTo方法复制矩阵数据
                rotationMatrix.CopyTo<double>(matrix);

                matrix[2] += (newWidth - width) / 2.0;
                matrix[5] += (newHeight - height) / 2.0;

                using (var matRotation = new Mat(2, 3, Emgu.CV.CvEnum.DepthType.Cv64F, 1))
                {
                    System.Runtime.InteropServices.Marshal.Copy(matrix, 0, matRotation.DataPointer, 6);

                    var rotatedImage = new Image<Gray, byte>(
                        newWidth, newHeight,
                        new Gray(backgroundValue));

                    CvInvoke.WarpAffine(
                        inputImage,
                        rotatedImage,
                        matRotation,
                        new System.Drawing.Size(newWidth, newHeight),
                        interType,
                        Warp.Default,
                        BorderType.Constant,
                        new MCvScalar(backgroundValue));

                    _logger.Debug("Process: Angle={Angle}, ExpandCanvas=true, Size={W}x{H}",
                        angle, newWidth, newHeight);

                    return rotatedImage;
                }
            }

            // 不扩展画布
            var resultImage = new Image<Gray, byte>(
                width, height,
                new Gray(backgroundValue));

            CvInvoke.WarpAffine(
                inputImage,
                resultImage,
                rotationMatrix,
                new System.Drawing.Size(width, height),
                interType,
                Warp.Default,
                BorderType.Constant,
                new MCvScalar(backgroundValue));

            _logger.Debug("Process: Angle={Angle}, ExpandCanvas=false", angle);

            return resultImage;
        }
    }
}
