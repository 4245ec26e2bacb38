namespace MELVANOR.Hardware.RaySource.Comet.Messages.Commands
{
    /// <summary>
    /// Startet den Warm-Up-Prozess (Bright Shield Aufwärmung).
    /// Sendet Push beim Abschluss.
    /// </summary>
    public class WarmUpCommand : RaySourceCommand
    {
        /// <summary>
        /// Completion is signalled by a later push; WarmUpStatus in StatusResponse reports progress
        /// meanwhile.
        /// </summary>
        public override string CommandType => "WarmUp";
    }
}
