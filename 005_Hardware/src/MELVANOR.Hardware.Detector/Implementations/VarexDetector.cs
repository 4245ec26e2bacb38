using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using MELVANOR.Hardware.Detector.Abstractions;
using MELVANOR.Hardware.Detector.Abstractions.Enums;
using MELVANOR.Hardware.Detector.Abstractions.Events;
using MELVANOR.Hardware.Detector.Config;
using Prism.Events;

namespace MELVANOR.Hardware.Detector.Implementations
{
    /// <summary>
    /// Varex 探测器（基于 XISL SDK）| Varex detector (over the XISL SDK)
    /// 帧在 EndFrame 回调中从目标缓冲区取出并发布；暗场/增益/坏像素校正数据保存在本对象中，用于之后的采集
    /// Frames are taken from the destination buffer in the EndFrame callback and published; the offset/gain/pixel maps
    /// are kept here and used by later acquisitions
    /// </summary>
    public class VarexDetector : AreaDetectorBase, IVarexDetector
    {
        /// <summary>
        /// 66667 µs is one frame period at about 15 fps, the same fallback as
        /// DetectorConfig.GetMaxFrameRate.
        /// </summary>
        private const uint DefaultExposureUs = 66667;   // 约 15 fps | about 15 fps
        /// <summary>
        /// Extra milliseconds allowed for an acquisition to end. It is also the whole wait after an
        /// Abort.
        /// </summary>
        private const uint WaitMarginMs = 5000;

        private readonly DetectorConfig _config;

        // 回调委托保存在字段中，防止被 GC 回收 | Callback delegates kept in fields so the GC does not collect them
        private readonly XISLApi.EndFrameCallback _endFrameCallback;
        private readonly XISLApi.EndAcqCallback _endAcqCallback;

        /// <summary>
        /// Stays IntPtr.Zero until DoDetInit succeeds, and the public setters use that to refuse
        /// work before initialization.
        /// </summary>
        private IntPtr _hAcqDesc;
        private IntPtr _hEndAcqEvent;
        private uint _rows, _cols, _maxRows, _maxCols;

        // 固定内存数组，地址交给 XISL | Pinned arrays whose addresses are handed to XISL
        private ushort[]? _frameBuffer;
        private ushort[]? _offsetMap;
        private uint[]? _gainMap;
        private int[]? _pixelCorrList;

        /// <summary>
        /// Volatile because it is set on the caller's thread and read in OnEndFrame on the XISL
        /// callback thread.
        /// </summary>
        private volatile bool _publishFrames;
        private bool _continuousRunning;
        private int _frameNumber;

        private BinningMode _binningMode = BinningMode.Bin1x1;
        private GainMode _gainMode = GainMode.Low;
        private uint _exposureUs = DefaultExposureUs;
        private (uint x, uint y, uint width, uint height) _roi;

        /// <summary>
        /// 探测器类型 | Detector type
        /// </summary>
        public override DetectorType Type => DetectorType.Varex;

        /// <summary>
        /// 构造函数 | Constructor
        /// </summary>
        /// <param name="config">探测器配置 | Detector configuration</param>
        /// <param name="eventAggregator">事件聚合器 | Event aggregator</param>
        public VarexDetector(DetectorConfig config, IEventAggregator eventAggregator)
            : base(eventAggregator)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _endFrameCallback = OnEndFrame;
            _endAcqCallback = OnEndAcq;
        }

        #region 采集与校正 | Acquisition and corrections

