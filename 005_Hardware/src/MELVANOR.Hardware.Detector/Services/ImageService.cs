/*
 * Keeps the most recent valid frame announced on the event aggregator and writes 16-bit grayscale
 * buffers to disk as uncompressed TIFF files. The constructor subscribes OnImageCaptured on a
 * background thread, and that handler replaces a volatile field which SaveLatestFrameAsync reads
 * once. The path-based SaveAsTiffAsync does validation, directory creation and encoding on the
 * thread pool, while the timestamped overload and SaveLatestFrameAsync only build a file name and
 * delegate to it. GetDefaultSaveDirectory asks the detector service for its configured save path.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MELVANOR.Common.Logging.Interfaces;
using Prism.Events;
using MELVANOR.Hardware.Detector.Abstractions;
using MELVANOR.Hardware.Detector.Abstractions.Events;

namespace MELVANOR.Hardware.Detector.Services;

/// <summary>
/// 图像处理服务实现 | Image Processing Service Implementation
/// 通过EventAggregator的图像采集事件(ImageCapturedEventArgs)接收并缓存最新帧
/// </summary>
public class ImageService : IImageService
{
    /// <summary>
    /// Used only to look up the configured save directory.
    /// </summary>
    private readonly IDetectorService _detectorService;
    private readonly ILoggerService? _logger;
    /// <summary>
    /// volatile so the background handler's writes are seen by callers on other threads without a
    /// lock.
    /// </summary>
    private volatile ImageCapturedEventArgs? _latestFrame;

    public ImageService(IDetectorService detectorService, IEventAggregator eventAggregator, ILoggerService? logger)
    {
        _detectorService = detectorService ?? throw new ArgumentNullException(nameof(detectorService));
        _logger = logger?.ForModule<ImageService>();

        if (eventAggregator == null) throw new ArgumentNullException(nameof(eventAggregator));
        // ThreadOption.BackgroundThread makes Prism call the handler on a thread-pool thread
        // instead of the publisher's thread.
        eventAggregator.GetEvent<ImageCapturedEvent>().Subscribe(OnImageCaptured, ThreadOption.BackgroundThread);
    }

    public ImageCapturedEventArgs? LatestFrame => _latestFrame;

    private void OnImageCaptured(ImageCapturedEventArgs args)
    {
        // Frames with no data or a zero size are dropped, so LatestFrame keeps the previous valid
        // frame.
        if (args?.ImageData != null && args.Width > 0 && args.Height > 0)
            _latestFrame = args;
    }

    // ==================== 图像保存方法 ====================

    /// <inheritdoc />
    public Task<DetectorResult> SaveAsTiffAsync(ushort[] imageData, int width, int height, string filePath)
    {
        return Task.Run(() =>
        {
            try
            {
                if (imageData == null || imageData.Length == 0)
                    return DetectorResult.Failure("图像数据为空 | Image data is empty");

                if (width <= 0 || height <= 0)
                    return DetectorResult.Failure($"图像尺寸无效：{width}x{height} | Invalid image size: {width}x{height}");

                // 确保保存目录存在
                var directory = Path.GetDirectoryName(filePath);
                // A bare file name has an empty directory part, so nothing is created and the file
                // is written relative to the current working directory.
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                // 创建 BitmapSource
                int stride = width * 2;
                // Gray16 uses two bytes per pixel, so a 3072-pixel-wide image has a stride of 6144
                // bytes. If imageData holds fewer than width*height values, Create throws and the
                // catch returns a failure.
                var bSource = BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray16, null, imageData, stride);
                // Freezing makes the bitmap read-only so it can be encoded on this pool thread.
                bSource.Freeze();

                // 保存为 TIFF
                var encoder = new TiffBitmapEncoder();
                encoder.Compression = TiffCompressOption.None;
                encoder.Frames.Add(BitmapFrame.Create(bSource));

                // FileMode.Create overwrites any existing file at the same path.
                using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    encoder.Save(fileStream);
                }

                _logger?.Info("图像已保存：{FilePath}，分辨率：{Width}x{Height} | Image saved: {FilePath}, resolution: {Width}x{Height}", filePath, width, height);
                return DetectorResult.Success($"图像已保存 | Image saved: {filePath}");
            }
            catch (Exception ex)
            {
                var errorMsg = $"保存图像失败：{ex.Message} | Failed to save image: {ex.Message}";
                _logger?.Error(ex, errorMsg);
                return DetectorResult.Failure(errorMsg, ex);
            }
        });
    }

    /// <inheritdoc />
    public Task<DetectorResult> SaveAsTiffAsync(ushort[] imageData, int width, int height, string saveDirectory, string prefix, int frameNumber)
    {
        // Local time to the millisecond plus the frame number form the name, e.g. prefix Scan and
        // frame 7 give Scan_<yyyyMMdd_HHmmss_fff>_F7.tif; two saves of the same frame within one
        // millisecond would produce the same name.
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
        var fileName = $"{prefix}_{timestamp}_F{frameNumber}.tif";
        var filePath = Path.Combine(saveDirectory, fileName);

        return SaveAsTiffAsync(imageData, width, height, filePath);
    }

    /// <inheritdoc />
    public Task<DetectorResult> SaveLatestFrameAsync(string saveDirectory, string prefix)
    {
        // The field is read once so the null check and the save use the same frame even if a new
        // one arrives meanwhile.
        var frame = _latestFrame;
        if (frame?.ImageData == null)
        {
            return Task.FromResult(DetectorResult.Failure("无可用的图像数据 | No image data available"));
        }

        // Width and Height are cast to int to match the save overload's parameters.
        return SaveAsTiffAsync(frame.ImageData, (int)frame.Width, (int)frame.Height, saveDirectory, prefix, frame.FrameNumber);
    }

    /// <inheritdoc />
    public string GetDefaultSaveDirectory()
    {
        var config = _detectorService.GetCurrentConfig();
        if (config != null && !string.IsNullOrEmpty(config.SavePath))
        {
            return config.SavePath;
        }

        // Falls back to an Images folder under the application's base directory; that folder is
        // created only when a save runs.
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images");
    }
}
