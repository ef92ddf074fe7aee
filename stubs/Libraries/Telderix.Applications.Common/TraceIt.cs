// Stand-in for the outside library Telderix.Applications.Common: TraceIt formats a log line and
// writes it, with its level, to standard error.
using System;

namespace Telderix.Applications.Common
{
    public class TraceIt
    {
        public static readonly TraceIt Singleton = new TraceIt();

        private TraceIt()
        {
        }

        public void LogCritical(string format, params object[] args) { Write("CRITICAL", format, args); }
        public void LogError(string format, params object[] args) { Write("ERROR", format, args); }
        public void LogWarn(string format, params object[] args) { Write("WARN", format, args); }
        public void LogInfo(string format, params object[] args) { Write("INFO", format, args); }
        public void LogVerbose(string format, params object[] args) { Write("VERBOSE", format, args); }

        private static void Write(string level, string format, object[] args)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, string.Format(format, args));
        }
    }
}