        /// <summary>
        /// 初始化：DoDetInit → 读取尺寸并定义目标缓冲区 → 回调 → 内部定时器同步
        /// Initialize: DoDetInit → read size and define the destination buffer → callbacks → internal timer sync
        /// </summary>
        protected override Task<DetectorResult> InitializeInternalAsync(CancellationToken cancellationToken) => Task.Run(() =>
        {
            var ret = (XISLApi.HIS_RETURN)XISLApi.DoDetInit(ref _hAcqDesc);
            // DoDetInit can report success without giving a handle. That case is reported as
            // HIS_ERROR_NOCAMERA.
            if (ret != XISLApi.HIS_RETURN.HIS_ALL_OK || _hAcqDesc == IntPtr.Zero)
                return Error("DoDetInit", ret == XISLApi.HIS_RETURN.HIS_ALL_OK ? XISLApi.HIS_RETURN.HIS_ERROR_NOCAMERA : ret)!;

            // 以 1×1 读取传感器完整尺寸 | Read the full sensor size at 1×1
            var error = Error("Acquisition_SetCameraBinningMode", XISLApi.Acquisition_SetCameraBinningMode(_hAcqDesc, ToXislBinning(BinningMode.Bin1x1)))
                        ?? DefineBuffer();
            if (error != null) return error;
            // Read right after switching to 1×1, so these hold the full sensor size whatever
            // binning is chosen later.
            _maxRows = _rows;
            _maxCols = _cols;

            // Auto-reset and initially unsignalled, so each successful wait consumes exactly one
            // end-of-acquisition signal.
            _hEndAcqEvent = XISLApi.CreateEvent(IntPtr.Zero, false, false, null);
            if (_hEndAcqEvent == IntPtr.Zero)
                return DetectorResult.Failure("创建采集结束事件失败 | Failed to create end-of-acquisition event");

            // Callbacks are registered only after the event exists, because OnEndAcq signals it.
            // The timer sync call writes the cycle the detector accepted back into _exposureUs.
            return Error("Acquisition_SetCallbacksAndMessages", XISLApi.Acquisition_SetCallbacksAndMessages(_hAcqDesc, IntPtr.Zero, 0, 0, _endFrameCallback, _endAcqCallback))
                   ?? Error("Acquisition_SetFrameSyncMode", XISLApi.Acquisition_SetFrameSyncMode(_hAcqDesc, XISLApi.HIS_SYNCMODE_INTERNAL_TIMER))
                   ?? Error("Acquisition_SetTimerSync", XISLApi.Acquisition_SetTimerSync(_hAcqDesc, ref _exposureUs))
                   ?? Error("Acquisition_SetCameraGain", XISLApi.Acquisition_SetCameraGain(_hAcqDesc, (uint)_gainMode))
                   ?? DetectorResult.Success($"Varex 探测器初始化成功，{_cols}×{_rows} | Varex detector initialized, {_cols}×{_rows}");
        }, cancellationToken);

        /// <summary>
        /// 连续采集（单帧缓冲循环写入，直到 Abort）| Continuous acquisition (one-frame buffer, until Abort)
        /// </summary>
        protected override Task<DetectorResult> StartAcquisitionInternalAsync(CancellationToken cancellationToken)
        {
            // Set before starting so the first frames are not dropped, then reset to whether the
            // start succeeded.
            _publishFrames = true;
            // Whatever offset, gain and pixel maps exist at start are applied. A null map is
            // passed as a zero address.
            var error = Error("Acquisition_Acquire_Image", XISLApi.Acquisition_Acquire_Image(_hAcqDesc, 1, 0,
                XISLApi.HIS_SEQ_CONTINUOUS | XISLApi.HIS_SEQ_ONE_BUFFER, Addr(_offsetMap), Addr(_gainMap), Addr(_pixelCorrList)));
            _continuousRunning = error == null;
            _publishFrames = _continuousRunning;
            return Task.FromResult(error ?? DetectorResult.Success("连续采集已启动 | Continuous acquisition started"));
        }

        /// <summary>
        /// 停止采集：Abort 后等待采集结束事件 | Stop: Abort, then wait for the end-of-acquisition event
        /// </summary>
        protected override async Task<DetectorResult> StopAcquisitionInternalAsync(CancellationToken cancellationToken)
        {
            if (!_continuousRunning)
                return DetectorResult.Success("采集未在运行 | Acquisition not running");

            var error = Error("Acquisition_Abort", XISLApi.Acquisition_Abort(_hAcqDesc));
            if (error != null) return error;

            // Waits for OnEndAcq to set the event. After a timeout the running flags are still
            // cleared and a Failure is returned.
            bool ended = await Task.Run(() => XISLApi.WaitForSingleObject(_hEndAcqEvent, WaitMarginMs) == XISLApi.WAIT_OBJECT_0);
            _continuousRunning = false;
            _publishFrames = false;
            return ended
                ? DetectorResult.Success("采集已停止 | Acquisition stopped")
                : DetectorResult.Failure("等待采集结束超时 | Timed out waiting for the acquisition to end");
        }

