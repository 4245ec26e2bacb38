namespace MELVANOR.Hardware.RaySource.Comet.Messages.Commands
{
    /// <summary>
    /// Initialisiert die Verbindung zur Röntgenquelle.
    /// Parameter kommen aus Appsettings.XmlConfigs.RaySource Konfiguration.
    /// </summary>
    public class InitializeCommand : RaySourceCommand
    {
        public override string CommandType => "Initialize";

        /// <summary>
        /// A null here is left out of the JSON because NullValueHandling.Ignore is set.
        /// </summary>
        public string? IpAddress { get; set; }  // z.B. "192.168.10.20"
        /// <summary>
        /// Int fields are never omitted, so an unset Port is sent as 0.
        /// </summary>
        public int Port { get; set; }           // z.B. 55000
        public string? CpuName { get; set; }    // z.B. "192.168.10.20"
        public int SourcePort { get; set; }     // z.B. 50000
        public int StationNumber { get; set; }  // z.B. 1
    }
}
