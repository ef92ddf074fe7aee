/*
 * Works out which clients a property feed belongs to and reads or updates their settings in the
 * database. BuildClientList groups imported properties by firm and branch into
 * ClientConfigurationModel objects. GetClientList then queries Clients joined to searchparameters
 * and fills in the client id and configured DB types on those same objects in place.
 * GetUniqueClientList reduces the map to distinct client ids for UpdateLastUploadDateForClients.
 * The other methods each run one stored procedure inside a RetryManager loop and log their timing,
 * as a warning when it is above 50 ms.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using DataLoader.Common.Model;
using Telderix.Applications.Common;

namespace DataLoader.Common.DAL
{
    public class ClientHelper
    {
        private readonly string connectionString;

        public ClientHelper(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// This is the threshold, in milliseconds, above which a timing is logged as a warning
        /// rather than as info.
        /// </summary>
        private const double FIFTY_MILLISECONDS = 50.0;

        /// <summary>
        /// For example, properties (firm 12, branch 3, type 1), (12, 3, 2) and (12, 3, 1) give one
        /// entry "12_3" with FeedDbtypes [1, 2]. A null or empty action keeps every property;
        /// otherwise Action must match ignoring case under the current culture.
        /// </summary>
        public static Dictionary<string, ClientConfigurationModel> BuildClientList(List<PropertyImportModel> propertyFeedList, string action)
        {
            var feedClients = new Dictionary<string, ClientConfigurationModel>();

            foreach (var property in propertyFeedList)
            {
                if(string.IsNullOrEmpty(action) || String.Equals(property.Action, action, StringComparison.CurrentCultureIgnoreCase))
                {
                    var key = string.Format("{0}_{1}", property.FirmID, property.BranchID);
                    if (feedClients.ContainsKey(key))
                    {
                        var client = feedClients[key];
                        if (!client.FeedDbtypes.Contains(property.DBType))
                        {
                            client.FeedDbtypes.Add(property.DBType);
                        }
                    }
                    else
                    {
                        var client = new ClientConfigurationModel(0, 0, property.FirmID, property.BranchID);
                        client.FeedDbtypes.Add(property.DBType);
                        feedClients.Add(key, client);
                    }
                }
            }
            return feedClients;
        }

        /// <summary>
        /// Fills the models in the dictionary in place, and an empty dictionary returns without a
        /// query. Keys are either "RMID=&lt;number&gt;" or "&lt;firm&gt;_&lt;branch&gt;", and a key
        /// whose numbers do not parse adds nothing to the WHERE clause.
        /// </summary>
        public void GetClientList(Dictionary<string, ClientConfigurationModel> feedClients)
        {
            if (feedClients.Count == 0)
            {
                return;
            }
            
            // One connection object serves every attempt; it is opened inside the try block and
            // closed in the finally block each time around the loop.
            var connection = new SqlConnection(connectionString);
            var rm = new RetryManager();
            while (rm.ShouldAttempt())
            {
                rm.BeginAttempt();
                try
                {
                    var queryString = new StringBuilder(); 
                    // ISNULL turns a client with no searchparameters row into dbtype 0, so such a
                    // client gets 0 in ConfiguredDbtypes.
                    queryString.Append("SELECT  cl_RightMoveID, cl_ClientID, cl_FirmId, cl_BranchID, ISNULL(sp_dbtype,0) FROM Clients left join searchparameters on cl_clientid = sp_clientid WHERE ");

                    var rightmoveIdList = new StringBuilder();
                    var firmList = new StringBuilder();

                    foreach (var key in feedClients.Keys)
                    {
                        if (key.StartsWith("RMID"))
                        {
                            int rightmoveIdValue;
                            // Takes the text after the first '=' of the key, so "RMID=4567" yields
                            // 4567. Only parsed integers are formatted into the SQL text.
                            if (int.TryParse(key.Substring(key.IndexOf("=") + 1), out rightmoveIdValue))
                            {
                                rightmoveIdList.AppendFormat(",{0}", rightmoveIdValue);
                            }
                        }
                        else
                        {
                            var s = key.Split('_');
                            int firmIdValue;
                            int branchIdValue;
                            if (s.Length > 1 && int.TryParse(s[0], out firmIdValue) && int.TryParse(s[1], out branchIdValue))
                            {
                                // Each pair ends with "OR", so "12_3" adds "(cl_firmid = 12 and
                                // cl_branchid = 3) OR" and the last OR is trimmed below.
                                firmList.AppendFormat("(cl_firmid = {0} and cl_branchid = {1}) OR", firmIdValue, branchIdValue);
                            }
                        }
                    }

                    if (rightmoveIdList.Length > 0)
                    {
                        // The leading -1 lets every id be added with a comma in front of it. For
                        // example, ids 4567 and 89 give " cl_RightMoveID IN (-1,4567,89) AND
                        // cl_RightmoveID > 0".
                        rightmoveIdList.Insert(0, " cl_RightMoveID IN (-1");
                        queryString.Append(rightmoveIdList.ToString());
                        queryString.Append(") AND cl_RightmoveID > 0");
                    }

                    //Remove the trailing OR
                    if (firmList.ToString().EndsWith("OR"))
                    {
                        // Removes the final two characters. When both lists are present, the firm
                        // clauses are joined to the id clause with OR, and AND binds more tightly
                        // than OR in SQL.
                        firmList.Remove(firmList.Length - 2, 2);
                        if (rightmoveIdList.Length > 0)
                        {
                            queryString.Append(" OR ");
                        }
                        queryString.Append(firmList.ToString());
                    }
                    
                    TraceIt.Singleton.LogVerbose("GetClientList SQL : {0}", queryString.ToString());

                    connection.Open();
                    using (var command = new SqlCommand(queryString.ToString(), connection))
                    {
                        using (var dataReader = command.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                var rightmoveId = dataReader.GetInt32(0);
                                var firmId = dataReader.GetInt32(2);
                                // The branch is read as a 16-bit value but is formatted to the
                                // same digits as in BuildClientList, so "12_3" still matches.
                                var branchId = dataReader.GetInt16(3);

                                //Find the client
                                if (feedClients.TryGetValue(string.Format("RMID={0}", rightmoveId), out ClientConfigurationModel client)
                                    || feedClients.TryGetValue(string.Format("{0}_{1}", firmId, branchId), out client))
                                {
                                    client.ClientID = dataReader.GetInt32(1);
                                    client.FirmID = firmId;
                                    client.BranchID = branchId;
                                    // The dbtype column, after ISNULL, is read as a single byte.
                                    var dbType = dataReader.GetByte(4);

                                    if (!client.ConfiguredDbtypes.Contains(dbType))
                                    {
                                        client.ConfiguredDbtypes.Add(dbType);
                                    }
                                }
                            }
                            dataReader.Close();
                        }
                    }
                }
                catch (SqlException sqlEx)
                {
                    // Other exceptions below are logged and rethrown, which leaves the retry loop
                    // and passes the error to the caller once the finally block has closed the
                    // connection.
                    Util.HandleSqlException(rm, sqlEx);
                } 
                catch (Exception humbug)
                {
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", humbug);
                    throw;
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Clients that share a ClientID collapse into one entry; for example, two branches of
        /// client 501 give the set {501}.
        /// </summary>
        public HashSet<int> GetUniqueClientList(Dictionary<string, ClientConfigurationModel> clients)
        {
            var uniqueSet = new HashSet<int>();
            foreach (var client in clients.Values)
            {
                uniqueSet.Add(client.ClientID);
            }
            return uniqueSet;
        }
        
        /// <summary>
        /// Returns true when the rows-affected count from the last call that completed was above
        /// zero, and false if every attempt failed.
        /// </summary>
        public bool UpdateClientLastUploadDate(int clientId)
        {
            int success = 0;
            var rm = new RetryManager();
            while (rm.ShouldAttempt())
            {
                rm.BeginAttempt();
                try
                {
                    using (var connection = new SqlConnection(connectionString))
                    using (var command = new SqlCommand("ImageCopyService.UpdateClientLastUploadDate", connection))
                    {
                        connection.Open();
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@ClientId", SqlDbType.Int)).Value = clientId;
                        var timer = new IntervalTimer();
                        success = command.ExecuteNonQuery();

                        timer.Stop();

                        // The 50 ms limit decides only the log level, and the update counts either
                        // way.
                        if (timer.Interval.TotalMilliseconds > FIFTY_MILLISECONDS)
                        {
                            TraceIt.Singleton.LogWarn("It took {0} to update client '{1}' in the Clients table.", timer, clientId);
                        }
                        else
                        {
                            TraceIt.Singleton.LogInfo("It took {0} to update client '{1}' in the Clients table.", timer, clientId);
                        }
                    }
                }
                catch (SqlException sqlEx)
                {
                    Util.HandleSqlException(rm, sqlEx);
                }
                catch (Exception humbug)
                {
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", humbug);
                }
            }
            return success > 0;
        }
        
        /// <summary>
        /// Get the 'Email Upload Report' flag for a client
        /// </summary>
        /// <param name="clientId">The client id.</param>
        /// <returns>True if the flag is set and an email should be sent.</returns>
        public bool GetEmailUploadReportFlag(int clientId)
        {
            var success = false;

            // A zero id returns false without going to the database.
            if (clientId == 0)
            {
                return success;
            }

            var rm = new RetryManager();
            while (rm.ShouldAttempt())
            {
                rm.BeginAttempt();
                try
                {
                    using (var connection = new SqlConnection(connectionString))
                    using (var command = new SqlCommand("ImageCopyService.GetEmailUploadReportFlag", connection))
                    {
                        connection.Open();
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@ClientId", SqlDbType.Int)).Value = clientId;
                        var timer = new IntervalTimer();

                        var result = command.ExecuteScalar();

                        // ExecuteScalar returns null when the procedure gives back no rows, and
                        // then the flag stays false.
                        if (result != null)
                        {
                            success = (bool)result;
                        }

                        timer.Stop();

                        if (timer.Interval.TotalMilliseconds > FIFTY_MILLISECONDS)
                        {
                            TraceIt.Singleton.LogWarn("It took {0} to read the 'emailuploadreport' flag for client {1} .", timer, clientId);
                        }
                        else
                        {
                            TraceIt.Singleton.LogInfo("It took {0} to read the 'emailuploadreport' flag for client {1} .", timer, clientId);
                        }
                    }
                }
                catch (SqlException sqlEx)
                {
                    Util.HandleSqlException(rm, sqlEx);
                }
                catch (Exception humbug)
                {
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", humbug);
                }
            }
            return success;
        }

        /// <summary>
        /// Get the clients 'email upload report to' email address for email service.
        /// </summary>
        /// <param name="clientId">The client id.</param>
        /// <returns>The clients email address if it was found.</returns>
        public string GetClientEmailAddress (int clientId)
        {
            // Stays null if the procedure returns no row or if every attempt fails.
            string address = null;
            var rm = new RetryManager();
            while (rm.ShouldAttempt())
            {
                rm.BeginAttempt();
                try
                {
                    using (var connection = new SqlConnection(connectionString))
                    using (var command = new SqlCommand("ImageCopyService.GetClientEmailAddress", connection))
                    {
                        connection.Open();
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@ClientId", SqlDbType.Int)).Value = clientId;
                        var timer = new IntervalTimer();

                        address = (string) command.ExecuteScalar();
                    
                        timer.Stop();

                        if (timer.Interval.TotalMilliseconds > FIFTY_MILLISECONDS)
                        {
                            TraceIt.Singleton.LogWarn("It took {0} to read the Clients table.", timer);
                        }
                        else
                        {
                            TraceIt.Singleton.LogInfo("It took {0} to read the Clients table.", timer);
                        }
                    }
                }
                catch (SqlException sqlEx)
                {
                    Util.HandleSqlException(rm, sqlEx);
                }
                catch (Exception humbug)
                {
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", humbug);
                }
            }
            return address;
        }

        /// <summary>
        /// The result of each update is ignored, so a failure for one id does not stop the others.
        /// </summary>
        public void UpdateLastUploadDateForClients(HashSet<int> clientIds)
        {
            foreach (var clientId in clientIds)
            {
                this.UpdateClientLastUploadDate(clientId);
            }
        }
    }
}