        /// <summary>
        /// 单帧采集 | Single frame acquisition
        /// </summary>
        protected override async Task<DetectorResult> AcquireSingleFrameInternalAsync(CancellationToken cancellationToken)
        {
            _publishFrames = true;
            try
            {
                return await RunSequenceAsync("Acquisition_Acquire_Image", 1, cancellationToken,
                           () => XISLApi.Acquisition_Acquire_Image(_hAcqDesc, 1, 0, XISLApi.HIS_SEQ_ONE_BUFFER,
                               Addr(_offsetMap), Addr(_gainMap), Addr(_pixelCorrList)))
                       ?? DetectorResult.Success("单帧采集完成 | Single frame acquired");
            }
            finally
            {
                // Cleared even on failure or cancellation, so continuous frames are not published
                // by accident afterwards.
                _publishFrames = false;
            }
        }

        /// <summary>
        /// 暗场校正：采集并平均暗场帧，得到偏置图 | Dark correction: average dark frames into the offset map
        /// </summary>
        protected override async Task<DetectorResult> DarkCorrectionInternalAsync(int frameCount, CancellationToken cancellationToken)
        {
            // A new pinned buffer is used, so a failed or cancelled run leaves the previous offset
            // map in place.
            var offset = GC.AllocateArray<ushort>((int)(_rows * _cols), pinned: true);
            var error = await RunSequenceAsync("Acquisition_Acquire_OffsetImage", frameCount, cancellationToken,
                () => XISLApi.Acquisition_Acquire_OffsetImage(_hAcqDesc, Addr(offset), _rows, _cols, (uint)frameCount));
            if (error != null) return error;

            _offsetMap = offset;
            return DetectorResult.Success($"暗场校正完成，帧数：{frameCount} | Dark correction completed, frames: {frameCount}");
        }

        /// <summary>
        /// 增益（亮场）校正：需先完成暗场校正 | Gain (flat) correction: requires the dark correction first
        /// </summary>
        protected override async Task<DetectorResult> GainCorrectionInternalAsync(int frameCount, CancellationToken cancellationToken)
        {
            if (_offsetMap == null)
                return DetectorResult.Failure("请先执行暗场校正 | Dark correction required before gain correction");

            // The current offset map is passed in, so a gain map belongs to the offset map that
            // existed when it was taken.
            var gain = GC.AllocateArray<uint>((int)(_rows * _cols), pinned: true);
            var error = await RunSequenceAsync("Acquisition_Acquire_GainImage", frameCount, cancellationToken,
                () => XISLApi.Acquisition_Acquire_GainImage(_hAcqDesc, Addr(_offsetMap), Addr(gain), _rows, _cols, (uint)frameCount));
            if (error != null) return error;

            _gainMap = gain;
            return DetectorResult.Success($"增益校正完成，帧数：{frameCount} | Gain correction completed, frames: {frameCount}");
        }

        /// <summary>
        /// 自动校正：依次执行暗场、增益、坏像素校正 | Auto correction: dark, gain and bad pixel in turn
        /// </summary>
        protected override async Task<DetectorResult> AutoCorrectionInternalAsync(int frameCount, CancellationToken cancellationToken)
        {
            // The order matters: the gain step needs the offset map, and the bad-pixel step reads
            // both maps.
            var result = await DarkCorrectionInternalAsync(frameCount, cancellationToken);
            if (!result.IsSuccess) return result;
            result = await GainCorrectionInternalAsync(frameCount, cancellationToken);
            if (!result.IsSuccess) return result;
            return await BadPixelCorrectionInternalAsync(cancellationToken);
        }

