/*
 * This view model drives a detector image window. Its commands pass connect, disconnect,
 * start/stop acquisition, single-frame and save requests to the detector and image services. The
 * connected, busy, acquiring and detector-status flags decide which commands are enabled. Captured
 * frames arrive through the event aggregator on a background thread, where they are stretched from
 * 16-bit to 8-bit grayscale and frozen, then handed to the UI dispatcher. An interlocked flag
 * drops new frames while one is still waiting to be shown. Status events arrive on the UI thread
 * and keep the acquiring and connected flags in step. The constructor subscribes to both events
 * and then copies the service's current state.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using MELVANOR.Hardware.Detector.Abstractions;
using MELVANOR.Hardware.Detector.Abstractions.Enums;
using MELVANOR.Hardware.Detector.Abstractions.Events;
using MELVANOR.Hardware.Detector.Config;
using MELVANOR.Hardware.Detector.Services;
using MELVANOR.Common.Logging.Interfaces;

namespace MELVANOR.Hardware.Detector.ViewModels
{
    /// <summary>
    /// 探测器图像窗口视图模型
    /// Detector Image Window View Model
    /// </summary>
    public class DetectorImageWindowViewModel : BindableBase
    {
        private readonly IDetectorService _detectorService;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Supplies LatestFrame, which both the save command's enable check and the save handler
        /// read.
        /// </summary>
        private readonly IImageService _imageSaveService;
        private readonly ILoggerService _logger;
        /// <summary>
        /// OnImageCaptured sets this from 0 to 1 with CompareExchange. It goes back to 0 only after
        /// the dispatcher has applied the frame, or when conversion fails. While it is 1, incoming
        /// frames are discarded.
        /// </summary>
        private int _isProcessingFrame = 0; // Atomic flag: 0=idle, 1=processing

        #region Fields

        private bool _isConnected;
        private DetectorStatus _detectorStatus = DetectorStatus.Uninitialized;
        private string _detectorModel = "--";
        private string _detectorResolution = "--";
        private string _detectorPixelSize = "--";
        private string _detectorType = "--";
        private BitmapSource _imageSource;
        private int _frameNumber;
        /// <summary>
        /// The disconnect handler puts this same text back after a successful service call.
        /// </summary>
        private string _imageInfo = "等待采集... | Waiting for acquisition...";
        private bool _isAcquiring;
        private bool _isBusy;
        private string _statusMessage = "";

        #endregion

        #region Properties

        /// <summary>
        /// 探测器是否已连接
        /// Detector is connected
        /// </summary>
        public bool IsConnected
        {
            get => _isConnected;
            private set
            {
                // Prism's SetProperty returns true only when the value actually changes, so
                // commands are re-checked and the derived properties are notified only on real
                // transitions.
                if (SetProperty(ref _isConnected, value))
                {
                    RaiseAllCommandsCanExecuteChanged();
                    // ConnectionStatusText and ConnectionStatusColor are computed from
                    // _isConnected and have no setters of their own, so they are only refreshed
                    // when notified here.
                    RaisePropertyChanged(nameof(ConnectionStatusText));
                    RaisePropertyChanged(nameof(ConnectionStatusColor));
                }
            }
        }

        /// <summary>
        /// 连接状态文本
        /// Connection status text
        /// </summary>
        public string ConnectionStatusText => _isConnected ? "已连接 | Connected" : "未连接 | Disconnected";

        /// <summary>
        /// 连接状态颜色
        /// Connection status color
        /// </summary>
        public Brush ConnectionStatusColor => _isConnected ? new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50)) : new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36));

        /// <summary>
        /// 探测器状态 | Detector status
        /// </summary>
        public DetectorStatus DetectorStatus
        {
            get => _detectorStatus;
            private set
            {
                // The start and single-frame commands require status Ready, so every status change
                // re-checks the commands.
                if (SetProperty(ref _detectorStatus, value))
                {
                    RaisePropertyChanged(nameof(DetectorStatusText));
                    RaiseAllCommandsCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// 探测器状态显示文本
        /// Detector status display text
        /// </summary>
        public string DetectorStatusText => _detectorStatus switch
        {
            DetectorStatus.Uninitialized => "未初始化 | Uninitialized",
            DetectorStatus.Initializing  => "初始化中 | Initializing",
            DetectorStatus.Ready         => "就绪 | Ready",
            DetectorStatus.Acquiring     => "采集中 | Acquiring",
            DetectorStatus.Correcting    => "校正中 | Correcting",
            DetectorStatus.Error         => "错误 | Error",
            _                            => "未知 | Unknown"
        };

        /// <summary>
        /// 探测器型号 | Detector model
        /// </summary>
        public string DetectorModel
        {
            get => _detectorModel;
            private set => SetProperty(ref _detectorModel, value);
        }

        /// <summary>
        /// 探测器分辨率 | Detector resolution
        /// </summary>
        public string DetectorResolution
        {
            get => _detectorResolution;
            private set => SetProperty(ref _detectorResolution, value);
        }

        /// <summary>
        /// 探测器像素大小 | Detector pixel size
        /// </summary>
        public string DetectorPixelSize
        {
            get => _detectorPixelSize;
            private set => SetProperty(ref _detectorPixelSize, value);
        }

        /// <summary>
        /// 探测器类型 | Detector type
        /// </summary>
        public string DetectorTypeText
        {
            get => _detectorType;
            private set => SetProperty(ref _detectorType, value);
        }

        /// <summary>
        /// 图像数据
        /// Image data
        /// </summary>
        public BitmapSource ImageSource
        {
            get => _imageSource;
            private set => SetProperty(ref _imageSource, value);
        }

        /// <summary>
        /// 帧号 | Frame number
        /// </summary>
        public int FrameNumber
        {
            get => _frameNumber;
            private set => SetProperty(ref _frameNumber, value);
        }

        /// <summary>
        /// 图像信息 | Image info
        /// </summary>
        public string ImageInfo
        {
            get => _imageInfo;
            private set => SetProperty(ref _imageInfo, value);
        }

        /// <summary>
        /// 是否正在连续采集
        /// Whether acquiring continuously
        /// </summary>
        public bool IsAcquiring
        {
            get => _isAcquiring;
            private set
            {
                // Acquisition state gates disconnect, start, stop and single frame, so a change
                // re-checks all commands.
                if (SetProperty(ref _isAcquiring, value))
                    RaiseAllCommandsCanExecuteChanged();
            }
        }

        /// <summary>
        /// 是否处于忙碌状态（操作进行中）
        /// Whether in busy state (operation in progress)
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                // Busy disables connect, disconnect, start and single frame. The stop and save
                // checks ignore it.
                if (SetProperty(ref _isBusy, value))
                    RaiseAllCommandsCanExecuteChanged();
            }
        }

        /// <summary>
        /// 状态消息 | Status message
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetProperty(ref _statusMessage, value);
        }

        #endregion

        #region Commands

        /// <summary>
        /// 连接命令 | Connect command
        /// </summary>
        public DelegateCommand ConnectCommand { get; }

        /// <summary>
        /// 断开命令 | Disconnect command
        /// </summary>
        public DelegateCommand DisconnectCommand { get; }

        /// <summary>
        /// 启动连续采集命令 | Start acquisition command
        /// </summary>
        public DelegateCommand StartAcquisitionCommand { get; }

        /// <summary>
        /// 停止采集命令 | Stop acquisition command
        /// </summary>
        public DelegateCommand StopAcquisitionCommand { get; }

        /// <summary>
        /// 单帧采集命令 | Single frame command
        /// </summary>
        public DelegateCommand SingleFrameCommand { get; }

        /// <summary>
        /// 保存图像命令 | Save image command
        /// </summary>
        public DelegateCommand SaveImageCommand { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// 构造函数 | Constructor
        /// </summary>
        public DetectorImageWindowViewModel(
            IDetectorService detectorService,
            IEventAggregator eventAggregator,
            IImageService imageSaveService,
            ILoggerService logger)
        {
            _detectorService   = detectorService   ?? throw new ArgumentNullException(nameof(detectorService));
            _eventAggregator   = eventAggregator   ?? throw new ArgumentNullException(nameof(eventAggregator));
            _imageSaveService  = imageSaveService  ?? throw new ArgumentNullException(nameof(imageSaveService));
            // The null check applies to the whole chain, so it throws when logger is null and also
            // when ForModule returns null. The stored logger is the module-scoped one, not the
            // injected instance.
            _logger            = logger?.ForModule<DetectorImageWindowViewModel>() ?? throw new ArgumentNullException(nameof(logger));

            // 初始化命令 | Initialize commands
            ConnectCommand         = new DelegateCommand(ExecuteConnectAsync,         CanExecuteConnect);
            // The async void handlers are passed as plain actions, and DelegateCommand does not
            // await them. Each handler therefore catches its own exceptions and resets its own
            // flags.
            DisconnectCommand      = new DelegateCommand(ExecuteDisconnectAsync,      CanExecuteDisconnect);
            StartAcquisitionCommand = new DelegateCommand(ExecuteStartAcquisitionAsync, CanExecuteStartAcquisition);
            StopAcquisitionCommand  = new DelegateCommand(ExecuteStopAcquisitionAsync,  CanExecuteStopAcquisition);
            SingleFrameCommand     = new DelegateCommand(ExecuteSingleFrameAsync,     CanExecuteSingleFrame);
            SaveImageCommand       = new DelegateCommand(ExecuteSaveImageAsync,       CanExecuteSaveImage);

            // 订阅事件 | Subscribe to events
            _eventAggregator.GetEvent<ImageCapturedEvent>().Subscribe(OnImageCaptured, ThreadOption.BackgroundThread);
            // Status events are delivered on the UI thread because the handler sets bound
            // properties and raises CanExecuteChanged directly. Image events use a background
            // thread so pixel conversion stays off the UI, which means OnImageCaptured must
            // dispatch its own results.
            _eventAggregator.GetEvent<StatusChangedEvent>().Subscribe(OnDetectorStatusChanged, ThreadOption.UIThread);

            // 初始化状态 | Initialize state
            SyncStatusFromService();
        }

        #endregion

        #region Command Can Execute

        /// <summary>
        /// For example, while connected, not busy, not acquiring and with status Ready, disconnect,
        /// start and single frame are enabled and connect is disabled. Stop needs only connected
        /// and acquiring, so it stays enabled even during a busy operation.
        /// </summary>
        private bool CanExecuteConnect()          => !_isBusy && !_isConnected;
        private bool CanExecuteDisconnect()       => !_isBusy && _isConnected && !_isAcquiring;
        private bool CanExecuteStartAcquisition() => !_isBusy && _isConnected && _detectorStatus == DetectorStatus.Ready && !_isAcquiring;
        private bool CanExecuteStopAcquisition()  => _isConnected && _isAcquiring;
        private bool CanExecuteSingleFrame()      => !_isBusy && _isConnected && _detectorStatus == DetectorStatus.Ready && !_isAcquiring;
        /// <summary>
        /// LatestFrame is read each time the command asks. The save button is re-checked only when
        /// RaiseAllCommandsCanExecuteChanged runs from one of the state setters.
        /// </summary>
        private bool CanExecuteSaveImage()        => _isConnected && _imageSaveService.LatestFrame != null;

        /// <summary>
        /// Called by the IsConnected, DetectorStatus, IsAcquiring and IsBusy setters whenever their
        /// values change.
        /// </summary>
        private void RaiseAllCommandsCanExecuteChanged()
        {
            ConnectCommand.RaiseCanExecuteChanged();
            DisconnectCommand.RaiseCanExecuteChanged();
            StartAcquisitionCommand.RaiseCanExecuteChanged();
            StopAcquisitionCommand.RaiseCanExecuteChanged();
            SingleFrameCommand.RaiseCanExecuteChanged();
            SaveImageCommand.RaiseCanExecuteChanged();
        }

        #endregion

        #region Command Handlers

        /// <summary>
        /// Busy is raised before any await, so the other gated commands are disabled for the whole
        /// sequence. The order is: initialise, mark connected, read the detector info, then apply
        /// saved parameters if any exist. The finally block clears busy on every path, including
        /// exceptions.
        /// </summary>
        private async void ExecuteConnectAsync()
        {
            _logger?.Info("开始连接探测器 | Connecting detector");
            IsBusy = true;
            StatusMessage = "正在连接探测器... | Connecting...";
            try
            {
                var result = await _detectorService.InitializeAsync();
                if (result.IsSuccess)
                {
                    IsConnected = true;
                    StatusMessage = "探测器连接成功，正在应用参数... | Detector connected, applying parameters...";
                    _logger?.Info("探测器连接成功 | Detector connected successfully");
                    
                    // 刷新探测器信息 | Refresh detector info
                    RefreshDetectorInfo();
                    
                    // 尝试读取已保存的参数并自动应用 | Try to load saved parameters and auto-apply
                    var saved = ConfigLoader.LoadSavedParameters();
                    // When no saved parameters are found, nothing is applied and the detector
                    // keeps whatever settings InitializeAsync left it with.
                    if (saved.HasValue)
                    {
                        var (binIdx, pga, fr, avgFrames) = saved.Value;
                        var applyResult = await _detectorService.ApplyParametersAsync(binIdx, pga, fr);
                        // A failed parameter apply leaves IsConnected true. Only the status
                        // message and the log level differ from the success case.
                        if (applyResult.IsSuccess)
                        {
                            StatusMessage = "探测器就绪 | Detector ready";
                            _logger?.Info("探测器参数已自动应用，Binning={Binning}，PGA={PGA}，帧率={FrameRate} | Detector parameters auto-applied", binIdx, pga, fr);
                        }
                        else
                        {
                            StatusMessage = "参数应用失败：" + applyResult.ErrorMessage;
                            _logger?.Warn("自动应用参数失败：{Message} | Auto apply parameters failed: {Message}", applyResult.ErrorMessage);
                        }
                    }
                    else
                    {
                        StatusMessage = "探测器就绪（使用默认参数）| Detector ready (default parameters)";
                        _logger?.Info("未找到持久化参数，使用默认配置 | No saved parameters found, using default config");
                    }
                }
                else
                {
                    // IsConnected stays false here, so once busy clears the connect command
                    // becomes available again for a retry.
                    StatusMessage = "连接失败：" + result.ErrorMessage;
                    _logger?.Error(result.Exception, "探测器连接失败：{Message} | Detector connection failed: {Message}", result.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "连接异常：" + ex.Message;
                _logger?.Error(ex, "探测器连接异常：{Message} | Detector connection exception: {Message}", ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async void ExecuteDisconnectAsync()
        {
            _logger?.Info("开始断开探测器 | Disconnecting detector");
            IsBusy = true;
            StatusMessage = "正在断开探测器... | Disconnecting...";
            try
            {
                // The local state is reset once the await returns, whatever the result. The window
                // shows disconnected even when the service reported an error, and only the message
                // tells the two cases apart.
                var result = await _detectorService.DisconnectAsync();
                IsConnected = false;
                IsAcquiring = false;
                ClearDetectorInfo();
                ImageInfo = "等待采集... | Waiting for acquisition...";
                
                if (result.IsSuccess)
                {
                    StatusMessage = "探测器已断开 | Detector disconnected";
                    _logger?.Info("探测器已断开 | Detector disconnected");
                }
                else
                {
                    StatusMessage = "断开时发生错误：" + result.ErrorMessage;
                    _logger?.Warn("断开探测器时发生错误：{Message} | Error during disconnect: {Message}", result.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                // The exception path clears the same connection, acquisition and info state as the
                // normal path, so the UI never stays marked as connected after a failed
                // disconnect.
                IsConnected = false;
                IsAcquiring = false;
                ClearDetectorInfo();
                StatusMessage = "断开异常：" + ex.Message;
                _logger?.Error(ex, "断开探测器异常：{Message} | Disconnect exception: {Message}", ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Busy is not used here. Setting IsAcquiring before the await immediately disables start,
        /// single frame and disconnect and enables stop. It is reverted on a failed result or an
        /// exception; after success it stays true, and status events keep it in step.
        /// </summary>
        private async void ExecuteStartAcquisitionAsync()
        {
            _logger?.Info("启动连续采集 | Starting continuous acquisition");
            IsAcquiring = true;
            StatusMessage = "采集中... | Acquiring...";
            try
            {
                var result = await _detectorService.StartAcquisitionAsync();
                if (!result.IsSuccess)
                {
                    IsAcquiring = false;
                    StatusMessage = "启动采集失败：" + result.ErrorMessage;
                    _logger?.Error(result.Exception, "启动采集失败：{Message} | Start acquisition failed: {Message}", result.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                IsAcquiring = false;
                StatusMessage = "启动采集异常：" + ex.Message;
                _logger?.Error(ex, "启动采集异常：{Message} | Start acquisition exception: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// IsAcquiring is cleared once StopAcquisitionAsync returns or throws, even when the result
        /// reports a failure.
        /// </summary>
        private async void ExecuteStopAcquisitionAsync()
        {
            _logger?.Info("停止采集 | Stopping acquisition");
            StatusMessage = "正在停止采集... | Stopping...";
            try
            {
                var result = await _detectorService.StopAcquisitionAsync();
                IsAcquiring = false;
                StatusMessage = result.IsSuccess ? "采集已停止 | Acquisition stopped" : "停止采集失败：" + result.ErrorMessage;
                if (!result.IsSuccess)
                    _logger?.Error(result.Exception, "停止采集失败：{Message} | Stop acquisition failed: {Message}", result.ErrorMessage);
            }
            catch (Exception ex)
            {
                IsAcquiring = false;
                StatusMessage = "停止采集异常：" + ex.Message;
                _logger?.Error(ex, "停止采集异常：{Message} | Stop acquisition exception: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Busy blocks the other gated commands until the service call returns. The result is used
        /// only for its success flag and message. ImageSource is set only by OnImageCaptured, so
        /// the picture appears only when an ImageCapturedEvent arrives.
        /// </summary>
        private async void ExecuteSingleFrameAsync()
        {
            _logger?.Info("单帧采集 | Single frame acquisition");
            IsBusy = true;
            StatusMessage = "单帧采集中... | Acquiring single frame...";
            try
            {
                var result = await _detectorService.AcquireSingleFrameAsync();
                StatusMessage = result.IsSuccess ? "单帧采集完成 | Single frame acquired" : "单帧采集失败：" + result.ErrorMessage;
                if (!result.IsSuccess)
                    _logger?.Error(result.Exception, "单帧采集失败：{Message} | Single frame failed: {Message}", result.ErrorMessage);
            }
            catch (Exception ex)
            {
                StatusMessage = "单帧采集异常：" + ex.Message;
                _logger?.Error(ex, "单帧采集异常：{Message} | Single frame exception: {Message}", ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// LatestFrame is checked again here because the enable state may have been computed before
        /// the frame changed. A frame object with no ImageData counts as nothing to save.
        /// </summary>
        private async void ExecuteSaveImageAsync()
        {
            var frame = _imageSaveService.LatestFrame;
            if (frame?.ImageData == null)
            {
                StatusMessage = "无可保存的图像 | No image to save";
                return;
            }
            _logger?.Info("保存图像，帧号：{FrameNumber} | Saving image, frame: {FrameNumber}", frame.FrameNumber);
            StatusMessage = "正在保存图像... | Saving image...";
            try
            {
                var saveDir = _imageSaveService.GetDefaultSaveDirectory();
                var result = await _imageSaveService.SaveLatestFrameAsync(saveDir, "IMG");
                // A failed result is only shown in the status message; the log records only
                // exceptions.
                StatusMessage = result.IsSuccess ? "图像已保存 | Image saved" : "保存失败：" + result.ErrorMessage;
            }
            catch (Exception ex)
            {
                StatusMessage = "保存异常：" + ex.Message;
                _logger?.Error(ex, "保存图像异常：{Message} | Save image exception: {Message}", ex.Message);
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// 图像采集完成事件处理（使用原子操作防止多线程竞争）
        /// Image captured event handler (atomic operation prevents multi-thread contention)
        /// </summary>
        private void OnImageCaptured(ImageCapturedEventArgs args)
        {
            // Frames with no data or a zero dimension are rejected before the flag is claimed, so
            // they never hold the flag.
            if (args?.ImageData == null || args.Width == 0 || args.Height == 0)
                return;

            // 使用 Interlocked.CompareExchange 原子操作，防止多线程并发访问
            // 如果已经在处理，则跳过这一帧 | Skip frame if already processing
            if (System.Threading.Interlocked.CompareExchange(ref _isProcessingFrame, 1, 0) != 0)
                return;

            // From here the flag is 1 and must return to 0 on every path. On success the reset is
            // left to the dispatcher callback, so at most one converted frame waits in the
            // dispatcher queue at a time.
            try
            {
                // 转换图像数据
                var bitmap = ConvertToBitmapSource(args.ImageData, (int)args.Width, (int)args.Height);
                // The bitmap is created on this background thread and used on the UI thread.
                // Freezing it makes it readable from other threads; an unfrozen WPF object belongs
                // to the thread that created it.
                bitmap.Freeze();

                // 保存图像信息
                var frameNumber = args.FrameNumber;
                // For example, a 2048×2048 frame numbered 17 gives "2048×2048  帧#17" followed by
                // the capture time as hours:minutes:seconds.milliseconds.
                var imageInfo   = $"{args.Width}×{args.Height}  帧#{args.FrameNumber}  {args.CaptureTime:HH:mm:ss.fff}";

                // BeginInvoke queues the update and returns at once, so this background handler
                // does not wait for the UI. The lambda uses the locals captured above rather than
                // reading args later.
                Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // The finally block resets the flag even if one of these setters, or a
                        // binding they notify, throws.
                        ImageSource  = bitmap;
                        FrameNumber  = frameNumber;
                        ImageInfo    = imageInfo;
                    }
                    finally
                    {
                        // UI线程处理完成后重置标志位
                        System.Threading.Interlocked.Exchange(ref _isProcessingFrame, 0);
                    }
                }));
            }
            catch (Exception ex)
            {
                // 转换失败时也要重置标志位
                System.Threading.Interlocked.Exchange(ref _isProcessingFrame, 0);
                // This catch covers failures in conversion, freezing or queuing the update. Those
                // frames are not shown and the next frame can be processed.
                _logger?.Error(ex, "图像转换失败：{Message} | Image conversion failed: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// 探测器状态变更事件处理
        /// Detector status change event handler
        /// </summary>
        private void OnDetectorStatusChanged(DetectorStatus status)
        {
            // The status is set first, so its setter re-checks the commands before the acquiring
            // flag is adjusted.
            DetectorStatus = status;

            // Acquiring sets the flag, and Ready or Error clears it. Initializing, Correcting and
            // any other value leave it unchanged.
            if (status == DetectorStatus.Acquiring)
                IsAcquiring = true;
            else if (status == DetectorStatus.Ready || status == DetectorStatus.Error)
                IsAcquiring = false;

            // A drop back to Uninitialized is treated as a lost connection, which clears the
            // connected flag and the info fields without going through the disconnect command.
            if (status == DetectorStatus.Uninitialized)
            {
                IsConnected = false;
                ClearDetectorInfo();
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Runs once from the constructor, so a window created after the detector was connected
        /// elsewhere starts with the right flags and info.
        /// </summary>
        private void SyncStatusFromService()
        {
            IsConnected = _detectorService.IsConnected;
            DetectorStatus = _detectorService.Status;
            if (IsConnected)
                RefreshDetectorInfo();
        }

        private void RefreshDetectorInfo()
        {
            try
            {
                // A null info object returns early and leaves the previous values in place.
                var info = _detectorService.GetInfo();
                if (info == null) return;
                DetectorModel     = string.IsNullOrEmpty(info.Model) ? "--" : info.Model;
                // Both dimensions must be positive; a 3072 by 3072 sensor is shown as "3072×3072",
                // otherwise "--".
                DetectorResolution = info.MaxWidth > 0 && info.MaxHeight > 0
                    ? $"{info.MaxWidth}×{info.MaxHeight}" : "--";
                // F3 gives three decimals, so a pixel size of 0.1 is shown as "0.100 mm". Zero or
                // negative values show "--".
                DetectorPixelSize = info.PixelSize > 0 ? $"{info.PixelSize:F3} mm" : "--";
                // Type is nullable; a null value shows "--" instead of an empty string.
                DetectorTypeText  = _detectorService.Type?.ToString() ?? "--";
            }
            catch (Exception ex)
            {
                // A failure is only logged as a warning, and the fields keep whatever values they
                // held before.
                _logger?.Warn("获取探测器信息失败：{Message} | Failed to get detector info: {Message}", ex.Message);
            }
        }

        private void ClearDetectorInfo()
        {
            DetectorModel     = "--";
            DetectorResolution = "--";
            DetectorPixelSize  = "--";
            DetectorTypeText   = "--";
        }

        /// <summary>
        /// 16位数据转BitmapSource（灰度映射）
        /// Convert 16-bit data to BitmapSource (grayscale mapping)
        /// </summary>
        private static BitmapSource ConvertToBitmapSource(ushort[] data, int width, int height)
        {
            // The first pass finds the smallest and largest sample. The second pass maps that
            // range linearly onto 0 to 255, so each frame is stretched to full contrast on its
            // own.
            ushort min = ushort.MaxValue, max = 0;
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] < min) min = data[i];
                if (data[i] > max) max = data[i];
            }
            // Example: min 1000 and max 5000 give a range of 4000 and a scale of 0.06375. A sample
            // of 3000 becomes 2000 × 0.06375 = 127.5, which the byte cast truncates to 127.
            double range = max - min;
            // In a flat frame max equals min, so the range would be 0. Forcing it to 1 avoids a
            // division by zero and maps every pixel to black.
            if (range < 1) range = 1;
            double scale = 255.0 / range;

            var pixels = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                double val = (data[i] - min) * scale;
                // Since every sample is at least min, val is never negative. The upper clamp
                // guards against values above 255, and the cast truncates rather than rounds.
                pixels[i] = val > 255 ? (byte)255 : (byte)val;
            }

            // Gray8 stores one byte per pixel, so a row of the 8-bit buffer is exactly width bytes
            // with no padding. The buffer is expected to hold width times height samples.
            int stride = width;
            // Created at 96 DPI, so one image pixel corresponds to one WPF device-independent
            // unit; no palette is needed for Gray8.
            return BitmapSource.Create(width, height, 96, 96,
                PixelFormats.Gray8, null, pixels, stride);
        }

        #endregion
    }
}
