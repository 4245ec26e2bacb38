namespace MELVANOR.Hardware.RaySource.Comet.Messages.Commands
{
    /// <summary>
    /// Startet die Auto-Zentrierung des Fokus (Filament-Position auto-justieren).
    /// </summary>
    public class AutoCenterCommand : RaySourceCommand
    {
        /// <summary>
        /// The string is for logging; decoding picks the subtype from $type, because Json.NET
        /// writes this get-only property but never sets it.
        /// </summary>
        public override string CommandType => "AutoCenter";
    }
}