        /// <summary>
        /// 坏像素校正：由偏置图（热像素）和增益图（死像素/响应异常）标记坏像素，生成 XISL 像素校正表
        /// Bad pixel correction: mark hot pixels from the offset map and dead/abnormal pixels from the gain map,
        /// then build the XISL pixel correction list
        /// </summary>
        protected override Task<DetectorResult> BadPixelCorrectionInternalAsync(CancellationToken cancellationToken)
        {
            // Both maps are read into locals once, so the marking loop works on one consistent
            // pair.
            var offset = _offsetMap;
            if (offset == null)
                return Task.FromResult(DetectorResult.Failure("请先执行暗场校正 | Dark correction required before bad pixel correction"));

            var gain = _gainMap;
            // As an example, a mean of 1000 marks every pixel whose offset is above 2000 as hot.
            double meanOffset = offset.Average(v => (double)v);
            var marks = GC.AllocateArray<ushort>(offset.Length, pinned: true);
            int count = 0;
            for (int i = 0; i < offset.Length; i++)
            {
                bool hot = offset[i] > 2 * meanOffset;
                // The gain map is optional. When present, a pixel is marked if its value is 0,
                // above 262144 (4<<16) or below 16384 ((1<<16)/4).
                bool abnormal = gain != null && (gain[i] == 0 || gain[i] > 4u << 16 || gain[i] < (1u << 16) / 4);
                if (hot || abnormal)
                {
                    marks[i] = 1;
                    count++;
                }
            }

            // The first call passes no list and only reports the size in bytes it needs. The
            // second call fills the list.
            int size = 0;
            var error = Error("Acquisition_CreatePixelMap", XISLApi.Acquisition_CreatePixelMap(Addr(marks), (int)_rows, (int)_cols, IntPtr.Zero, ref size));
            if (error != null) return Task.FromResult(error);
            // At least one element is kept so the array always has an element 0 whose address can
            // be passed.
            var list = GC.AllocateArray<int>(Math.Max(1, size / sizeof(int)), pinned: true);
            error = Error("Acquisition_CreatePixelMap", XISLApi.Acquisition_CreatePixelMap(Addr(marks), (int)_rows, (int)_cols, Addr(list), ref size));
            if (error != null) return Task.FromResult(error);

            _pixelCorrList = list;
            return Task.FromResult(DetectorResult.Success($"坏像素校正完成，坏像素数：{count} | Bad pixel correction completed, bad pixels: {count}"));
        }

        #endregion

        #region IVarexDetector

        /// <inheritdoc />
        public Task<DetectorResult> SetBinningModeAsync(BinningMode mode)
        {
            if (_hAcqDesc == IntPtr.Zero)
                return Task.FromResult(DetectorResult.Failure("探测器未初始化 | Detector not initialized"));
            if (Status == DetectorStatus.Acquiring)
                return Task.FromResult(DetectorResult.Failure("采集中不能修改 Binning | Cannot change binning while acquiring"));
            if (mode == _binningMode)
                return Task.FromResult(DetectorResult.Success());

            // _binningMode changes only after the binning and the new buffer are both accepted.
            var error = Error("Acquisition_SetCameraBinningMode", XISLApi.Acquisition_SetCameraBinningMode(_hAcqDesc, ToXislBinning(mode)))
                        ?? DefineBuffer();
            if (error != null) return Task.FromResult(error);
            _binningMode = mode;
            return Task.FromResult(DetectorResult.Success($"Binning 已设置为 {mode} | Binning set to {mode}"));
        }

        /// <inheritdoc />
        public BinningMode GetBinningMode() => _binningMode;

        /// <summary>
        /// 设置增益：值直接作为 XISL 增益档位下发（服务层传入的是 PGA 值）
        /// Set gain: the value is sent as the XISL gain step (the service hands in the PGA value)
        /// </summary>
        public Task<DetectorResult> SetGainModeAsync(GainMode mode)
        {
            if (_hAcqDesc == IntPtr.Zero)
                return Task.FromResult(DetectorResult.Failure("探测器未初始化 | Detector not initialized"));
            // The enum value is sent unchanged, so any integer cast to GainMode reaches XISL.
            var error = Error("Acquisition_SetCameraGain", XISLApi.Acquisition_SetCameraGain(_hAcqDesc, (uint)mode));
            if (error == null) _gainMode = mode;
            return Task.FromResult(error ?? DetectorResult.Success($"增益已设置为 {(int)mode} | Gain set to {(int)mode}"));
        }

        /// <inheritdoc />
        public GainMode GetGainMode() => _gainMode;

        /// <summary>
        /// 设置帧周期：唯一的调用方（DetectorService.ApplyParametersAsync）传入微秒，XISL 的 SetTimerSync 也以微秒计，
        /// 探测器回写实际周期
        /// Set the frame cycle: the only caller (DetectorService.ApplyParametersAsync) hands in microseconds, which is what
        /// XISL's SetTimerSync takes; the detector writes back the cycle it uses
        /// </summary>
        public Task<DetectorResult> SetExposureTimeAsync(uint milliseconds)
        {
            if (_hAcqDesc == IntPtr.Zero)
                return Task.FromResult(DetectorResult.Failure("探测器未初始化 | Detector not initialized"));
            uint cycleUs = milliseconds;
            var error = Error("Acquisition_SetTimerSync", XISLApi.Acquisition_SetTimerSync(_hAcqDesc, ref cycleUs));
            // The value written back by XISL is stored, not the one requested.
            if (error == null) _exposureUs = cycleUs;
            return Task.FromResult(error ?? DetectorResult.Success($"帧周期已设置为 {cycleUs} μs | Frame cycle set to {cycleUs} μs"));
        }

