/*
 * Defines the exception type the PLC code raises, constructed from a message and optionally from
 * an inner exception as well.
 */
namespace MELVANOR.Hardware.Plc.Exceptions
{
    /// <summary>
    /// PLC异常
    /// PLC exception
    /// </summary>
    public class PlcException : Exception
    {
        public PlcException(string message)
            : base(message)
        {
        }

        public PlcException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
