using System;
using System.Diagnostics;

namespace SharedUtils
{
    /// <summary>
    /// Writes the program's messages to the "Application" event log under the source AppName.
    /// </summary>
    internal static class LogHelper
    {
        public enum LogTarget
        {
            EventLog
        }

        public enum LogType
        {
            Info,
            Erro
        }

        public static string AppName { get; set; }

        public static void Log(LogTarget target, string message, LogType type)
        {
            try
            {
                using (EventLog eventLog = new EventLog("Application") { Source = AppName })
                {
                    eventLog.WriteEntry(message, type == LogType.Erro ? EventLogEntryType.Error : EventLogEntryType.Information);
                }
            }
            catch (Exception ex)
            {
                // A log that can't be written must not stop the program.
                Trace.WriteLine(AppName + ": " + message + " (" + ex.Message + ")");
            }
        }
    }
}
