/*
 * A base class for data access that holds a connection string and gives subclasses helpers around
 * SqlConnection. Connect and Disconnect report success as a bool and catch and log their
 * exceptions instead of throwing. The other helpers log deadlocks that a RetryManager detects and
 * log stored procedure run times, as a warning from 100 ms.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Telderix.Applications.Common;

namespace DataLoader.Common.DAL
{
    public class DatabaseInterface
    {
        protected readonly string connectionString;

        public DatabaseInterface(string connectionString)
        {
            this.connectionString = connectionString;
        }

        protected bool IsConnected(SqlConnection connection)
        {
            return (ConnectionState.Open == connection.State);
        }

        /// <summary>
        /// Uses the connection string passed in, not the stored field. It returns true when the
        /// connection is already open and opens it only from Closed; any other state, such as
        /// Connecting or Broken, is logged and gives false.
        /// </summary>
        protected bool Connect(string conectionString, SqlConnection connection)
        {
            var success = false;
            try
            {
                
                if (!String.IsNullOrEmpty(conectionString))
                {
                    if (this.IsConnected(connection))
			        {
                        success = true;
			        }
			        else if (ConnectionState.Closed == connection.State)
		            {
                        connection.ConnectionString = conectionString;
                        connection.Open();
                        // Checks the state again after Open, so success is reported only when the
                        // connection is actually open.
                        if (ConnectionState.Open == connection.State)
                        {
                            success = true;
                        }
                        else
                        {
                            TraceIt.Singleton.LogError("Connection failed. Connection state: {0}", connection.State);
                        }
		            }
                    else
                    {
                        TraceIt.Singleton.LogError("Connection failed, the connection is in an incorrect state: '{0}'.", connection.State);
                    }
                }
                else
                {
                    TraceIt.Singleton.LogError("A null Connection string was passed.");
                }
            }
            catch (SqlException sqlEx)
            {
                TraceIt.Singleton.LogError("A SQL error was detected. Description: {0}.", sqlEx.Message);
                Util.LogSqlError(sqlEx);
            }
            catch (Exception humbug)
            {
                TraceIt.Singleton.LogError("An error was detected. Description: {0}.", humbug);
            }
            return success;
        }

        /// <summary>
        /// The finally block always disposes the connection, so it cannot be reopened after this
        /// call. The method returns true only when the connection was open and is now closed; a
        /// connection that was already closed returns false without logging an error.
        /// </summary>
        protected bool Disconnect(SqlConnection connection)
        {
            var success = false;
            try
            {
                if (connection != null)
                {
                    if (ConnectionState.Open == connection.State)
                    {
                        connection.Close();
                        success = true;
                    }
                    else if (ConnectionState.Closed != connection.State)
                    {
                        TraceIt.Singleton.LogError("Failed to disconnect. The connection is in an incorrect state: {0}", connection.State);
                    }
                }
                else
                {
                    TraceIt.Singleton.LogError("The connection object is null.");
                }
            }
            catch (SqlException sqlEx)
            {
                TraceIt.Singleton.LogCritical("A SQL error was detected. Description: {0}", sqlEx.Message);
                Util.LogSqlError(sqlEx);
            }
            catch (Exception humbug)
            {
                TraceIt.Singleton.LogCritical("An error was detected. Description: {0}", humbug);
            }
            finally
            {
                if (connection != null)
                {
                    connection.Dispose();
                }
            }
            return success;
        }

        protected void IfDeadlockIncrementPerformanceCounter(RetryManager rm, SqlException ex)
        {
            // Only writes a warning when rm reports the exception as a deadlock, and no counter is
            // changed here.
            if (rm.WasDeadlocked(ex))
            {
                TraceIt.Singleton.LogWarn("Deadlock");
            }
        }

        protected void LogPerformanceData(string storedProcedureName, IntervalTimer interval)
        {
            // The 100 ms limit is inclusive: a run of 100.0 ms is a warning and 99.9 ms is info.
            if (interval.Interval.TotalMilliseconds >= 100.0)
            {
                TraceIt.Singleton.LogWarn("Stored procedure '{0}' took {1} to run.", storedProcedureName, interval);
            }
            else
            {
                TraceIt.Singleton.LogInfo("Stored procedure '{0}' took {1} to run.", storedProcedureName, interval);
            }
        }
        /// <summary>
        /// This overload does the same but also puts the given id in the log message.
        /// </summary>
        protected void LogPerformanceData(string storedProcedureName, IntervalTimer interval, int id)
        {
            if (interval.Interval.TotalMilliseconds >= 100.0)
            {
                TraceIt.Singleton.LogWarn("Stored procedure '{0}' took {1} to run for id {2}.", storedProcedureName, interval, id);
            }
            else
            {
                TraceIt.Singleton.LogInfo("Stored procedure '{0}' took {1} to run for id {2}.", storedProcedureName, interval, id);
            }
        }
    }
}
