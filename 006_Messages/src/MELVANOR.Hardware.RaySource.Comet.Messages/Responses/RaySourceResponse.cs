namespace MELVANOR.Hardware.RaySource.Comet.Messages.Responses
{
    /// <summary>
    /// Abstrakte Basisklasse für alle RaySource Responses.
    /// 
    /// Polymorphie-Pattern:
    /// - Alle Response-Klassen erben von dieser Basis
    /// - TypeNameHandling.All in JsonSerializerSettings sorgt dafür dass $type mitgesendet wird
    /// - Deserialisierung rekonstruiert den richtigen Subtype (z.B. StatusResponse aus JSON)
    /// 
    /// FEHLERBEHANDLUNG:
    /// Wenn Success == false, wird ErrorMessage befüllt mit dem Fehlergrund ("DLL error: Init failed").
    /// </summary>
    public abstract class RaySourceResponse
    {
        /// <summary>
        /// true wenn der Befehl erfolgreich ausgeführt wurde.
        /// false = DLL hat Fehler zurückgegeben oder Exception aufgetreten.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Fehlermeldung wenn Success==false.
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// true wenn dies ein PUSH-Event ist (ungefragte Nachricht von der Quelle).
        /// Beispiel: VacuumStarted, ReadyForXRay.
        /// 
        /// Wird vom LiveKit-Frontend verwendet um Live-Status zu zeigen.
        /// </summary>
        public bool IsPush { get; set; }

        /// <summary>
        /// Typ des PUSH-Events (wenn IsPush==true).
        /// Werte: "VacuumStarted", "VacuumReached", "ReadyForXRay".
        /// </summary>
        public string? PushType { get; set; }
    }
}
