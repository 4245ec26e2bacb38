namespace MELVANOR.Hardware.RaySource.Comet.Messages.Commands
{
    /// <summary>
    /// Setzt den Sollwert des Röhrenstroms (µA).
    /// Interner DLL-Aufruf: SetVoltageOrCurrent(current, false).
    /// </summary>
    public class SetCurrentCommand : RaySourceCommand
    {
        public override string CommandType => "SetCurrent";
        /// <summary>
        /// The value is in µA and passed as given; this message enforces no range.
        /// </summary>
        public float Current { get; set; }
    }
}
