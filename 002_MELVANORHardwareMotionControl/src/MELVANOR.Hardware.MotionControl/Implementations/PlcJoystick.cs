/*
 * Mirrors one PLC byte as a joystick-active flag. UpdateStatus reads the signal and caches the
 * result, and IsJoystickActive returns that cached value until the next UpdateStatus call.
 */
using System;
using MELVANOR.Hardware.MotionControl.Abstractions;
using MELVANOR.Hardware.Plc.Abstractions;

namespace MELVANOR.Hardware.MotionControl.Implementations
{
    /// <summary>
    /// 摇杆控制状态读取 — 返回摇杆控制是否激活
    /// Joystick control status read — mirrors joystick control active state
    /// </summary>
    public class PlcJoystick : IJoystick
    {
        private readonly ISignalDataService _signalService;
        private bool _isJoystickActive;

        public PlcJoystick(ISignalDataService signalService)
        {
            _signalService = signalService ?? throw new ArgumentNullException(nameof(signalService));
        }

        public bool IsJoystickActive => _isJoystickActive;

        public void UpdateStatus()
        {
            // The joystick counts as active only when the byte equals exactly 10; any other value,
            // such as 0 or 1, reads as inactive.
            _isJoystickActive = _signalService.GetValueByName<byte>("MC_Joystick_Active") == 10;
        }
    }
}
