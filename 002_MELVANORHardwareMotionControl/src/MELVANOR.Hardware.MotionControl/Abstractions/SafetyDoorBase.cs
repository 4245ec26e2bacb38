using MELVANOR.Hardware.MotionControl.Abstractions.Enums;

namespace MELVANOR.Hardware.MotionControl.Abstractions;

/// <summary>
/// 安全门抽象基类 | Safety Door Base Class
/// </summary>
public abstract class SafetyDoorBase : ISafetyDoor
{
    protected DoorStatus _status = DoorStatus.Unknown;

    /// <inheritdoc/>
    public abstract bool IsInterlocked { get; }

    /// <inheritdoc/>
    public DoorStatus Status => _status;

    /// <inheritdoc/>
    public abstract MotionResult Open();
    /// <inheritdoc/>
    public abstract MotionResult Close();
    /// <inheritdoc/>
    public abstract MotionResult Stop();
    /// <inheritdoc/>
    public abstract void UpdateStatus();
}
