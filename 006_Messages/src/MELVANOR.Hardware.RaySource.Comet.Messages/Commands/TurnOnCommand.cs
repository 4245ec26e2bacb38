namespace MELVANOR.Hardware.RaySource.Comet.Messages.Commands
{
    /// <summary>
    /// Schaltet die Röntgenquelle ein.
    /// Sendet eine Push-Response mit PushType "ReadyForXRay" wenn StatusMessage vom DLL-Event empfangen wird.
    /// </summary>
    public class TurnOnCommand : RaySourceCommand
    {
        /// <summary>
        /// ReadyForXRay arrives later as a response with IsPush true and PushType set.
        /// </summary>
        public override string CommandType => "TurnOn";
    }
}
