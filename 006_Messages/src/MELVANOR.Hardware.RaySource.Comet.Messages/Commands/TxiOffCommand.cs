namespace MELVANOR.Hardware.RaySource.Comet.Messages.Commands
{
    /// <summary>
    /// Schaltet das TXI aus.
    /// </summary>
    public class TxiOffCommand : RaySourceCommand
    {
        /// <summary>
        /// Has no parameters; the outcome can be read afterwards from StatusResponse.TxiStatus.
        /// </summary>
        public override string CommandType => "TxiOff";
    }
}
