namespace MELVANOR.Hardware.RaySource.Comet.Messages.Commands
{
    /// <summary>
    /// Liest den vollständigen Systemstatus.
    /// Interner DLL-Aufruf: GetStatus().
    /// 
    /// Gibt 14 Status-Properties zurück: VacuumStatus, PowerMode, TxiStatus, etc.
    /// ACHTUNG: VacuumStatus liefert RUHELOS going_high etc. (nicht event-basiert).
    /// 
    /// WICHTIG: ConnectVariables muss vorher aufgerufen worden sein.
    /// </summary>
    public class ReadSystemStatusCommand : RaySourceCommand
    {
        /// <summary>
        /// It is answered with a StatusResponse; VacuumStatus is polled state, so a change shows
        /// only on the next read.
        /// </summary>
        public override string CommandType => "ReadSystemStatus";
    }
}
