// Stand-in for the home-automation host's logger (SystemLogger), which no registry serves:
// writes each entry as one line (time, level, domain, description) to standard error.
using System;

namespace SystemLogger
{
    public class LogEntry
    {
        public string Domain { get; set; }
        public Logger.LogLevel Level { get; set; }
        public string Description { get; set; }
    }

    public class Logger
    {
        public enum LogLevel
        {
            INFO,
            INFORM,
            WARN,
            WARNING,
            ERROR,
            Error
        }

        private static readonly Logger _instance = new Logger();

        public static Logger Instance
        {
            get { return _instance; }
        }

        public void WriteToLog(LogEntry entry)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + entry.Level + " " + entry.Domain + " " + entry.Description);
        }
    }
}
