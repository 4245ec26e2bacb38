/*
 * Holds one test-bench log line and formats it as timestamp, level, message.
 */
namespace MELVANOR.Hardware.PLC.ViewModels
{
    public class LogEntry
    {
        public string Timestamp { get; set; }
        public TestBenchLogLevel Level { get; set; }
        public string Message { get; set; }

        public string DisplayText => $"[{Timestamp}] [{Level}] {Message}";
    }
}
