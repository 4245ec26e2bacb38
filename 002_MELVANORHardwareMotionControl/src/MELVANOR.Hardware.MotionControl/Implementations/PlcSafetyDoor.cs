/*
 * Controls the safety door through fixed PLC signal names: Open, Close and Stop queue boolean
 * writes, and UpdateStatus polls the interlock and status signals into the cached flag and status.
 * Open relies on the flag from the last UpdateStatus, so that call should come first.
 */
using MELVANOR.Hardware.MotionControl.Abstractions;
using MELVANOR.Hardware.MotionControl.Abstractions.Enums;
using MELVANOR.Hardware.Plc.Abstractions;

namespace MELVANOR.Hardware.MotionControl.Implementations;

/// <summary>
/// 基于 PLC 的安全门实现 | PLC-based Safety Door Implementation
/// </summary>
public class PlcSafetyDoor : SafetyDoorBase
{
    private readonly ISignalDataService _signalService;
    private bool _isInterlocked;

    public PlcSafetyDoor(ISignalDataService signalService)
    {
        _signalService = signalService ?? throw new ArgumentNullException(nameof(signalService));
    }

    /// <inheritdoc/>
    public override bool IsInterlocked => _isInterlocked;

    /// <inheritdoc/>
    public override MotionResult Open()
    {
        if (IsInterlocked) return MotionResult.Fail("联锁信号有效，禁止开门 | Interlock active, door open blocked");
        _signalService.EnqueueWrite("MC_Door_Open", true);
        // This local Opening is replaced by the PLC's value on the next UpdateStatus.
        _status = DoorStatus.Opening;
        return MotionResult.Ok();
    }

    /// <inheritdoc/>
    public override MotionResult Close()
    {
        // Close is not gated by the interlock.
        _signalService.EnqueueWrite("MC_Door_Close", true);
        _status = DoorStatus.Closing;
        return MotionResult.Ok();
    }

    /// <inheritdoc/>
    public override MotionResult Stop()
    {
        _signalService.EnqueueWrite("MC_Door_Stop", true);
        return MotionResult.Ok();
    }

    /// <inheritdoc/>
    public override void UpdateStatus()
    {
        // Interlocked only when the byte equals exactly 10; any other value, including 1, clears
        // the flag.
        _isInterlocked = _signalService.GetValueByName<byte>("MC_Door_Interlock") == 10;

        var statusVal = _signalService.GetValueByName<int>("MC_Door_Status");
        // Codes 1 to 6 map to door states; 0, negatives and anything above 6 become Unknown.
        _status = statusVal switch
        {
            1 => DoorStatus.Opening,
            2 => DoorStatus.Open,
            3 => DoorStatus.Closing,
            4 => DoorStatus.Closed,
            5 => DoorStatus.Locked,
            6 => DoorStatus.Error,
            _ => DoorStatus.Unknown
        };
    }
}
