/*
 * Wraps detector operations in a shared status machine and Prism event publishing, and leaves the
 * device work to derived classes through the protected abstract *InternalAsync methods. Each
 * public operation checks the current status, moves it to a working state, awaits its internal
 * counterpart, then sets the resulting status and publishes an error or correction-completed
 * event. Exceptions are caught and returned as failed DetectorResult values rather than thrown.
 * Status writes in this class go through UpdateStatus, which checks IsValidStateTransition under
 * _statusLock and publishes StatusChangedEvent on each real change. A detector must be initialized
 * from Uninitialized or Error before it can acquire or correct, and the transition table lets
 * Error move on only to Initializing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using MELVANOR.Hardware.Detector.Abstractions.Enums;
using MELVANOR.Hardware.Detector.Abstractions.Events;

namespace MELVANOR.Hardware.Detector.Abstractions
{
    /// <summary>
    /// 平板探测器基类，提供事件发布和状态管理的基础实现
    /// Area detector base class providing event publishing and state management
    /// </summary>
    public abstract class AreaDetectorBase : IAreaDetector
    {
        /// <summary>
        /// Shared channel for every event this class raises: status changes, errors, captured
        /// images and completed corrections.
        /// </summary>
        protected readonly IEventAggregator _eventAggregator;

        #region 属性 | Properties

        /// <summary>
        /// 探测器类型
        /// Detector type
        /// </summary>
        public abstract DetectorType Type { get; }

        /// <summary>
        /// 探测器状态
        /// Detector status
        /// </summary>
        public DetectorStatus Status
        {
            get
            {
                // Reads take the same lock as UpdateStatus and TryUpdateStatus, so a read waits
                // for any status change in progress, including its StatusChangedEvent publication.
                lock (_statusLock)
                {
                    return _status;
                }
            }
        }
        /// <summary>
        /// Guards _status. A C# lock is reentrant on the same thread, which lets TryUpdateStatus
        /// call UpdateStatus while it already holds the lock.
        /// </summary>
        protected readonly object _statusLock = new object();
        /// <summary>
        /// Starts at Uninitialized, which is one of only two states from which InitializeAsync
        /// proceeds. Derived classes can read the field directly, without the lock that Status
        /// takes.
        /// </summary>
        protected DetectorStatus _status = DetectorStatus.Uninitialized;

        /// <summary>
        /// 获取探测器详细信息
        /// Get detector detailed information
        /// </summary>
        public abstract DetectorInfo GetInfo();

        /// <summary>
        /// Set by Dispose(bool), so a second Dispose call skips the release branch.
        /// </summary>
        protected bool _disposed = false;

        #endregion

        #region 构造函数 | Constructor

        /// <summary>
        /// 初始化平板探测器基类
        /// Initialize area detector base class
        /// </summary>
        /// <param name="eventAggregator">事件聚合器 | Event aggregator</param>
        protected AreaDetectorBase(IEventAggregator eventAggregator)
        {
            // A null aggregator fails at construction with ArgumentNullException, so the publish
            // helpers can use the field without checks.
            _eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
        }

        #endregion

        #region IAreaDetector 方法实现 | IAreaDetector Method Implementations

        /// <summary>
        /// 初始化探测器（异步）
        /// Initialize detector (async)
        /// </summary>
        public async Task<DetectorResult> InitializeAsync(CancellationToken cancellationToken = default)
        {
            // Only Uninitialized and Error may start initialization. Initializing, Ready,
            // Acquiring, Correcting and Disconnected all get the already-initialized failure, with
            // no status change and no event.
            if (Status != DetectorStatus.Uninitialized && Status != DetectorStatus.Error)
            {
                return DetectorResult.Failure("探测器已初始化 | Detector already initialized");
            }

            try
            {
                // IsValidStateTransition allows Initializing from both accepted start states, so
                // this update always takes effect here.
                UpdateStatus(DetectorStatus.Initializing);
                var result = await InitializeInternalAsync(cancellationToken);
                
                // On success the status goes from Initializing to Ready. On a returned failure it
                // goes to Error, and an ErrorOccurredEvent carries the derived class's own result.
                if (result.IsSuccess)
                {
                    UpdateStatus(DetectorStatus.Ready);
                }
                else
                {
                    UpdateStatus(DetectorStatus.Error);
                    PublishError(result);
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any exception ends here, including one thrown for cancellation through the
                // token. Error is a valid target from every state, so the status always ends as
                // Error.
                UpdateStatus(DetectorStatus.Error);
                // The exception message is embedded in the text and the exception itself is kept
                // on the result, whose ErrorCode is -1 by Failure's default.
                var errorResult = DetectorResult.Failure($"初始化异常 | Initialization exception: {ex.Message}", ex);
                PublishError(errorResult);
                return errorResult;
            }
        }

        /// <summary>
        /// 启动连续采集（异步）
        /// Start continuous acquisition (async)
        /// </summary>
        public async Task<DetectorResult> StartAcquisitionAsync(CancellationToken cancellationToken = default)
        {
            // Early rejection that reports the current status. It is checked again below because
            // Status releases its lock before the next line runs.
            if (Status != DetectorStatus.Ready)
            {
                return DetectorResult.Failure($"探测器状态不正确，当前状态：{Status} | Detector status incorrect, current status: {Status}");
            }

            try
            {
                // Checks for Ready and switches to Acquiring in one lock hold. If two callers both
                // pass the check above, only the first one switches, and the second gets the same
                // status failure.
                if (!TryUpdateStatus(DetectorStatus.Ready, DetectorStatus.Acquiring))
                {
                    return DetectorResult.Failure($"探测器状态不正确，当前状态：{Status} | Detector status incorrect, current status: {Status}");
                }
                var result = await StartAcquisitionInternalAsync(cancellationToken);
                
                // On success the status stays Acquiring until StopAcquisitionAsync. A returned
                // failure rolls back to Ready, so a retry works without reinitializing.
                if (!result.IsSuccess)
                {
                    UpdateStatus(DetectorStatus.Ready);
                    PublishError(result);
                }

                return result;
            }
            catch (Exception ex)
            {
                // Unlike a returned failure, an exception sends Acquiring to Error. After that,
                // acquisition and correction calls are refused until InitializeAsync succeeds
                // again.
                UpdateStatus(DetectorStatus.Error);
                var errorResult = DetectorResult.Failure($"启动采集异常 | Start acquisition exception: {ex.Message}", ex);
                PublishError(errorResult);
                return errorResult;
            }
        }

        /// <summary>
        /// 停止采集（异步）
        /// Stop acquisition (async)
        /// </summary>
        public async Task<DetectorResult> StopAcquisitionAsync(CancellationToken cancellationToken = default)
        {
            // Only Uninitialized is refused. Stop can be called in any other status, including
            // Ready and Error, and the internal stop still runs.
            if (Status == DetectorStatus.Uninitialized)
            {
                return DetectorResult.Failure("探测器未初始化，无法执行停止采集操作 | Detector not initialized, cannot stop acquisition");
            }

            try
            {
                var result = await StopAcquisitionInternalAsync(cancellationToken);
                
                // On success the status becomes Ready when coming from Acquiring, Correcting or
                // Initializing, and stays the same silently when already Ready. From Error or
                // Disconnected the table refuses Ready, so UpdateStatus publishes an
                // invalid-transition error and leaves the status as it was.
                if (result.IsSuccess)
                {
                    UpdateStatus(DetectorStatus.Ready);
                }
                else
                {
                    // A returned failure leaves the status unchanged, so an acquisition that fails
                    // to stop is still Acquiring.
                    PublishError(result);
                }

                return result;
            }
            catch (Exception ex)
            {
                // Reached only for statuses other than Uninitialized, each of which may move to
                // Error.
                UpdateStatus(DetectorStatus.Error);
                var errorResult = DetectorResult.Failure($"停止采集异常 | Stop acquisition exception: {ex.Message}", ex);
                PublishError(errorResult);
                return errorResult;
            }
        }

        /// <summary>
        /// 单帧采集（异步）
        /// Single frame acquisition (async)
        /// </summary>
        public async Task<DetectorResult> AcquireSingleFrameAsync(CancellationToken cancellationToken = default)
        {
            if (Status != DetectorStatus.Ready)
            {
                return DetectorResult.Failure($"探测器状态不正确，当前状态：{Status} | Detector status incorrect, current status: {Status}");
            }

            try
            {
                // The same atomic switch from Ready to Acquiring as in continuous start. While it
                // is held, every other operation that needs Ready is refused until the frame is
                // done.
                if (!TryUpdateStatus(DetectorStatus.Ready, DetectorStatus.Acquiring))
                {
                    return DetectorResult.Failure($"探测器状态不正确，当前状态：{Status} | Detector status incorrect, current status: {Status}");
                }
                var result = await AcquireSingleFrameInternalAsync(cancellationToken);
                // The status returns to Ready whether the frame succeeded or failed, and before
                // any error is published, so ErrorOccurredEvent subscribers already see Ready.
                // Only an exception leaves the detector in Error.
                UpdateStatus(DetectorStatus.Ready);

                if (!result.IsSuccess)
                {
                    PublishError(result);
                }

                return result;
            }
            catch (Exception ex)
            {
                UpdateStatus(DetectorStatus.Error);
                var errorResult = DetectorResult.Failure($"单帧采集异常 | Single frame acquisition exception: {ex.Message}", ex);
                PublishError(errorResult);
                return errorResult;
            }
        }

        /// <summary>
        /// 暗场校正（异步）
        /// Dark correction (async)
        /// </summary>
        public async Task<DetectorResult> DarkCorrectionAsync(int frameCount, CancellationToken cancellationToken = default)
        {
            if (Status != DetectorStatus.Ready)
            {
                return DetectorResult.Failure($"探测器状态不正确，当前状态：{Status} | Detector status incorrect, current status: {Status}");
            }

            // This check runs after the status test, so a detector that is not Ready reports its
            // status even when frameCount is 0 or negative. A count of 1 or more is passed
            // unchanged to the internal method.
            if (frameCount <= 0)
            {
                return DetectorResult.Failure("帧数必须大于 0 | Frame count must be greater than 0");
            }

            try
            {
                // Correcting marks the detector busy. While it holds, StartAcquisitionAsync,
                // AcquireSingleFrameAsync and the other corrections fail their Ready check.
                if (!TryUpdateStatus(DetectorStatus.Ready, DetectorStatus.Correcting))
                {
                    return DetectorResult.Failure($"探测器状态不正确，当前状态：{Status} | Detector status incorrect, current status: {Status}");
                }
                var result = await DarkCorrectionInternalAsync(frameCount, cancellationToken);
                // The status returns to Ready before either event is published, so
                // CorrectionCompletedEvent and ErrorOccurredEvent subscribers observe Ready.
                UpdateStatus(DetectorStatus.Ready);

                if (result.IsSuccess)
                {
                    // The Dark tag lets subscribers of the single CorrectionCompletedEvent tell
                    // which of the four corrections finished, and the derived result comes with
                    // it.
                    PublishCorrectionCompleted(CorrectionType.Dark, result);
                }
                else
                {
                    PublishError(result);
                }

                return result;
            }
            catch (Exception ex)
            {
                UpdateStatus(DetectorStatus.Error);
                var errorResult = DetectorResult.Failure($"暗场校正异常 | Dark correction exception: {ex.Message}", ex);
                PublishError(errorResult);
                return errorResult;
            }
        }

        /// <summary>
        /// 增益校正（异步）
        /// Gain correction (async)
        /// </summary>
        public async Task<DetectorResult> GainCorrectionAsync(int frameCount, CancellationToken cancellationToken = default)
        {
            if (Status != DetectorStatus.Ready)
            {
                return DetectorResult.Failure($"探测器状态不正确，当前状态：{Status} | Detector status incorrect, current status: {Status}");
            }

            if (frameCount <= 0)
            {
                return DetectorResult.Failure("帧数必须大于 0 | Frame count must be greater than 0");
            }

            try
            {
                if (!TryUpdateStatus(DetectorStatus.Ready, DetectorStatus.Correcting))
                {
                    return DetectorResult.Failure($"探测器状态不正确，当前状态：{Status} | Detector status incorrect, current status: {Status}");
                }
                var result = await GainCorrectionInternalAsync(frameCount, cancellationToken);
                UpdateStatus(DetectorStatus.Ready);

                if (result.IsSuccess)
                {
                    // Same flow as dark correction, tagged Gain.
                    PublishCorrectionCompleted(CorrectionType.Gain, result);
                }
                else
                {
                    PublishError(result);
                }

                return result;
            }
            catch (Exception ex)
            {
                UpdateStatus(DetectorStatus.Error);
                var errorResult = DetectorResult.Failure($"增益校正异常 | Gain correction exception: {ex.Message}", ex);
                PublishError(errorResult);
                return errorResult;
            }
        }

        /// <summary>
        /// 自动校正（异步）
        /// Auto correction (async)
        /// </summary>
        public async Task<DetectorResult> AutoCorrectionAsync(int frameCount, CancellationToken cancellationToken = default)
        {
            if (Status != DetectorStatus.Ready)
            {
                return DetectorResult.Failure($"探测器状态不正确，当前状态：{Status} | Detector status incorrect, current status: {Status}");
            }

            if (frameCount <= 0)
            {
                return DetectorResult.Failure("帧数必须大于 0 | Frame count must be greater than 0");
            }

            try
            {
                if (!TryUpdateStatus(DetectorStatus.Ready, DetectorStatus.Correcting))
                {
                    return DetectorResult.Failure($"探测器状态不正确，当前状态：{Status} | Detector status incorrect, current status: {Status}");
                }
                var result = await AutoCorrectionInternalAsync(frameCount, cancellationToken);
                UpdateStatus(DetectorStatus.Ready);

                if (result.IsSuccess)
                {
                    // Same flow, tagged Auto. Only this one completion event is published for the
                    // whole auto correction, whatever the internal method does.
                    PublishCorrectionCompleted(CorrectionType.Auto, result);
                }
                else
                {
                    PublishError(result);
                }

                return result;
            }
            catch (Exception ex)
            {
                UpdateStatus(DetectorStatus.Error);
                var errorResult = DetectorResult.Failure($"自动校正异常 | Auto correction exception: {ex.Message}", ex);
                PublishError(errorResult);
                return errorResult;
            }
        }

        /// <summary>
        /// 坏像素校正（异步）
        /// Bad pixel correction (async)
        /// </summary>
        public async Task<DetectorResult> BadPixelCorrectionAsync(CancellationToken cancellationToken = default)
        {
            if (Status != DetectorStatus.Ready)
            {
                return DetectorResult.Failure($"探测器状态不正确，当前状态：{Status} | Detector status incorrect, current status: {Status}");
            }

            try
            {
                if (!TryUpdateStatus(DetectorStatus.Ready, DetectorStatus.Correcting))
                {
                    return DetectorResult.Failure($"探测器状态不正确，当前状态：{Status} | Detector status incorrect, current status: {Status}");
                }
                // Takes no frame count, so there is no count check; otherwise it follows the same
                // Ready–Correcting–Ready path.
                var result = await BadPixelCorrectionInternalAsync(cancellationToken);
                UpdateStatus(DetectorStatus.Ready);

                if (result.IsSuccess)
                {
                    PublishCorrectionCompleted(CorrectionType.BadPixel, result);
                }
                else
                {
                    PublishError(result);
                }

                return result;
            }
            catch (Exception ex)
            {
                UpdateStatus(DetectorStatus.Error);
                var errorResult = DetectorResult.Failure($"坏像素校正异常 | Bad pixel correction exception: {ex.Message}", ex);
                PublishError(errorResult);
                return errorResult;
            }
        }

        #endregion

        #region 受保护的方法 | Protected Methods

        /// <summary>
        /// 更新探测器状态
        /// Update detector status
        /// </summary>
        protected void UpdateStatus(DetectorStatus newStatus)
        {
            // Assigned only when the status really changes, and used only by the debug trace.
            DetectorStatus oldStatus;
            lock (_statusLock)
            {
                // 校验状态转换合法性 | Validate state transition legality
                if (!IsValidStateTransition(_status, newStatus))
                {
                    // An illegal request, such as Error to Ready from StopAcquisitionAsync, does
                    // not throw. It publishes an ErrorOccurredEvent with this message and leaves
                    // the status as it was, and this void method gives the caller no indication.
                    var invalidTransitionMsg = $"非法的状态转换：{_status} -> {newStatus} | Invalid state transition: {_status} -> {newStatus}";
                    PublishError(DetectorResult.Failure(invalidTransitionMsg));
                    return;
                }

                // A same-status request passes the table but publishes nothing, so repeated calls
                // to UpdateStatus(Ready) raise no StatusChangedEvent.
                if (_status == newStatus)
                {
                    return;
                }

                oldStatus = _status;
                _status = newStatus;

                // Published while the lock is still held, so events are published in the same
                // order as the status changes. Subscribers invoked on the publishing thread run
                // before the lock is released, and other threads reading Status wait for them.
                _eventAggregator.GetEvent<StatusChangedEvent>().Publish(newStatus);
                System.Diagnostics.Debug.WriteLine($"状态转换 | State transition: {oldStatus} -> {newStatus}");
            }
        }

        /// <summary>
        /// 仅当当前状态为期望状态时更新状态
        /// Update status only if current status matches the expected status
        /// </summary>
        private bool TryUpdateStatus(DetectorStatus expectedStatus, DetectorStatus newStatus)
        {
            // Compare and set in one lock hold. The nested UpdateStatus enters the same lock again
            // on this thread.
            lock (_statusLock)
            {
                if (_status != expectedStatus)
                {
                    return false;
                }

                // Every caller here expects Ready, and from Ready both Acquiring and Correcting
                // pass IsValidStateTransition. So in these calls the nested update always applies,
                // and true means the status really changed.
                UpdateStatus(newStatus);
                return true;
            }
        }

        /// <summary>
        /// 校验状态转换是否合法
        /// Validate if state transition is legal
        /// </summary>
        /// <param name="currentStatus">当前状态 | Current status</param>
        /// <param name="newStatus">目标状态 | Target status</param>
        /// <returns>转换是否合法 | Whether transition is legal</returns>
        private bool IsValidStateTransition(DetectorStatus currentStatus, DetectorStatus newStatus)
        {
            // 允许状态保持不变 | Allow status to remain unchanged
            if (currentStatus == newStatus)
            {
                // A same-state request is accepted here and then treated as a no-op by
                // UpdateStatus. In the table below, Error is reachable from every state, Error
                // leads only to Initializing, and Disconnected falls to the default arm, which
                // allows only Error.
                return true;
            }

            // 根据当前状态检查允许的目标状态 | Check allowed target statuses based on current status
            return currentStatus switch
            {
                DetectorStatus.Uninitialized => newStatus == DetectorStatus.Initializing || newStatus == DetectorStatus.Error,
                DetectorStatus.Initializing => newStatus == DetectorStatus.Ready || newStatus == DetectorStatus.Error,
                DetectorStatus.Ready => newStatus == DetectorStatus.Acquiring || newStatus == DetectorStatus.Correcting || newStatus == DetectorStatus.Error,
                DetectorStatus.Acquiring => newStatus == DetectorStatus.Ready || newStatus == DetectorStatus.Error,
                DetectorStatus.Correcting => newStatus == DetectorStatus.Ready || newStatus == DetectorStatus.Error,
                DetectorStatus.Error => newStatus == DetectorStatus.Initializing || newStatus == DetectorStatus.Error,
                _ => newStatus == DetectorStatus.Error
            };
        }

        /// <summary>
        /// 发布错误事件
        /// Publish error event
        /// </summary>
        protected void PublishError(DetectorResult result)
        {
            // Used alike for returned failures, caught exceptions and rejected transitions. The
            // payload is the DetectorResult itself.
            _eventAggregator.GetEvent<ErrorOccurredEvent>().Publish(result);
        }

        /// <summary>
        /// 发布图像捕获事件
        /// Publish image captured event
        /// </summary>
        protected void PublishImageCaptured(ImageCapturedEventArgs args)
        {
            // No method in this class calls it; it is exposed for derived classes.
            _eventAggregator.GetEvent<ImageCapturedEvent>().Publish(args);
        }

        /// <summary>
        /// 发布校正完成事件
        /// Publish correction completed event
        /// </summary>
        protected void PublishCorrectionCompleted(CorrectionType type, DetectorResult result)
        {
            // Wraps the type and result in a new args object on each call.
            _eventAggregator.GetEvent<CorrectionCompletedEvent>().Publish(
                new CorrectionCompletedEventArgs(type, result));
        }

        #endregion

        #region 抽象方法（子类实现） | Abstract Methods (Child Class Implementation)

        /// <summary>
        /// 初始化探测器内部实现
        /// Initialize detector internal implementation
        /// </summary>
        protected abstract Task<DetectorResult> InitializeInternalAsync(CancellationToken cancellationToken);

        /// <summary>
        /// 启动连续采集内部实现
        /// Start continuous acquisition internal implementation
        /// </summary>
        protected abstract Task<DetectorResult> StartAcquisitionInternalAsync(CancellationToken cancellationToken);

        /// <summary>
        /// 停止采集内部实现
        /// Stop acquisition internal implementation
        /// </summary>
        protected abstract Task<DetectorResult> StopAcquisitionInternalAsync(CancellationToken cancellationToken);

        /// <summary>
        /// 单帧采集内部实现
        /// Single frame acquisition internal implementation
        /// </summary>
        protected abstract Task<DetectorResult> AcquireSingleFrameInternalAsync(CancellationToken cancellationToken);

        /// <summary>
        /// 暗场校正内部实现
        /// Dark correction internal implementation
        /// </summary>
        protected abstract Task<DetectorResult> DarkCorrectionInternalAsync(int frameCount, CancellationToken cancellationToken);

        /// <summary>
        /// 增益校正内部实现
        /// Gain correction internal implementation
        /// </summary>
        protected abstract Task<DetectorResult> GainCorrectionInternalAsync(int frameCount, CancellationToken cancellationToken);

        /// <summary>
        /// 自动校正内部实现
        /// Auto correction internal implementation
        /// </summary>
        protected abstract Task<DetectorResult> AutoCorrectionInternalAsync(int frameCount, CancellationToken cancellationToken);

        /// <summary>
        /// 坏像素校正内部实现
        /// Bad pixel correction internal implementation
        /// </summary>
        protected abstract Task<DetectorResult> BadPixelCorrectionInternalAsync(CancellationToken cancellationToken);

        #endregion

        #region IDisposable 实现 | IDisposable Implementation

        /// <summary>
        /// 释放资源
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            // Calls the virtual overload with disposing set to true so overrides can release their
            // managed resources, then tells the GC not to run a finalizer for this object.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 释放资源的虚方法
        /// Virtual method for disposing resources
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // The disposing branch is empty in this base class, so disposal here only sets the
            // flag that makes later calls skip the block.
            if (!_disposed)
            {
                if (disposing)
                {
                    // 释放托管资源 | Dispose managed resources
                }
                _disposed = true;
            }
        }

        #endregion
    }
}
