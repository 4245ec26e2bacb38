namespace MELVANOR.Hardware.RaySource.Comet.Messages.Commands
{
    /// <summary>
    /// Fragt alle Fehlercodes ab (System, HSG, Tube, TubeVac).
    /// 
    /// ACHTUNG: DLL liefert raw Hex-Codes (z.B. "0000", "1808").
    /// Der MCP-Server muss diese Codes in lesbaren Text konvertieren (+ CSV-Log + Telegram).
    /// </summary>
    public class ReadErrorsCommand : RaySourceCommand
    {
        /// <summary>
        /// It is answered with an ErrorDataResponse whose four fields stay raw hex strings.
        /// </summary>
        public override string CommandType => "ReadErrors";
    }
}
