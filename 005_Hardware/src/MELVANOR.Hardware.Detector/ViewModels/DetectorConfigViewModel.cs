/*
 * Exposes the detector's acquisition settings (binning index, PGA, frame rate, frame averaging)
 * for binding, and runs dark, light and bad-pixel correction and parameter apply through the
 * detector service. At construction it reads the service's config to fill the option lists,
 * restores persisted values through ConfigLoader, and subscribes to status events on the UI thread
 * so that connection and lock state follow the detector. Frame rate is clamped to at least 0.1 and
 * at most a per-binning maximum whenever it is set or the binning changes. Every command needs a
 * connected, idle, unlocked detector. Light correction also needs a finished dark correction whose
 * recorded binning, PGA and frame rate still match the current selection. A successful apply or
 * dark correction persists the parameters through SaveParameters.
 */
using System.Collections.ObjectModel;
using MELVANOR.Common.GeneralForm.Views;
using MELVANOR.Common.Logging.Interfaces;
using MELVANOR.Hardware.Detector.Abstractions;
using MELVANOR.Hardware.Detector.Abstractions.Enums;
using MELVANOR.Hardware.Detector.Abstractions.Events;
using MELVANOR.Hardware.Detector.Config;
using MELVANOR.Hardware.Detector.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace MELVANOR.Hardware.Detector.ViewModels
{
    /// <summary>
    /// 探测器配置ViewModel | Detector config view model
    /// </summary>
    public class DetectorConfigViewModel : BindableBase
    {
        /// <summary>
        /// Supplies the config, the initial connection state and every hardware call; the
        /// constructor rejects null.
        /// </summary>
        private readonly IDetectorService _detectorService;
        /// <summary>
        /// Used only to subscribe to StatusChangedEvent in the constructor.
        /// </summary>
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Logger scoped to this view model through ForModule; the constructor throws if it cannot
        /// be obtained.
        /// </summary>
        private readonly ILoggerService _logger;

        // 配置 | Config
        private DetectorConfig _config;

        #region 连接状态 | Connection State

        /// <summary>
        /// Read directly by the command predicates and IsParametersEditable, so changes must go
        /// through IsConnected to notify them.
        /// </summary>
        private bool _isConnected;

        /// <summary>
        /// 是否已连接 | Whether connected
        /// </summary>
        public bool IsConnected
        {
            get => _isConnected;
            private set
            {
                // Commands are re-queried only on a real change, so repeated status events with
                // the same connected state cause no refresh.
                if (SetProperty(ref _isConnected, value))
                    RaiseAllCommandsCanExecuteChanged();
            }
        }

        #endregion

        #region 参数配置 | Parameter Config

        /// <summary>PGA 可选项 | PGA options</summary>
        public ObservableCollection<int> PgaItems { get; } = new ObservableCollection<int>();

        /// <summary>
        /// The setter accepts any int; LoadOptionsFromConfig keeps a restored value only if it is
        /// in PgaItems, otherwise it takes the first item.
        /// </summary>
        private int _selectedPga;

        /// <summary>
        /// 选中的 PGA 值 | Selected PGA value
        /// </summary>
        public int SelectedPga
        {
            get => _selectedPga;
            // Changing PGA after a dark correction makes the next light correction fail the
            // consistency check.
            set => SetProperty(ref _selectedPga, value);
        }

        /// <summary>Binning 可选项（含索引） | Binning options with index</summary>
        public ObservableCollection<BinningOption> BinningItems { get; } = new ObservableCollection<BinningOption>();

        /// <summary>
        /// Used both as an index into BinningItems and as the binning argument for config lookups
        /// and ApplyParametersAsync.
        /// </summary>
        private int _selectedBinningIndex;

        /// <summary>
        /// 选中的 Binning 索引 | Selected Binning index
        /// </summary>
        public int SelectedBinningIndex
        {
            get => _selectedBinningIndex;
            set
            {
                // Work runs only on an actual change; the field already holds the new index, so
                // the clamp and spec text use the new mode.
                if (SetProperty(ref _selectedBinningIndex, value))
                {
                    // Clamping comes before the spec update so the frame rate never exceeds the
                    // new mode's maximum.
                    ClampFrameRate();
                    UpdateImageSpec();
                }
            }
        }

        /// <summary>
        /// Default used until persisted parameters are restored.
        /// </summary>
        private decimal _frameRate = 5m;

        /// <summary>
        /// 帧率 (fps) | Frame rate (fps)
        /// 最小值 0.1 fps | Minimum 0.1 fps
        /// 最大值由当前 Binning 模式决定 | Maximum determined by current Binning mode
        /// </summary>
        public decimal FrameRate
        {
            get => _frameRate;
            // Example: with a mode maximum of 10, a value of 12 is logged and stored as 10, and
            // 0.05 is raised to 0.1; the minimum is applied first.
            set
            {
                // 最小值限制 | Minimum limit
                if (value < FrameRateMinimum)
                    value = FrameRateMinimum;

                // 根据当前 Binning 模式限制最大值 | Limit max by current Binning mode
                decimal maxFps = GetMaxFrameRate(_selectedBinningIndex);
                if (value > maxFps)
                {
                    _logger?.Warn("帧率超出当前 Binning 模式上限 {Max}，已自动修正 | Frame rate exceeds max {Max} for current binning, auto corrected", maxFps);
                    value = maxFps;
                }

                SetProperty(ref _frameRate, value);
            }
        }

        /// <summary>
        /// Default matches the 15 fps fallback in GetMaxFrameRate when there is no config.
        /// </summary>
        private decimal _frameRateMaximum = 15m;

        /// <summary>
        /// 当前 Binning 模式下的帧率上限 | Frame rate maximum for current Binning mode
        /// </summary>
        public decimal FrameRateMaximum
        {
            get => _frameRateMaximum;
            private set => SetProperty(ref _frameRateMaximum, value);
        }

        /// <summary>
        /// 帧率最小值 | Frame rate minimum
        /// </summary>
        public decimal FrameRateMinimum => 0.1m;

        private int _avgFrames = 1;

        /// <summary>
        /// 帧合并（掩膜次数）| Frame averaging (mask count)
        /// </summary>
        public int AvgFrames
        {
            get => _avgFrames;
            set
            {
                // Values below one are forced to one, e.g. 0 or -3 both become 1.
                if (value < 1)
                    value = 1;
                SetProperty(ref _avgFrames, value);
            }
        }

        /// <summary>
        /// Stays empty when no image spec is available for the current binning.
        /// </summary>
        private string _imageSpecText = "";

        /// <summary>
        /// 当前规格信息（图像尺寸+像素尺寸）| Current spec info (image size + pixel pitch)
        /// </summary>
        public string ImageSpecText
        {
            get => _imageSpecText;
            private set => SetProperty(ref _imageSpecText, value);
        }

        #endregion

        #region 照片校正命令 | Image Correction Commands
        /// <summary>
        /// Dark, bad-pixel and apply share CanExecuteCorrection; light correction uses a stricter
        /// predicate.
        /// </summary>
        public DelegateCommand DarkCorrectionCommand { get; }
        public DelegateCommand LightCorrectionCommand { get; }
        public DelegateCommand BadPixelCorrectionCommand { get; }

        /// <summary>
        /// 应用探测器参数命令 | Apply parameters command
        /// </summary>
        public DelegateCommand ApplyParametersCommand { get; }

        /// <summary>
        /// These three flags are read directly by the CanExecute predicates.
        /// </summary>
        private bool _isBusy;
        private bool _darkCorrectionDone;
        private bool _isParametersLocked;

        /// <summary>
        /// 是否正在执行校正（防止并发）| Whether correction is in progress (prevent concurrent execution)
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                // Commands are refreshed on every assignment, even when the value is unchanged.
                SetProperty(ref _isBusy, value);
                RaiseAllCommandsCanExecuteChanged();
            }
        }

        /// <summary>
        /// 暗场校正是否已完成 | Whether dark correction has been completed
        /// 亮场校正需要先完成暗场校正 | Light correction requires dark correction first
        /// </summary>
        public bool DarkCorrectionDone
        {
            get => _darkCorrectionDone;
            private set
            {
                SetProperty(ref _darkCorrectionDone, value);
                // Only the light command reads this flag, so only it is refreshed here.
                LightCorrectionCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// 参数是否锁定（采集中不可编辑）| Whether parameters are locked (not editable during acquisition)
        /// </summary>
        public bool IsParametersLocked
        {
            get => _isParametersLocked;
            private set
            {
                SetProperty(ref _isParametersLocked, value);
                // Raised explicitly because IsParametersEditable is computed and has no backing
                // field.
                RaisePropertyChanged(nameof(IsParametersEditable));
                RaiseAllCommandsCanExecuteChanged();
            }
        }

        /// <summary>
        /// 参数是否可编辑 | Whether parameters are editable
        /// </summary>
        public bool IsParametersEditable => _isConnected && !_isParametersLocked && !_isBusy;

        // 记录暗场校正时的参数 | Record parameters at time of dark correction
        private int _darkCorrectionBinningIndex = -1;
        /// <summary>
        /// -1 in these fields means no dark correction has been recorded; only the binning index is
        /// checked as the sentinel.
        /// </summary>
        private int _darkCorrectionPga = -1;
        private decimal _darkCorrectionFrameRate = -1;

        #endregion

        /// <summary>
        /// 构造函数 | Constructor
        /// </summary>
        public DetectorConfigViewModel(IDetectorService detectorService, IEventAggregator eventAggregator, ILoggerService logger)
        {
            _detectorService = detectorService ?? throw new ArgumentNullException(nameof(detectorService));
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            // Assigned before the commands and LoadOptionsFromConfig because the property setters
            // they trigger write to the log.
            _logger = logger?.ForModule<DetectorConfigViewModel>() ?? throw new ArgumentNullException(nameof(logger));
            // 初始化命令 | Initialize commands
            DarkCorrectionCommand = new DelegateCommand(ExecuteDarkCorrectionAsync, CanExecuteCorrection);
            // Light correction also needs DarkCorrectionDone, set only after a successful dark
            // correction.
            LightCorrectionCommand = new DelegateCommand(ExecuteLightCorrectionAsync, CanExecuteLightCorrection);
            BadPixelCorrectionCommand = new DelegateCommand(ExecuteBadPixelCorrectionAsync, CanExecuteCorrection);
            // Apply has the same availability as dark and bad-pixel correction.
            ApplyParametersCommand = new DelegateCommand(ExecuteApplyParametersAsync, CanExecuteCorrection);

            // 订阅状态变更事件 | Subscribe to status change event
            _eventAggregator.GetEvent<StatusChangedEvent>().Subscribe(OnDetectorStatusChanged, ThreadOption.UIThread);
            // The commands must exist before this line, because the IsConnected setter calls
            // RaiseCanExecuteChanged on all of them.
            IsConnected = _detectorService.IsConnected;

            // 加载配置选项列表 | Load config options
            LoadOptionsFromConfig();
        }

        /// <summary>
        /// 锁定参数（采集开始时调用）| Lock parameters (called when acquisition starts)
        /// </summary>
        public void LockParameters()
        {
            // Goes through the property so commands and IsParametersEditable refresh; status
            // events can also lock and unlock on their own.
            IsParametersLocked = true;
            _logger?.Info("探测器参数已锁定 | Detector parameters locked");
        }

        /// <summary>
        /// 解除参数锁定（采集停止时调用）| Unlock parameters (called when acquisition stops)
        /// </summary>
        public void UnlockParameters()
        {
            IsParametersLocked = false;
            _logger?.Info("探测器参数已解锁 | Detector parameters unlocked");
        }

        /// <summary>
        /// 获取当前图像规格 | Get current image spec
        /// </summary>
        public BinningImageSpec GetCurrentImageSpec()
        {
            // Returns null when there is no config.
            return _config?.GetImageSpec(_selectedBinningIndex);
        }

        /// <summary>
        /// 导出参数集合（供采集时附带）| Export parameters (for attaching to stack)
        /// </summary>
        public Dictionary<string, string> ExportParameters()
        {
            var parameters = new Dictionary<string, string>();
            var spec = GetCurrentImageSpec();
            // Falls back to "1×1" when the index is outside BinningItems.
            string binningName = _selectedBinningIndex < BinningItems.Count
                ? BinningItems[_selectedBinningIndex].DisplayName : "1×1";

            parameters["Det_Binning"] = binningName;
            parameters["Det_PGA"] = _selectedPga.ToString();
            // Decimals use the invariant culture so 7.5 is always written with a dot; the integers
            // use the default ToString.
            parameters["Det_Frame_rate"] = _frameRate.ToString(CultureInfo.InvariantCulture);
            parameters["Det_Avg_Frames"] = _avgFrames.ToString();

            // Pixel and image size keys appear only when a spec is available for the current
            // binning.
            if (spec != null)
            {
                parameters["Pixel_X"] = spec.PixelX.ToString(CultureInfo.InvariantCulture);
                parameters["Pixel_Y"] = spec.PixelY.ToString(CultureInfo.InvariantCulture);
                parameters["Image_Size_Width"] = spec.ImageWidth.ToString();
                parameters["Image_Size_Height"] = spec.ImageHeight.ToString();
            }

            return parameters;
        }

        #region Private Methods

        /// <summary>
        /// 从配置加载选项列表 | Load options list from config
        /// </summary>
        private void LoadOptionsFromConfig()
        {
            // The config may be null; every later use goes through null-conditional access and
            // fallbacks.
            _config = _detectorService.GetCurrentConfig();

            // 加载 Binning 列表 | Load Binning list
            BinningItems.Clear();
            var binnings = _config?.GetSupportedBinnings();
            // A null config or an empty list both lead to the built-in options.
            if (binnings != null && binnings.Count > 0)
            {
                foreach (var b in binnings)
                    BinningItems.Add(b);
            }
            else
            {
                // Fallback binning list of two modes with indices 0 and 1.
                BinningItems.Add(new BinningOption("1×1", 0));
                BinningItems.Add(new BinningOption("2×2", 1));
            }

            // 加载 PGA 列表 | Load PGA list
            PgaItems.Clear();
            var pgaValues = _config?.GetSupportedPgaValues();
            if (pgaValues != null && pgaValues.Count > 0)
            {
                foreach (int pga in pgaValues)
                    PgaItems.Add(pga);
            }
            else
            {
                // Fallback PGA list, so PgaItems is never empty after this block.
                foreach (int pga in new[] { 2, 3, 4, 5, 6, 7 })
                    PgaItems.Add(pga);
            }

            // ===== 恢复持久化的参数 | Restore persisted parameters =====
            var savedParams = ConfigLoader.LoadSavedParameters();
            // The persisted tuple holds binning index, PGA, frame rate and frame-averaging count.
            if (savedParams.HasValue)
            {
                var (savedBinning, savedPga, savedFps, savedAvg) = savedParams.Value;
                // Assigned through the property so clamping and the spec text follow the restored
                // mode; indices at or beyond the list size become 0.
                SelectedBinningIndex = savedBinning < BinningItems.Count
                    ? savedBinning
                    : 0;
                // FirstOrDefault always finds an item here because PgaItems was filled above.
                SelectedPga = PgaItems.Contains(savedPga) ? savedPga : PgaItems.FirstOrDefault();
                // Binning is set first, so this setter clamps to the restored mode, e.g. a saved
                // 12 fps with a mode maximum of 10 becomes 10.
                FrameRate = savedFps > 0 ? savedFps : 5m;
                // A non-positive saved count falls back to one frame.
                AvgFrames = savedAvg > 0 ? savedAvg : 1;
                _logger?.Info("从持久化配置恢复参数，Binning={Binning}，PGA={PGA}，帧率={FrameRate}，帧合并={AvgFrames} | Restored parameters from saved config",
                    savedBinning, savedPga, savedFps, savedAvg);
            }
            else
            {
                // The field may already be 0, in which case the setter does nothing; that is why
                // the maximum and spec text are refreshed explicitly below.
                SelectedBinningIndex = 0;
                SelectedPga = PgaItems.FirstOrDefault();
            }

            // 初始化帧率上限 | Init frame rate max for current Binning
            FrameRateMaximum = GetMaxFrameRate(_selectedBinningIndex);

            UpdateImageSpec();
            // Type is shown as "未知" when there is no config.
            _logger?.Info("探测器配置选项已加载，类型={Type}，Binning选项数={BinCount}，PGA选项数={PgaCount} | Detector config options loaded",
                _config?.Type.ToString() ?? "未知", BinningItems.Count, PgaItems.Count);
        }

        /// <summary>
        /// 获取指定 Binning 模式的帧率上限 | Get max frame rate for specified Binning mode
        /// </summary>
        private decimal GetMaxFrameRate(int binningIndex)
        {
            // The 15 fps fallback applies only when there is no config.
            return _config?.GetMaxFrameRate(binningIndex) ?? 15m;
        }

        /// <summary>
        /// 当 Binning 变更时，校正帧率到新的上限 | Clamp frame rate when Binning changes
        /// </summary>
        private void ClampFrameRate()
        {
            decimal newMax = GetMaxFrameRate(_selectedBinningIndex);
            // The maximum is published before the value changes, so a bound range control gets the
            // new limit first.
            FrameRateMaximum = newMax;

            // Example: moving to a mode whose maximum is 7.5 with 10 fps selected logs a warning
            // and sets 7.5; 5 fps is left unchanged.
            if (_frameRate > newMax)
            {
                _logger?.Warn("Binning 变更，帧率已从 {Old} 调整为上限 {Max} | Binning changed, frame rate adjusted from {Old} to max {Max}",
                    _frameRate, newMax);
                // Goes through the FrameRate setter so the change is notified to the view.
                FrameRate = newMax;
            }
        }

        /// <summary>
        /// 更新规格信息文字 | Update spec info text
        /// </summary>
        private void UpdateImageSpec()
        {
            // Text is width×height followed by the pixel size in mm, or empty without a spec.
            var spec = _config?.GetImageSpec(_selectedBinningIndex);
            if (spec != null)
                ImageSpecText = $"{spec.ImageWidth}×{spec.ImageHeight}  " +
                                $"像素尺寸 {spec.PixelX}×{spec.PixelY} mm";
            else
                ImageSpecText = "";
        }

        /// <summary>
        /// 探测器状态变化处理 | Detector status changed handler
        /// </summary>
        private void OnDetectorStatusChanged(DetectorStatus status)
        {
            // Every status except Disconnected counts as connected.
            IsConnected = status != DetectorStatus.Disconnected;
            // Acquiring locks and Ready unlocks; any other status leaves the lock as it was.
            if (status == DetectorStatus.Acquiring)
            {
                IsParametersLocked = true;
                _logger?.Debug("探测器进入采集状态，参数已自动锁定 | Detector acquiring, parameters auto-locked");
            }
            else if (status == DetectorStatus.Ready)
            {
                IsParametersLocked = false;
                _logger?.Debug("探测器就绪，参数已自动解锁 | Detector ready, parameters auto-unlocked");
            }
        }

        /// <summary>
        /// 校验暗场与亮场参数一致性 | Validate dark/light correction parameter consistency
        /// 如果暗场采集后 Binning/PGA/帧率 已变更，或暗场未完成，亮场不可启动
        /// If Binning/PGA/frame rate changed after dark correction, or dark not done, light correction cannot start
        /// </summary>
        private bool ValidateCorrectionParametersConsistency()
        {
            // A negative index means RecordDarkCorrectionParameters has not run since
            // construction.
            if (_darkCorrectionBinningIndex < 0)
            {
                _logger?.Warn("未执行暗场校正，无法进行亮场校正 | Dark correction not done, cannot perform light correction");
                return false;
            }

            // All three must match exactly; the frame rate is compared as a decimal, so 5.0 and 5
            // count as equal.
            if (_selectedBinningIndex != _darkCorrectionBinningIndex ||
                _selectedPga != _darkCorrectionPga ||
                _frameRate != _darkCorrectionFrameRate)
            {
                _logger?.Warn(
                    "暗场校正与亮场校正参数不一致：暗场 Binning={DarkBin}，PGA={DarkPga}，帧率={DarkFr}；当前 Binning={CurBin}，PGA={CurPga}，帧率={CurFr} | Parameter mismatch between dark and light correction",
                    _darkCorrectionBinningIndex, _darkCorrectionPga, _darkCorrectionFrameRate,
                    _selectedBinningIndex, _selectedPga, _frameRate);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 记录暗场校正时的参数 | Record parameters at time of dark correction
        /// </summary>
        private void RecordDarkCorrectionParameters()
        {
            // Called only after a successful dark correction, so the snapshot describes hardware
            // state that was actually calibrated.
            _darkCorrectionBinningIndex = _selectedBinningIndex;
            _darkCorrectionPga = _selectedPga;
            _darkCorrectionFrameRate = _frameRate;
        }

        /// <summary>
        /// Shared predicate for dark, bad-pixel and apply commands.
        /// </summary>
        private bool CanExecuteCorrection() => _isConnected && !_isBusy && !_isParametersLocked;

        /// <summary>
        /// 亮场校正可执行条件：已连接 + 暗场完成 + 未忙 + 未锁定
        /// Light correction can execute: connected + dark done + not busy + not locked
        /// </summary>
        private bool CanExecuteLightCorrection() => _isConnected && !_isBusy && !_isParametersLocked && _darkCorrectionDone;

        private void RaiseAllCommandsCanExecuteChanged()
        {
            DarkCorrectionCommand.RaiseCanExecuteChanged();
            LightCorrectionCommand.RaiseCanExecuteChanged();
            BadPixelCorrectionCommand.RaiseCanExecuteChanged();
            ApplyParametersCommand.RaiseCanExecuteChanged();
            // IsParametersEditable depends on the same flags as the commands, so it is refreshed
            // together with them.
            RaisePropertyChanged(nameof(IsParametersEditable));
        }

        /// <summary>
        /// async void command handler; exceptions are caught here because nothing awaits it.
        /// </summary>
        private async void ExecuteDarkCorrectionAsync()
        {
            string binningName = _selectedBinningIndex < BinningItems.Count
                ? BinningItems[_selectedBinningIndex].DisplayName : "?";
            _logger?.Info("开始暗场校正，Binning={Binning}，PGA={PGA}，帧率={FrameRate} | Starting dark correction",
                binningName, _selectedPga, _frameRate);

            // The progress window opens before IsBusy is set and is closed in finally on every
            // path.
            var progressWindow = new ProgressWindow("暗场校正 | Dark Correction", "正在应用参数... | Applying parameters...", false, _logger);
            progressWindow.Show();

            IsBusy = true;
            try
            {
                progressWindow.UpdateProgress("正在应用参数... | Applying parameters...", 10);
                // Parameters are applied first so the dark frames are taken with the current
                // selection; failure aborts without marking dark correction done.
                var applyResult = await _detectorService.ApplyParametersAsync(
                    _selectedBinningIndex, _selectedPga, _frameRate);
                if (!applyResult.IsSuccess)
                {
                    _logger?.Error(applyResult.Exception,
                        "应用参数失败，暗场校正中止：{Message} | Apply parameters failed, dark correction aborted: {Message}",
                        applyResult.ErrorMessage);
                    // Returning inside try still runs finally, which clears IsBusy and closes the
                    // window.
                    return;
                }

                progressWindow.UpdateProgress("正在采集暗场数据... | Acquiring dark field data...", 30);
                // The frame-averaging count sets how many frames the correction uses.
                var result = await _detectorService.DarkCorrectionAsync(_avgFrames);
                if (result.IsSuccess)
                {
                    progressWindow.UpdateProgress("暗场校正完成 | Dark correction completed", 100);
                    // The snapshot is taken before setting the flag, so when the light command
                    // becomes enabled the consistency data already exists.
                    RecordDarkCorrectionParameters();  // 记录校正时的参数 | Record parameters at time of correction
                    DarkCorrectionDone = true;          // 设置暗场完成标记 | Mark dark correction done
                    _logger?.Info("暗场校正完成 | Dark correction completed");
                    // Parameters are persisted only after the dark correction succeeds.
                    _detectorService.SaveParameters(_selectedBinningIndex, _selectedPga, _frameRate, _avgFrames);
                }
                else
                {
                    _logger?.Error(result.Exception, "暗场校正失败：{Message} | Dark correction failed: {Message}", result.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "暗场校正异常：{Message} | Dark correction exception: {Message}", ex.Message);
            }
            finally
            {
                IsBusy = false;
                progressWindow.Close();
            }
        }

        /// <summary>
        /// async void command handler; parameters are not reapplied here, only compared with the
        /// dark snapshot.
        /// </summary>
        private async void ExecuteLightCorrectionAsync()
        {
            // 校验暗场/亮场参数一致性 | Validate dark/light parameter consistency
            if (!ValidateCorrectionParametersConsistency())
            {
                _logger?.Warn("暗场校正与亮场校正参数不一致，请重新进行暗场校正 | Parameter mismatch, please redo dark correction");
                // Clearing the flag disables the light command until another dark correction
                // succeeds.
                DarkCorrectionDone = false;  // 重置暗场完成标记 | Reset dark done flag
                return;
            }

            string binningName = _selectedBinningIndex < BinningItems.Count
                ? BinningItems[_selectedBinningIndex].DisplayName : "?";
            _logger?.Info("开始亮场校正，Binning={Binning}，PGA={PGA}，帧率={FrameRate} | Starting light correction",
                binningName, _selectedPga, _frameRate);

            var progressWindow = new ProgressWindow("亮场校正 | Light Correction", "正在采集亮场数据... | Acquiring light field data...", false, _logger);
            progressWindow.Show();

            IsBusy = true;
            try
            {
                progressWindow.UpdateProgress("正在采集亮场数据... | Acquiring light field data...", 30);
                // Uses the current frame-averaging count, which the consistency check does not
                // compare.
                var result = await _detectorService.GainCorrectionAsync(_avgFrames);
                if (result.IsSuccess)
                {
                    progressWindow.UpdateProgress("亮场校正完成 | Light correction completed", 100);
                    _logger?.Info("亮场校正完成 | Light correction completed");
                }
                else
                {
                    _logger?.Error(result.Exception, "亮场校正失败：{Message} | Light correction failed: {Message}", result.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "亮场校正异常：{Message} | Light correction exception: {Message}", ex.Message);
            }
            finally
            {
                IsBusy = false;
                progressWindow.Close();
            }
        }

        private async void ExecuteBadPixelCorrectionAsync()
        {
            _logger?.Info("开始坏像素校正 | Starting bad pixel correction");

            var progressWindow = new ProgressWindow("坏像素校正 | Bad Pixel Correction", "正在检测坏像素... | Detecting bad pixels...", false, _logger);
            progressWindow.Show();

            IsBusy = true;
            try
            {
                progressWindow.UpdateProgress("正在检测坏像素... | Detecting bad pixels...", 30);
                // Unlike dark correction, this takes no binning, PGA or frame-rate arguments.
                var result = await _detectorService.BadPixelCorrectionAsync();
                if (result.IsSuccess)
                {
                    progressWindow.UpdateProgress("坏像素校正完成 | Bad pixel correction completed", 100);
                    _logger?.Info("坏像素校正完成 | Bad pixel correction completed");
                }
                else
                {
                    _logger?.Error(result.Exception, "坏像素校正失败：{Message} | Bad pixel correction failed: {Message}", result.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "坏像素校正异常：{Message} | Bad pixel correction exception: {Message}", ex.Message);
            }
            finally
            {
                IsBusy = false;
                progressWindow.Close();
            }
        }

        /// <summary>
        /// Applies parameters without a progress window and persists them only on success.
        /// </summary>
        private async void ExecuteApplyParametersAsync()
        {
            string binningName = _selectedBinningIndex < BinningItems.Count
                ? BinningItems[_selectedBinningIndex].DisplayName : "?";
            _logger?.Info("应用探测器参数，Binning={Binning}，PGA={PGA}，帧率={FrameRate} | Applying detector parameters",
                binningName, _selectedPga, _frameRate);

            // IsBusy disables every command until the apply finishes.
            IsBusy = true;
            try
            {
                var result = await _detectorService.ApplyParametersAsync(
                    _selectedBinningIndex,
                    _selectedPga,
                    _frameRate);

                if (result.IsSuccess)
                {
                    _logger?.Info("参数应用成功 | Parameters applied successfully");
                    // Saves the frame-averaging count as well, although it is not sent to
                    // ApplyParametersAsync.
                    _detectorService.SaveParameters(_selectedBinningIndex, _selectedPga, _frameRate, _avgFrames);
                }
                else
                {
                    _logger?.Error(result.Exception, "参数应用失败：{Message} | Parameters apply failed: {Message}",
                        result.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "参数应用异常：{Message} | Parameters apply exception: {Message}", ex.Message);
            }
            finally
            {
                // Always cleared, so commands re-enable after success, failure or an exception.
                IsBusy = false;
            }
        }

        #endregion
    }
}
