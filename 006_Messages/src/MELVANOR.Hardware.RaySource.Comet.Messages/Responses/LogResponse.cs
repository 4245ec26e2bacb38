namespace MELVANOR.Hardware.RaySource.Comet.Messages.Responses
{
    /// <summary>
    /// Response für ReadErrors-Log (Fehlermeldungen nach Error-Check).
    /// </summary>
    public class LogResponse : RaySourceResponse
    {
        public string? Level { get; set; }       // "Error", "Warning", "Info", etc.
        public string? Message { get; set; }     // Log-Meldung
        /// <summary>
        /// A null value is omitted; string[] passes MessageTypeBinder because its element type is
        /// string.
        /// </summary>
        public string[]? Args { get; set; }      // Optionale Argumente
    }
}
