namespace MELVANOR.Hardware.RaySource.Comet.Messages.Responses
{
    /// <summary>
    /// Vollständige Systemstatus-Response von ReadSystemStatus / GetStatus.
    /// Enthält alle 14 Status-Properties aus der DLL.
    /// 
    /// ACHTUNG VacuumStatus:
    /// DLL liefert RUHELOS going_high / going_low / safe_high (KEINE .NET events!).
    /// LiveKit-Frontend wird diese Werte interpretieren müssen.
    /// </summary>
    public class StatusResponse : RaySourceResponse
    {
        // === VOLTAGE / CURRENT ===
        public float SetVoltage { get; set; }       // Sollwert Spannung (kV)
        /// <summary>
        /// Float fields default to 0 and are always written, so 0 cannot mark a value that was
        /// never read.
        /// </summary>
        public float ActualVoltage { get; set; }    // Istwert Spannung (kV)
        public float SetCurrent { get; set; }       // Sollwert Strom (µA)
        public float ActualCurrent { get; set; }    // Istwert Strom (µA)

        // === XRAY STATE ===
        public bool IsXRayOn { get; set; }          // true = Röntgen-Emission aktiv

        // === STATUS STRINGS (RUHELOS) ===
        public string? WarmUpStatus { get; set; }   // "brightshield done" / progress
        /// <summary>
        /// This is a snapshot taken at read time; a change shows only on the next ReadSystemStatus.
        /// </summary>
        public string? VacuumStatus { get; set; }   // "going_high" / "going_low" / "safe_high"
        public string? StartUpStatus { get; set; }  // "done" / "pending"
        public string? AutoCenterStatus { get; set; } // "done" / "pending"
        public string? FilamentAdjustStatus { get; set; } // "done" / "pending"

        // === INTERLOCK ===
        public bool IsInterlockActive { get; set; } // true = Interlock OK, Betrieb möglich

        // === WATCHDOG / POWER ===
        public string? WatchdogStatus { get; set; } // "not_expired" / "expired"
        /// <summary>
        /// String fields stay null when unset and are then left out of the JSON.
        /// </summary>
        public string? PowerMode { get; set; }      // "operation" / "standby"

        // === TXI ===
        public string? TxiStatus { get; set; }      // "idle" / "X-Ray is ON"
    }
}
