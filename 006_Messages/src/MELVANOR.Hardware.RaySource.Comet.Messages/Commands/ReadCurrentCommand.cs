namespace MELVANOR.Hardware.RaySource.Comet.Messages.Commands
{
    /// <summary>
    /// Liest den Röhrenstrom (µA).
    /// Interner DLL-Aufruf: GetVariable(Param.ActCurrent).
    /// 
    /// WICHTIG: ConnectVariables muss vorher aufgerufen worden sein.
    /// </summary>
    public class ReadCurrentCommand : RaySourceCommand
    {
        /// <summary>
        /// A read before ConnectVariables is not blocked here; the sender owns the order.
        /// </summary>
        public override string CommandType => "ReadCurrent";
    }
}
