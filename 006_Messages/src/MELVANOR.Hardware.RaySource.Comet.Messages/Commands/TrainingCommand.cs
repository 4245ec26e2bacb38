namespace MELVANOR.Hardware.RaySource.Comet.Messages.Commands
{
    /// <summary>
    /// Startet den Training-Modus (Pre-Warmung).
    /// Dauert eine Weile, sendet Push beim Abschluss.
    /// </summary>
    public class TrainingCommand : RaySourceCommand
    {
        /// <summary>
        /// Completion arrives later as a push response, not as the direct reply.
        /// </summary>
        public override string CommandType => "Training";
    }
}
