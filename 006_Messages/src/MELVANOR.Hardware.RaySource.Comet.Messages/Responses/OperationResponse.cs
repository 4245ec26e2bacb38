namespace MELVANOR.Hardware.RaySource.Comet.Messages.Responses
{
    /// <summary>
    /// Response für generische Operationen: TurnOn, TurnOff, WarmUp, Training, etc.
    /// </summary>
    public class OperationResponse : RaySourceResponse
    {
        /// <summary>
        /// Any runtime type placed here must also pass MessageTypeBinder, or reading the message
        /// back returns null.
        /// </summary>
        public object? Data { get; set; }  // Optionale Daten
    }
}
