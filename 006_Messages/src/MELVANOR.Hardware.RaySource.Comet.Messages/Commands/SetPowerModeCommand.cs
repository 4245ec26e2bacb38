namespace MELVANOR.Hardware.RaySource.Comet.Messages.Commands
{
    /// <summary>
    /// Setzt den Power-Modus der Röntgenquelle.
    /// Werte: 0 = Standby, 1 = Operation.
    /// </summary>
    public class SetPowerModeCommand : RaySourceCommand
    {
        public override string CommandType => "SetPowerMode";
        /// <summary>
        /// Only 0 and 1 have a meaning; other ints are not rejected here.
        /// </summary>
        public int Mode { get; set; }
    }
}
