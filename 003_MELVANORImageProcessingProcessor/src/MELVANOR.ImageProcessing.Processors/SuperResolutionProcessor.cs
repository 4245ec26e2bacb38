/*
 * Upscales a grayscale image with an ONNX super-resolution model run through ONNX Runtime; the
 * Model and Scale parameters select the model file. Process finds the file with FindModelFile and
 * then, under one static lock, reuses or replaces a single process-wide InferenceSession. It runs
 * inference either once through ProcessSingle or, for EDSR inputs larger than 256 pixels on either
 * side, through ProcessTiled. ProcessTiled feeds 256-pixel tiles to ProcessSingle and pastes the
 * results into the enlarged output. Inference runs inside the lock, so calls from all instances
 * are serialised and only one model is loaded at a time.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using MELVANOR.ImageProcessing.Core;
using MELVANOR.Common.Logging.Interfaces;

namespace MELVANOR.ImageProcessing.Processors;

/// <summary>
/// 基于 ONNX Runtime 的超分辨率处理器
/// 支持 FSRCNN（快速轻量）和 EDSR（高质量）两种模型
/// 模型需放置在程序目录的 Models 子目录下
/// </summary>
public class SuperResolutionProcessor : ImageProcessorBase
{
    private static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<SuperResolutionProcessor>();

    public SuperResolutionProcessor()
    {
        Name = LocalizationHelper.GetString("SuperResolutionProcessor_Name");
        Description = LocalizationHelper.GetString("SuperResolutionProcessor_Description");
    }

    protected override void InitializeParameters()
    {
        Parameters.Add("Model", new ProcessorParameter(
            "Model",
            LocalizationHelper.GetString("SuperResolutionProcessor_Model"),
            typeof(string),
            "FSRCNN",
            null, null,
            LocalizationHelper.GetString("SuperResolutionProcessor_Model_Desc"),
            new[] { "EDSR", "FSRCNN" }));

        Parameters.Add("Scale", new ProcessorParameter(
            "Scale",
            LocalizationHelper.GetString("SuperResolutionProcessor_Scale"),
            typeof(string),
            "2",
            null, null,
            LocalizationHelper.GetString("SuperResolutionProcessor_Scale_Desc"),
            new[] { "2", "3", "4" }));

        _logger.Debug("InitializeParameters");
    }

    // 静态 session 缓存：模型路径 → InferenceSession（进程级单例）
    private static string _cachedModelKey = string.Empty;
    /// <summary>
    /// Guards the cached key and session together; both are static, so every processor instance
    /// shares one session slot.
    /// </summary>
    private static readonly object _sessionLock = new();
    private static InferenceSession? _cachedSession = null;

    public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
    {
        var model = GetParameter<string>("Model");
        var scale = GetParameter<int>("Scale");

        // 查找模型文件
        var modelPath = FindModelFile(model, scale);
        // An empty path means none of the four candidate locations held the file.
        if (string.IsNullOrEmpty(modelPath))
        {
            _logger.Error("Model file not found: {Model}_x{Scale}.onnx", model, scale);
            throw new FileNotFoundException(
                $"超分辨率模型文件未找到: {model}_x{scale}.onnx\n" +
                $"请将模型文件放置到以下任一目录:\n" +
                $"  1. 程序目录/Models/\n" +
                $"  2. 程序目录/\n" +
                $"模型需要 ONNX 格式。\n" +
                $"可使用 tf2onnx 从 .pb 转换:\n" +
                $"  pip install tf2onnx\n" +
                $"  python -m tf2onnx.convert --input {model}_x{scale}.pb --output {model}_x{scale}.onnx --inputs input:0 --outputs output:0");
        }

        // 复用或创建 InferenceSession（进程级缓存）
        // 注意：inputImage.Height → Gray Channel.Data.GetLength(0) = H, GetLength(1) = W
        //       输入 tensor 布局为 [1, H, W, C]，故 imageH=Height，imageW=Width
        //       DenseTensor 用 new int[]{1, H, W, 1} 构造时保持此顺序
        var modelKey = $"{model}_{scale}";
        InferenceSession session;
        lock (_sessionLock)
        {
            // The session is reused only when model name and scale both match the last load and a
            // session exists. If a previous load threw, _cachedSession stays null, so the next
            // call tries to load again.
            if (_cachedModelKey == modelKey && _cachedSession != null)
            {
                session = _cachedSession;
                _logger.Debug("Reusing cached session: {ModelKey}", modelKey);
            }
            else
            {
                // The old model is disposed before the new one loads, so alternating between two
                // model/scale pairs reloads a model on every call.
                _cachedSession?.Dispose();
                _cachedSession = null;
                var sessionOptions = new SessionOptions();
                sessionOptions.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
                bool cudaEnabled = false;
                // If the CUDA provider cannot be added, the exception is logged and the options go
                // on without it, which leaves ONNX Runtime on its default CPU provider.
                try
                {
                    sessionOptions.AppendExecutionProvider_CUDA();
                    cudaEnabled = true;
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "CUDA EP unavailable (check CUDA/cuDNN version match), falling back to CPU");
                }
                session = new InferenceSession(modelPath, sessionOptions);
                _cachedSession = session;
                _cachedModelKey = modelKey;
                _logger.Information("Loaded ONNX model: {ModelPath}, CUDA={CudaEnabled}", modelPath, cudaEnabled);
            }

            // inputImage.Height=图像高度, inputImage.Width=图像宽度（Gray Channel: Data.GetLength(0)=Height, Data.GetLength(1)=Width）
            var imageH = inputImage.Height;   // Height = 图像高度 (数据首维 y)
            var imageW = inputImage.Width;    // Width = 图像宽度 (数据次维 x)
            _logger.Information("Input image size: {W}x{H}, Model: {Model}, Scale: {Scale}",
                imageW, imageH, model, scale);

            // EDSR 模型使用 tiling 处理大图（TensorFlow 固定输入尺寸）
            var isEdsr = model.StartsWith("EDSR", StringComparison.OrdinalIgnoreCase);
            // Tiling applies only to EDSR; FSRCNN inputs of any size go through a single inference
            // call.
            var needsTiling = isEdsr && (imageH > 256 || imageW > 256);

            if (needsTiling)
            {
                // Both returns are inside the lock, so the lock covers inference itself and not
                // just session creation.
                return ProcessTiled(session, inputImage, scale, tileSize: 256);
            }

            return ProcessSingle(session, inputImage, scale);
        }
    }

    /// <summary>
    /// 处理单张图像（FSRCNN 或 EDSR 小图）
    /// </summary>
    private Image<Gray, byte> ProcessSingle(
        InferenceSession session,
        Image<Gray, byte> inputImage,
        int scale)
    {
        // TF SavedModel ONNX 的 input 名称通常是 "input:0"，output 名称是 "output_0" 或 "output"
        var inputName = session.InputMetadata.Keys.First();
        var inputMeta = session.InputMetadata[inputName];
        var inputDims = inputMeta.Dimensions;
        var lastDim = inputDims[inputDims.Length - 1];
        // A last input dimension of exactly 1 selects single-channel input; any other value,
        // including a dynamic -1, is treated as three channels.
        var modelChannels = lastDim == 1 ? 1 : 3;

        // 构建 input tensor（float32）
        // 注意：inputImage.Height = 图像高度 (TF tensor 首维)
        //       inputImage.Width  = 图像宽度 (TF tensor 次维/列)
        //       inputImage.Data[row, col, channel]，row = 图像行（首维），col = 图像列（次维）
        // 布局必须与 input shape [1, H, W, C] 一致
        var tileH = inputImage.Height;   // 图像高度 (row)
        var tileW = inputImage.Width;    // 图像宽度 (col)
        DenseTensor<float> inputTensor;
        if (modelChannels == 1)
        {
            // Gray 输入：[1, H, W, 1]
            inputTensor = new DenseTensor<float>(new[] { 1, tileH, tileW, 1 });
            // Pixels are copied as raw 0–255 floats with no normalisation, and pixel (y, x) lands
            // at y * W + x. ToArray returns a separate array, which is why the tensor is rebuilt
            // from buf afterwards.
            var buf = inputTensor.Buffer.ToArray();
            var imgData = inputImage.Data; // [Height, Width, 1] = [row, col, 0]
            Parallel.For(0, tileH, y => // row = 图像高度
            {
                var rowBase = y * tileW;
                for (int xi = 0; xi < tileW; xi++) // col = 图像宽度
                    buf[rowBase + xi] = imgData[y, xi, 0]; // y = 图像高度 idx
            });
            inputTensor = new DenseTensor<float>(buf, new[] { 1, tileH, tileW, 1 });
        }
        else
        {
            // Bgr 输入：[1, H, W, 3]
            using var colorImage = new Image<Bgr, byte>(tileW, tileH);
            // Gray2Bgr copies the gray value into all three channels, so the model sees B = G = R.
            CvInvoke.CvtColor(inputImage, colorImage, ColorConversion.Gray2Bgr);
            var buf = new float[tileH * tileW * 3];
            var imgData = colorImage.Data; // [Height, Width, 3]
            Parallel.For(0, tileH, y => // row = 图像高度
            {
                var rowBase = y * tileW * 3;
                for (int xi = 0; xi < tileW; xi++) // col = 图像宽度
                {
                    // Channels are interleaved, so for a width of 4 the pixel at y = 1, x = 2
                    // starts at (1 * 4 + 2) * 3 = 18.
                    var pixBase = rowBase + xi * 3;
                    buf[pixBase]     = imgData[y, xi, 0]; // y = 图像高度 idx
                    buf[pixBase + 1] = imgData[y, xi, 1];
                    buf[pixBase + 2] = imgData[y, xi, 2];
                }
            });
            inputTensor = new DenseTensor<float>(buf, new[] { 1, tileH, tileW, 3 });
        }

        // 推理
        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor(inputName, inputTensor)
        };

        using var results = session.Run(inputs);

        // 解析输出 tensor
        var outputTensor = (DenseTensor<float>)results.First().AsTensor<float>();

        var outDims = outputTensor.Dimensions;

        // 输出布局按 [1, H, W, C] 解析
        var outChannels = outDims[3]; // 通道数
        // The output size comes from the tensor itself; in this method the scale argument is used
        // only for logging.
        var outH = outDims[1];        // 高度维度，= tileH * scale
        var outW = outDims[2];        // 宽度维度，= tileW * scale

        // 构建输出 Image<Gray, byte>（Image 构造函数首参为宽度 width）
        var outputImage = new Image<Gray, byte>(outW, outH);
        var outData = outputImage.Data;

        var outBuf = outputTensor.Buffer.ToArray();

        if (outChannels == 1)
        {
            // 输出是 Gray 单通道：[1, H, W, 1]
            Parallel.For(0, outH, y =>
            {
                var rowBase = y * outW;
                for (int xi = 0; xi < outW; xi++)
                {
                    var val = outBuf[rowBase + xi];
                    // The cast truncates toward zero before clamping, so 254.9 becomes 254 and
                    // -3.2 becomes 0.
                    outData[y, xi, 0] = (byte)Math.Clamp((int)val, 0, 255);
                }
            });
        }
        else
        {
            // 输出是 3 通道交错：[1, H, W, 3]
            Parallel.For(0, outH, y =>
            {
                var rowBase = y * outW;
                for (int xi = 0; xi < outW; xi++)
                {
                    var baseIdx = (rowBase + xi) * 3;
                    // Index 0 is read as blue, matching the BGR order fed in, and the luma weights
                    // 0.299, 0.587 and 0.114 fold the three channels into one gray value.
                    var b = outBuf[baseIdx];
                    var g = outBuf[baseIdx + 1];
                    var r = outBuf[baseIdx + 2];
                    // 转为灰度：BGR -> Gray
                    outData[y, xi, 0] = (byte)Math.Clamp((int)(0.299f * r + 0.587f * g + 0.114f * b), 0, 255);
                }
            });
        }

        _logger.Debug("ProcessSingle: Scale={Scale}, Output={W}x{H}", scale, outW, outH);
        return outputImage;
    }

    /// <summary>
    /// Tiled 处理大图（用于 EDSR 固定输入尺寸限制）
    /// </summary>
    private Image<Gray, byte> ProcessTiled(
        InferenceSession session,
        Image<Gray, byte> inputImage,
        int scale,
        int tileSize)
    {
        // 大图分块处理：相邻块重叠 8px
        var imageH = inputImage.Height;   // 图像高度
        var imageW = inputImage.Width;    // 图像宽度
        const int overlap = 8;

        // The output is allocated at exactly scale times the input size, and each tile's upscaled
        // result is pasted at its start position times scale.
        var outputImage = new Image<Gray, byte>(imageW * scale, imageH * scale);

        // 分块：步长 = tileSize - overlap
        var tilesX = (int)Math.Ceiling(imageW / (double)(tileSize - overlap));
        var tilesY = (int)Math.Ceiling(imageH / (double)(tileSize - overlap));
        _logger.Information("Tiled processing: {TilesX}x{TilesY} tiles, tileSize={TileSize}",
            tilesX, tilesY, tileSize);

        for (int ty = 0; ty < tilesY; ty++)
        {
            for (int tx = 0; tx < tilesX; tx++)
            {
                // 步长 = tileSize - overlap，最后一块贴齐图像边缘
                var startX = Math.Min(tx * (tileSize - overlap), imageW - tileSize);
                var startY = Math.Min(ty * (tileSize - overlap), imageH - tileSize);
                startX = Math.Max(startX, 0);
                startY = Math.Max(startY, 0);

                var roiW = Math.Min(tileSize, imageW - startX);
                var roiH = Math.Min(tileSize, imageH - startY);

                // 提取 ROI 并处理
                inputImage.ROI = new System.Drawing.Rectangle(startX, startY, roiW, roiH);
                var roiImg = inputImage.Copy();
                inputImage.ROI = System.Drawing.Rectangle.Empty;  // 重置 ROI 以免影响后续处理

                var outImg = ProcessSingle(session, roiImg, scale);
                roiImg.Dispose();

                // 拼回输出
                var outStartX = startX * scale;
                var outStartY = startY * scale;
                // Overlapping areas are simply overwritten, so where tiles overlap the tile
                // processed later supplies the pixels.
                outputImage.ROI = new System.Drawing.Rectangle(
                    outStartX, outStartY, outImg.Width, outImg.Height);
                outImg.CopyTo(outputImage);
                outputImage.ROI = System.Drawing.Rectangle.Empty;
                outImg.Dispose();
            }
        }

        _logger.Debug("ProcessTiled: Scale={Scale}, Output={W}x{H}", scale,
            outputImage.Width, outputImage.Height);
        return outputImage;
    }

    /// <summary>
    /// 在程序目录的 Models 子目录或程序根目录下查找模型文件
    /// </summary>
    private static string FindModelFile(string model, int scale)
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var fileName = $"{model}_x{scale}.onnx";

        // Candidates are tried in order: Models under the application base directory, the base
        // directory itself, then the same two under the current working directory. The first
        // existing file wins, and an empty string tells Process that none was found.
        var candidates = new[]
        {
            Path.Combine(baseDir, "Models", fileName),
            Path.Combine(baseDir, fileName),
            Path.Combine(Directory.GetCurrentDirectory(), "Models", fileName),
            Path.Combine(Directory.GetCurrentDirectory(), fileName),
        };

        foreach (var path in candidates)
        {
            if (File.Exists(path))
            {
                _logger.Debug("Found model file: {Path}", path);
                return path;
            }
        }

        _logger.Warning("Model file not found: {Model}_x{Scale}.onnx", model, scale);
        return string.Empty;
    }
}
