namespace MELVANOR.Hardware.RaySource.Comet.Messages.Commands
{
    /// <summary>
    /// Schaltet die Röntgenquelle aus.
    /// </summary>
    public class TurnOffCommand : RaySourceCommand
    {
        /// <summary>
        /// The string is for logging; decoding relies on $type, not on this value.
        /// </summary>
        public override string CommandType => "TurnOff";
    }
}