        /// <inheritdoc />
        public uint GetExposureTime() => _exposureUs;

        /// <summary>
        /// 设置 ROI：发布的帧裁剪到该区域 | Set ROI: published frames are cropped to it
        /// </summary>
        public Task<DetectorResult> SetROIAsync(uint x, uint y, uint width, uint height)
        {
            // The sums are done in ulong so a large x or y cannot wrap around. For example,
            // 4000000000 + 500000000 would overflow uint.
            if (width == 0 || height == 0 || (ulong)x + width > _cols || (ulong)y + height > _rows)
                return Task.FromResult(DetectorResult.Failure($"ROI 超出图像范围 {_cols}×{_rows} | ROI outside the image {_cols}×{_rows}"));
            // The ROI only crops published frames. DefineBuffer resets it to the full frame on
            // every size change.
            _roi = (x, y, width, height);
            return Task.FromResult(DetectorResult.Success());
        }

        /// <inheritdoc />
        public (uint x, uint y, uint width, uint height) GetROI() => _roi;

        #endregion

        /// <summary>
        /// 获取探测器信息（像素尺寸取 1×1 规格，单位 mm，与界面显示一致）
        /// Get detector information (pixel size from the 1×1 spec, in mm as the window shows it)
        /// </summary>
        public override DetectorInfo GetInfo()
        {
            return new DetectorInfo
            {
                Type = DetectorType.Varex,
                Model = _config.Model,
                MaxWidth = _maxCols,
                MaxHeight = _maxRows,
                PixelSize = _config.GetImageSpec(0)?.PixelX ?? 0,
                BitDepth = 16
            };
        }

        #region 私有方法 | Private methods

        /// <summary>
        /// 读取当前帧尺寸，分配并定义一帧目标缓冲区；尺寸变化时旧校正数据失效
        /// Read the current frame size, allocate and define a one-frame destination buffer; maps of another size are dropped
        /// </summary>
        private DetectorResult? DefineBuffer()
        {
            var error = Error("Acquisition_GetConfiguration", XISLApi.Acquisition_GetConfiguration(_hAcqDesc,
                out _, out uint rows, out uint cols, out _, out _, out _, out _, out _, out _, out _));
            if (error != null) return error;

            _rows = rows;
            _cols = cols;
            // The old ROI may not fit the new size, so it is reset to the full frame.
            _roi = (0, 0, cols, rows);
            // The arrays are pinned because XISL keeps their addresses, and
            // UnsafeAddrOfPinnedArrayElement needs a fixed array.
            _frameBuffer = GC.AllocateArray<ushort>((int)(rows * cols), pinned: true);
            // Correction maps must match the frame size in pixels. Maps of another size are all
            // dropped together, since the gain and pixel maps derive from the offset map.
            if (_offsetMap != null && _offsetMap.Length != _frameBuffer.Length)
            {
                _offsetMap = null;
                _gainMap = null;
                _pixelCorrList = null;
            }
            return Error("Acquisition_DefineDestBuffers", XISLApi.Acquisition_DefineDestBuffers(_hAcqDesc, Addr(_frameBuffer), 1, rows, cols));
        }

        /// <summary>
        /// 启动一段有限帧的采集并等待采集结束事件；取消时 Abort
        /// Start a finite sequence and wait for the end-of-acquisition event; Abort on cancellation
        /// </summary>
        private async Task<DetectorResult?> RunSequenceAsync(string function, int frames, CancellationToken cancellationToken, Func<XISLApi.HIS_RETURN> start)
        {
            var error = Error(function, start());
            if (error != null) return error;

            // The timeout is in ms. For example, 66667 µs gives 66+1 = 67 ms per frame, so 10
            // frames give 670 + 5000 = 5670 ms. The cap stays below uint.MaxValue, which
            // WaitForSingleObject treats as an endless wait.
            uint timeout = (uint)Math.Min(uint.MaxValue - 1, (ulong)frames * (_exposureUs / 1000 + 1) + WaitMarginMs);
            bool ended;
            // Cancelling aborts the sequence, which lets the wait below end through the
            // end-of-acquisition event.
            using (cancellationToken.Register(() => XISLApi.Acquisition_Abort(_hAcqDesc)))
            {
                ended = await Task.Run(() => XISLApi.WaitForSingleObject(_hEndAcqEvent, timeout) == XISLApi.WAIT_OBJECT_0);
            }
            // Cancellation is checked before the timeout, so a cancelled run reports cancellation
            // even if the wait also timed out.
            if (cancellationToken.IsCancellationRequested)
                return DetectorResult.Failure("操作已取消 | Operation cancelled");
            if (!ended)
            {
                // 中止并取走其结束信号，避免影响下一次等待 | Abort and consume its end signal so the next wait is not affected
                XISLApi.Acquisition_Abort(_hAcqDesc);
                XISLApi.WaitForSingleObject(_hEndAcqEvent, WaitMarginMs);
                return DetectorResult.Failure($"{function} 等待采集结束超时 | {function} timed out");
            }
            return null;
        }

