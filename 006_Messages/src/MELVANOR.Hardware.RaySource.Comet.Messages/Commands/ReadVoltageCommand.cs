namespace MELVANOR.Hardware.RaySource.Comet.Messages.Commands
{
    /// <summary>
    /// Liest die Röhrenspannung (kV).
    /// Interner DLL-Aufruf: GetVariable(Param.ActVoltage).
    /// 
    /// WICHTIG: ConnectVariables muss vorher aufgerufen worden sein.
    /// </summary>
    public class ReadVoltageCommand : RaySourceCommand
    {
        /// <summary>
        /// The ConnectVariables precondition also applies here, and this message does not check it.
        /// </summary>
        public override string CommandType => "ReadVoltage";
    }
}
