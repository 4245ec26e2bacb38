using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using MELVANOR.Hardware.RaySource.Comet.Messages.Commands;
using MELVANOR.Hardware.RaySource.Comet.Messages.Responses;

namespace MELVANOR.Hardware.RaySource.Comet.Messages
{
    /// <summary>
    /// Statische Helfer-Klasse für JSON Serialisierung/Deserialisierung der Messages.
    /// 
    /// Konfiguriert Newtonsoft.Json mit TypeNameHandling.All, damit Polymorphie erhalten bleibt.
    /// Das bedeutet: das $type-Feld wird in den JSON-Output geschrieben/gelesen.
    /// 
    /// Formatting wird explizit auf Formatting.None gesetzt (kompaktes JSON ohne Einrückung).
    /// Das ist wichtig bei NDJSON, da dort jede Message in genau einer Zeile stehen muss.
    /// </summary>
    public static class MessageSerializer
    {
        /// <summary>
        /// Einmalige Konfiguration für alle Serialisierungsvorgänge.
        /// 
        /// TypeNameHandling.All = $type-Feld wird immer geschrieben, damit die Polymorphie
        /// erhalten bleibt (z.B. InitializeCommand statt nur RaySourceCommand).
        /// 
        /// NullValueHandling.Ignore = kein buntes null-JSON.
        /// 
        /// SerializationBinder = beim Lesen sind nur Message-Typen und einfache Datentypen erlaubt.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.All,
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None, // WICHTIG: Kein Formatting.Indented für NDJSON
            SerializationBinder = new MessageTypeBinder()
        };

        /// <summary>
        /// Serialisiert ein Message-Objekt in einen JSON-String.
        /// Erzeugt genau 1 Zeile (NDJSON-kompatibel, keine Leerzeichen/Zeilenenden außerhalb von Strings).
        /// </summary>
        /// <param name="obj">Message-Objekt zum Serialisieren</param>
        /// <returns>JSON-String in einer Zeile</returns>
        public static string Serialize<T>(T obj)
        {
            // TypeNameHandling.All writes $type for the runtime type, so
            // Serialize<RaySourceCommand>(cmd) still emits the concrete subtype.
            return JsonConvert.SerializeObject(obj, Settings);
        }

        /// <summary>
        /// Deserialisiert einen JSON-String in das angegebene .NET-Typ-Objekt.
        /// Nutzt das $type-Feld, um bei polymorphen Klassen den richtigen Subtyp zu rekonstruieren.
        /// 
        /// Beispiel:
        /// var cmd = MessageSerializer.Deserialize<RaySourceCommand>(jsonLine);
        /// Wenn der JSON ein InitializeCommand-$type hat, wird wirklich ein InitializeCommand
        /// zurückgegeben (nicht nur ein RaySourceCommand).
        /// </summary>
        /// <typeparam name="T">Ziel-Typ (z.B. RaySourceCommand oder RaySourceResponse)</typeparam>
        /// <param name="json">JSON-String (1 Zeile, keine Zeilenumbrüche außerhalb von Strings)</param>
        /// <returns>Deserialisiertes .NET-Objekt, oder null wenn das JSON ungültig ist</returns>
        public static T? Deserialize<T>(string json) where T : class
        {
            // A null json throws ArgumentNullException, which this catch does not handle.
            try
            {
                // If $type names a type that is not assignable to T, a JsonSerializationException
                // is thrown and the method returns null.
                return JsonConvert.DeserializeObject<T>(json, Settings);
            }
            catch (JsonException)
            {
                // Ungültiges JSON oder unbekannter $type → null zurückgeben
                return null;
            }
        }

        /// <summary>
        /// Deserialisiert einen JSON-String in einen Command.
        /// Unterstützt alle konkreten Command-Typen mit $type (z.B. InitializeCommand, TurnOnCommand).
        /// </summary>
        /// <param name="json">JSON-String</param>
        /// <returns>Deserialisierter RaySourceCommand (oder null bei Fehler)</returns>
        public static RaySourceCommand? DeserializeCommand(string json)
        {
            // Null here means invalid JSON, a rejected $type, or a $type that is not a command.
            return Deserialize<RaySourceCommand>(json);
        }

        /// <summary>
        /// Deserialisiert einen JSON-String in eine Response.
        /// Unterstützt alle konkreten Response-Typen mit $type (z.B. StatusResponse, OperationResponse).
        /// </summary>
        /// <param name="json">JSON-String</param>
        /// <returns>Deserialisierter RaySourceResponse (oder null bei Fehler)</returns>
        public static RaySourceResponse? DeserializeResponse(string json)
        {
            // Null here also comes back for a valid command JSON, since its $type does not fit
            // RaySourceResponse.
            return Deserialize<RaySourceResponse>(json);
        }

        /// <summary>
        /// Lässt beim Lesen von $type nur Typen dieser Assembly sowie einfache Daten- und Collection-Typen zu.
        /// </summary>
        private sealed class MessageTypeBinder : ISerializationBinder
        {
            /// <summary>
            /// Delegating keeps the normal name resolution and only adds the filter on top.
            /// </summary>
            private static readonly DefaultSerializationBinder Inner = new DefaultSerializationBinder();

            public Type BindToType(string? assemblyName, string typeName)
            {
                // Resolution runs before the check, so an unknown name already fails in the inner
                // binder, still as a JsonException.
                Type type = Inner.BindToType(assemblyName, typeName);
                if (!IsAllowed(type))
                {
                    // This must stay a JsonSerializationException so that the catch in Deserialize
                    // turns it into null.
                    throw new JsonSerializationException("Type not allowed: " + typeName);
                }
                return type;
            }

            public void BindToName(Type serializedType, out string? assemblyName, out string? typeName)
            {
                // Writing is not filtered; only reading is restricted.
                Inner.BindToName(serializedType, out assemblyName, out typeName);
            }

            private static bool IsAllowed(Type type)
            {
                // Every type in this assembly passes, including all command and response classes.
                if (type.Assembly == typeof(MessageSerializer).Assembly)
                    return true;
                // Leaf types that carry only data.
                if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                    || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid))
                    return true;
                // The element type is checked, so string[] passes and arrays of types from other
                // assemblies fail.
                if (type.IsArray)
                    return IsAllowed(type.GetElementType()!);
                // List<string> and int? pass because every type argument passes;
                // Dictionary<string, object> fails on object.
                if (type.IsGenericType
                    && (type.Namespace == "System.Collections.Generic" || type.GetGenericTypeDefinition() == typeof(Nullable<>)))
                    return type.GetGenericArguments().All(IsAllowed);
                // Everything else is rejected, including plain object.
                return false;
            }
        }
    }
}
