using System;

namespace MELVANOR.Hardware.RaySource.Comet.Messages.Commands
{
    /// <summary>
    /// Abstrakte Basisklasse für alle RaySource Commands.
    /// 
    /// Polymorphie-Pattern:
    /// - Alle Command-Klassen erben von dieser Basis
    /// - TypeNameHandling.All in JsonSerializerSettings sorgt dafür dass $type mitgesendet wird
    /// - Deserialisierung rekonstruiert den richtigen Subtype (z.B. InitializeCommand aus JSON)
    /// 
    /// JSON-Beispiel mit $type:
    /// {"$type":"XP.Hardware.RaySource.Comet.Messages.Commands.InitializeCommand, XP.Hardware.RaySource.Comet.Messages",
    ///  "CommandType":"Initialize","IpAddress":"192.168.10.20","Port":55000,...}
    /// </summary>
    public abstract class RaySourceCommand
    {
        /// <summary>
        /// Typ des Commands als String für Logging/Database.
        /// Abstrakter Getter gibt in Subklassen konkreten Typ-String zurück (z.B. "Initialize").
        /// </summary>
        public abstract string CommandType { get; }
    }
}
