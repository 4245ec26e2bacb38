/*
 * Parameterless command that requests filament voltage calibration; only its type and type string
 * set it apart.
 */
namespace MELVANOR.Hardware.RaySource.Comet.Messages.Commands
{
    /// <summary>
    /// Startet die Filament-Spannungskalibrierung.
    /// </summary>
    public class FilamentCalibrationCommand : RaySourceCommand
    {
        /// <summary>
        /// Fixed name returned through the base class's abstract CommandType property.
        /// </summary>
        public override string CommandType => "FilamentCalibration";
    }
}
