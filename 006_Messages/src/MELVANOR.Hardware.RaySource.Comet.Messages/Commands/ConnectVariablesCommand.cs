namespace MELVANOR.Hardware.RaySource.Comet.Messages.Commands
{
    /// <summary>
    /// Verbindet (liest) alle Systemstatus-Variablen von der Röntgenquelle.
    /// Muss aufgerufen werden bevor ReadVoltage, ReadCurrent, ReadSystemStatus möglich sind.
    /// </summary>
    public class ConnectVariablesCommand : RaySourceCommand
    {
        /// <summary>
        /// Must be sent before ReadVoltage, ReadCurrent or ReadSystemStatus; this type does not
        /// enforce that order.
        /// </summary>
        public override string CommandType => "ConnectVariables";
    }
}
