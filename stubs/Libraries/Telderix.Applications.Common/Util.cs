// Stand-in for the outside library Telderix.Applications.Common: Util logs SQL errors, marks
// transient ones (deadlock, timeout) for retry, lists nested exception messages and creates folders.
using System;
using System.Data.SqlClient;
using System.IO;
using System.Text;

namespace Telderix.Applications.Common
{
    public static class Util
    {
        private const int TimeoutErrorNumber = -2;

        public static void HandleSqlException(RetryManager rm, SqlException ex)
        {
            LogSqlError(ex);
            if (rm.WasDeadlocked(ex) || ex.Number == TimeoutErrorNumber)
            {
                rm.RequestRetry();
            }
        }

        public static void LogSqlError(SqlException ex)
        {
            foreach (SqlError error in ex.Errors)
            {
                TraceIt.Singleton.LogError("SQL error {0} (state {1}, class {2}) in '{3}' line {4}: {5}",
                    error.Number, error.State, error.Class, error.Procedure, error.LineNumber, error.Message);
            }
        }

        public static string ShowAllExceptions(Exception ex, bool includeStackTrace)
        {
            var sb = new StringBuilder();
            for (var current = ex; current != null; current = current.InnerException)
            {
                sb.AppendFormat("{0}: {1}", current.GetType().Name, current.Message).AppendLine();
                if (includeStackTrace)
                {
                    sb.AppendLine(current.StackTrace);
                }
            }
            return sb.ToString();
        }

        public static bool CreateDirectoryIfRequired(string folder)
        {
            try
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
            }
            catch (Exception ex)
            {
                TraceIt.Singleton.LogError("Could not create folder {0}: {1}", folder, ex.Message);
            }
            return Directory.Exists(folder);
        }
    }
}
