using System.Diagnostics;

namespace RotatorFWUpdate
{
    /// <summary>
    /// Writes the program's log messages, each with its level, through System.Diagnostics.Trace.
    /// </summary>
    public static class EventLogger
    {
        public static void LogMessage(string message, TraceLevel level)
        {
            Trace.WriteLine(message, level.ToString());
        }
    }
}
