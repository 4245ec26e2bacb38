namespace MELVANOR.Hardware.RaySource.Comet.Messages.Commands
{
    /// <summary>
    /// Schaltet das TXI ein.
    /// </summary>
    public class TxiOnCommand : RaySourceCommand
    {
        /// <summary>
        /// Has no parameters; the outcome can be read afterwards from StatusResponse.TxiStatus.
        /// </summary>
        public override string CommandType => "TxiOn";
    }
}
