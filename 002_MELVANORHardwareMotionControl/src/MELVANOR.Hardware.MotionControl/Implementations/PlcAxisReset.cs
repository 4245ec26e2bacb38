using System;
using MELVANOR.Hardware.MotionControl.Abstractions;
using MELVANOR.Hardware.Plc.Abstractions;

namespace MELVANOR.Hardware.MotionControl.Implementations
{
    /// <summary>
    /// 轴复位位实现 — 返回 PLC 复位位状态
    /// Axis reset bit implementation — mirrors PLC reset bit status
    /// </summary>
    public class PlcAxisReset : IAxisReset
    {
        private readonly ISignalDataService _signalService;
        private bool _isResetDone;

        public PlcAxisReset(ISignalDataService signalService)
        {
            _signalService = signalService ?? throw new ArgumentNullException(nameof(signalService));
        }

        public bool IsResetDone => _isResetDone;

        /// <summary>
        /// 触发轴复位 — 写 PLC 轴复位位信号
        /// Trigger axis reset — write PLC axis reset bit signal
        /// </summary>
        public MotionResult Reset()
        {
            _signalService.EnqueueWrite("MC_Axis_Reset", true);
            return MotionResult.Ok();
        }

        public void UpdateStatus()
        {
            _isResetDone = _signalService.GetValueByName<bool>("MC_Axis_ResetDone");
        }
    }
}
