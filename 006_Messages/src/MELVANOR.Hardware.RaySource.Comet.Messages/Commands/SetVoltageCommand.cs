namespace MELVANOR.Hardware.RaySource.Comet.Messages.Commands
{
    /// <summary>
    /// Setzt den Sollwert der Röhrenspannung (kV).
    /// Interner DLL-Aufruf: SetVoltageOrCurrent(voltage, true).
    /// </summary>
    public class SetVoltageCommand : RaySourceCommand
    {
        public override string CommandType => "SetVoltage";
        /// <summary>
        /// The value is in kV; as a float, 60 is written to the JSON as 60.0.
        /// </summary>
        public float Voltage { get; set; }
    }
}
