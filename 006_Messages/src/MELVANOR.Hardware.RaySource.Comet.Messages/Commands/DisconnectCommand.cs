namespace MELVANOR.Hardware.RaySource.Comet.Messages.Commands
{
    /// <summary>
    /// Trennt die TCP-Verbindung zur Röntgenquelle.
    /// </summary>
    public class DisconnectCommand : RaySourceCommand
    {
        /// <summary>
        /// Get-only, so it is written to the JSON but never read back.
        /// </summary>
        public override string CommandType => "Disconnect";
    }
}
