namespace MELVANOR.Hardware.RaySource.Comet.Messages.Responses
{
    /// <summary>
    /// Response für ReadErrors.
    /// DLL liefert ACHTUNG raw Hex-Codes (z.B. "0000", "1808").
    /// 
    /// Konvertierung muss MCP-Server machen.
    /// </summary>
    public class ErrorDataResponse : RaySourceResponse
    {
        /// <summary>
        /// These are strings, not ints, so leading zeros as in "0000" survive the round trip; null
        /// fields are left out of the JSON.
        /// </summary>
        public string? SystemError { get; set; }   // 4-stelliger Hex-Code, z.B. "0000"
        public string? HSGError { get; set; }       // 4-stelliger Hex-Code, z.B. "0000"
        public string? TubeError { get; set; }      // 4-stelliger Hex-Code, z.B. "0000"
        public string? TubeVacError { get; set; }   // 4-stelliger Hex-Code, z.B. "0000"
    }
}