        /// <summary>
        /// EndFrame 回调：从目标缓冲区复制当前帧（按 ROI 裁剪）并发布
        /// EndFrame callback: copy the current frame from the destination buffer (cropped to the ROI) and publish it
        /// </summary>
        private void OnEndFrame(IntPtr hAcqDesc)
        {
            // A local copy, so a buffer swapped by DefineBuffer during this callback does not
            // change what is read.
            var buffer = _frameBuffer;
            if (!_publishFrames || buffer == null)
                return;

            try
            {
                XISLApi.Acquisition_GetActFrame(hAcqDesc, out uint actFrame, out _);
                long frameStart = (long)(actFrame > 0 ? actFrame - 1 : 0) * _rows * _cols;
                var (x, y, width, height) = _roi;
                // The copy is made row by row to crop the frame to the ROI. The published array is
                // new each time and does not alias the XISL buffer.
                var data = new ushort[width * height];
                for (uint row = 0; row < height; row++)
                    Array.Copy(buffer, frameStart + (long)(y + row) * _cols + x, data, (long)row * width, width);

                PublishImageCaptured(new ImageCapturedEventArgs
                {
                    ImageData = data,
                    Width = width,
                    Height = height,
                    FrameNumber = Interlocked.Increment(ref _frameNumber),
                    SavePath = _config.SavePath,
                    ExposureTime = _exposureUs / 1000,
                    CaptureTime = DateTime.Now
                });
            }
            catch (Exception ex)
            {
                PublishError(DetectorResult.Failure($"帧处理异常 | Frame handling exception: {ex.Message}", ex));
            }
        }

        /// <summary>
        /// EndAcq 回调：通知等待方采集已结束 | EndAcq callback: signal the waiter that the acquisition ended
        /// </summary>
        private void OnEndAcq(IntPtr hAcqDesc)
        {
            XISLApi.SetEvent(_hEndAcqEvent);
        }

        /// <summary>
        /// Modes not listed here map to 0.
        /// </summary>
        private static uint ToXislBinning(BinningMode mode) => mode switch
        {
            BinningMode.Bin1x1 => 1,
            BinningMode.Bin2x2 => 2,
            BinningMode.Bin4x4 => 3,
            _ => 0
        };

        private static IntPtr Addr(Array? pinned) =>
            pinned == null ? IntPtr.Zero : Marshal.UnsafeAddrOfPinnedArrayElement(pinned, 0);

        /// <summary>
        /// The XISL return code travels with the Failure as its error code.
        /// </summary>
        private static DetectorResult? Error(string function, XISLApi.HIS_RETURN ret) =>
            ret == XISLApi.HIS_RETURN.HIS_ALL_OK
                ? null
                : DetectorResult.Failure($"{function} 失败：{ret} | {function} failed: {ret}", null, (int)ret);

        #endregion

        /// <summary>
        /// 释放资源：停止采集，关闭 XISL，释放事件 | Dispose: stop acquisition, close XISL, release the event
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (_hAcqDesc != IntPtr.Zero)
                {
                    // Only a continuous run needs an Abort. Finite sequences end on their own or
                    // are aborted in RunSequenceAsync.
                    if (_continuousRunning)
                        XISLApi.Acquisition_Abort(_hAcqDesc);
                    XISLApi.Acquisition_CloseAll();
                    _hAcqDesc = IntPtr.Zero;
                    _continuousRunning = false;
                }
                // The event is closed after XISL is shut down, so the EndAcq callback can no
                // longer signal a closed handle.
                if (_hEndAcqEvent != IntPtr.Zero)
                {
                    XISLApi.CloseHandle(_hEndAcqEvent);
                    _hEndAcqEvent = IntPtr.Zero;
                }
            }
            base.Dispose(disposing);
        }
    }
}
