/*
 * Drives a PlcMotionSystem against an in-memory signal table to check when linear and rotary axes
 * accept commands. A move or homing keeps an axis busy until UpdateAllStatus reads the target
 * position back from the PLC, while Stop frees it at once.
 */
using MELVANOR.Hardware.MotionControl.Abstractions.Enums;
using MELVANOR.Hardware.MotionControl.Config;
using MELVANOR.Hardware.MotionControl.Implementations;
using MELVANOR.Hardware.Plc.Abstractions;
using Xunit;

namespace Backend.Tests.Motion;

public class AxisTests
{
    // PLC 信号表：写入即生效 | The PLC's signals: a write is what the next read sees
    private sealed class Signals : Dictionary<string, object>, ISignalDataService
    {
        public object? GetValueByName(string signalName) => TryGetValue(signalName, out var v) ? v : null;
        /// <summary>
        /// The generic read unboxes directly, so each value must be stored with the exact type the
        /// reader asks for, here float positions.
        /// </summary>
        public T? GetValueByName<T>(string signalName) => TryGetValue(signalName, out var v) ? (T)v : default;
        /// <summary>
        /// Writes take effect immediately and always report success, so the test never waits on PLC
        /// timing.
        /// </summary>
        public bool EnqueueWrite(string signalName, object value) { this[signalName] = value; return true; }
        public Task<bool> WriteDirectWithVerify(string signalName, object value) => Task.FromResult(EnqueueWrite(signalName, value));
    }

    [Fact]
    public void Axes_TakeTheNextCommand_OnceTheLastMoveOrHomingIsDone()
    {
        var plc = new Signals();
        var system = new PlcMotionSystem(new MotionControlConfig
        {
            LinearAxes = { [AxisId.SourceZ] = new LinearAxisConfig { Min = -10, Max = 600 } },
            RotaryAxes = { [RotaryAxisId.DetectorSwing] = new RotaryAxisConfig { Min = -45, Max = 45 } }
        }, plc);
        var z = system.GetLinearAxis(AxisId.SourceZ);
        var swing = system.GetRotaryAxis(RotaryAxisId.DetectorSwing);

        Assert.True(z.MoveToTarget(100).Success);
        Assert.True(swing.MoveToTarget(30).Success);
        // No positions were reported yet, so after this update both axes are still moving and
        // refuse a new target.
        system.UpdateAllStatus();
        Assert.False(z.MoveToTarget(200).Success);                  // 未到位 | still on its way
        Assert.False(swing.MoveToTarget(10).Success);

        plc["MC_SourceZ_Pos"] = 100f;                                // PLC 到位 | the PLC reports the targets reached
        plc["MC_DetSwing_Angle"] = 30f;
        system.UpdateAllStatus();
        Assert.Equal((AxisStatus.Idle, AxisStatus.Idle), (z.Status, swing.Status));
        Assert.True(z.MoveToTarget(200).Success);
        Assert.True(swing.MoveToTarget(10).Success);

        Assert.True(z.Stop().Success);                               // 停止后可再移动 | a stopped move leaves the axis free
        Assert.True(z.MoveToTarget(50).Success);

        // Z is homed straight from its move to 50, and the swing axis is stopped first; jogging Z
        // is refused until an update reads position 0 back.
        Assert.True(z.Home().Success);
        Assert.True(swing.Stop().Success);
        Assert.True(swing.Home().Success);
        Assert.False(z.JogStart(true).Success);                      // 回零中 | homing
        plc["MC_SourceZ_Pos"] = 0f;
        plc["MC_DetSwing_Angle"] = 0f;
        system.UpdateAllStatus();
        Assert.True(z.JogStart(true).Success);
        Assert.True(swing.JogStart(false).Success);
    }
}
