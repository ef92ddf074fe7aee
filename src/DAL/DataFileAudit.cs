/*
 * Records a data-file load and the outcome for each property in audit tables, and reads client and
 * property address details, all through stored procedures. StartFileAudit returns the int its
 * procedure yields and FinishFileAudit closes an audit with a result code and report text.
 * AuditPropertyInsert writes one row per property with an action code, and its only tie to the
 * file audit is the fileid the caller passes in. Every method runs its work inside a RetryManager
 * loop that opens a fresh connection on each pass. Each one hands SqlExceptions to
 * Util.HandleSqlException and only logs other exceptions rather than rethrowing them.
 */
namespace DataLoader.Common.DAL
{
    using System;
    using System.Data;
    using System.Data.SqlClient;

    using Telderix.Applications.Common;


    /// <summary>
    /// The instance keeps nothing but the connection string, and each database call creates and
    /// disposes its own connection inside every attempt, so no connection outlives a call.
    /// </summary>
    public class DataFileAudit
    {
        // Private Members
        private readonly string connectionString;

        /// <summary>
        /// FinishFileAudit stores this as a byte, so members are saved by position: Processed is 0,
        /// FailedSchemaValidation 1 and NoDataInFile 2. Inserting or reordering members changes the
        /// meaning of newly written rows.
        /// </summary>
        public enum FileAuditResult
        {
            Processed,
            FailedSchemaValidation,
            NoDataInFile,
            }

        public enum PropertyAuditResult
        {
            Insert,
            Update,
            Delete,
            SolexWebCodeNotFound,
            ClientNotFound,
            SearchParameterNotFound,
            InvalidDataRecord,
            DeleteNotFound,
            ExceptionOnInsert,
            ExceptionOnUpdate,
            ExceptionOnDelete,
            UpdateSkipped
        }

        /// <summary>
        /// The string is not checked here, and a bad value only surfaces when a method opens a
        /// connection inside its retry loop.
        /// </summary>
        public DataFileAudit(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public int StartFileAudit(string filePath, string source)
        {
            // Stays 0 unless ExecuteScalar completes on some pass, so 0 means no audit id was
            // obtained.
            int Id = 0;

            RetryManager rm = new RetryManager();

            // The body has no break after success, so rm.ShouldAttempt() alone decides whether the
            // procedure runs again.
            while (rm.ShouldAttempt())
            {
                rm.BeginAttempt();
                try
                {
                    using (SqlConnection iConn = new SqlConnection(connectionString))
                    {
                        string strSQL = "DataLoader.InsertFileAudit";

                        using (SqlCommand iCmd = new SqlCommand(strSQL, iConn))
                        {
                            iConn.Open();
                            iCmd.CommandType = CommandType.StoredProcedure;
                            iCmd.Parameters.AddWithValue("@filepath", filePath);
                            iCmd.Parameters.AddWithValue("@source", source);
                            // The procedure's first column of the first row must be a non-null
                            // int. A NULL or another type throws on unboxing, and the general
                            // catch below only logs that.
                            Id = (int)iCmd.ExecuteScalar();
                        }
                    }
                }
                catch (SqlException e)
                {
                    // The RetryManager is passed along so that Util.HandleSqlException, not this
                    // method, settles what a SQL error means for further attempts.
                    Util.HandleSqlException(rm, e);
                }
                catch (Exception ex)
                {
                    // The error is logged and swallowed, so the caller only sees a 0 id.
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", ex);
                }
            }
            return Id;
        }

        public void FinishFileAudit(int fileid, FileAuditResult result, string report)
        {
            RetryManager rm = new RetryManager();

            while (rm.ShouldAttempt())
            {
                rm.BeginAttempt();
                try
                {
                    using (SqlConnection iConn = new SqlConnection(connectionString))
                    {
                        string strSQL = "DataLoader.UpdateFileAudit";

                        using (SqlCommand iCmd = new SqlCommand(strSQL, iConn))
                        {
                            iConn.Open();
                            iCmd.CommandType = CommandType.StoredProcedure;
                            iCmd.Parameters.AddWithValue("@fileid", fileid);
                            iCmd.Parameters.AddWithValue("@report", report);
                            iCmd.Parameters.AddWithValue("@result", (byte)result);
                            iCmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (SqlException e)
                {
                    Util.HandleSqlException(rm, e);
                }
                catch (Exception ex)
                {
                    // Failures are logged only, and because the method returns nothing, the caller
                    // cannot tell whether the audit row was updated.
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", ex);
                }
            }
        }

        /// <summary>
        /// Writes one audit row per call through DataLoader.InsertPropertyAudit. The nullable
        /// columns are filled only when the caller has values for them.
        /// </summary>
        public void AuditPropertyInsert(int propid, int firmid, int branchid, int propertyid, string originalid, byte dbtype,
                                              PropertyAuditResult result, int fileid)
        {
            RetryManager rm = new RetryManager();

            while (rm.ShouldAttempt())
            {
                rm.BeginAttempt();
                try
                {
                    using (SqlConnection iConn = new SqlConnection(connectionString))
                    {
                        string strSQL = "DataLoader.InsertPropertyAudit";

                        using (SqlCommand iCmd = new SqlCommand(strSQL, iConn))
                        {
                            iConn.Open();
                            iCmd.CommandType = CommandType.StoredProcedure;

                            // A propid of 0 is stored as NULL, and AuditPropertyFailure relies on
                            // this to record outcomes where no property row exists.
                            if (propid == 0)
                                iCmd.Parameters.AddWithValue("@propid", DBNull.Value);
                            else
                                iCmd.Parameters.AddWithValue("@propid", propid);

                            iCmd.Parameters.AddWithValue("@firmid", firmid);
                            iCmd.Parameters.AddWithValue("@branchid", branchid);
                            iCmd.Parameters.AddWithValue("@propertyid", propertyid);

                            // Only null becomes NULL, so an empty originalid is sent as an empty
                            // string.
                            if (originalid == null)
                                iCmd.Parameters.AddWithValue("@orgpropertyid", DBNull.Value);
                            else
                                iCmd.Parameters.AddWithValue("@orgpropertyid", originalid);

                            iCmd.Parameters.AddWithValue("@dbtype", dbtype);
                            iCmd.Parameters.AddWithValue("@fileid", fileid);
                            // The enum's position becomes the stored action. For example,
                            // ExceptionOnDelete is sent as 10.
                            iCmd.Parameters.AddWithValue("@action", (byte)result);
                            iCmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (SqlException e)
                {
                    Util.HandleSqlException(rm, e);
                }
                catch (Exception ex)
                {
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", ex);
                }
            }
        }

        public void AuditPropertyFailure(int firmid, int branchid, int propertyid, string originalid, byte dbtype,
                                               PropertyAuditResult result, int fileid)
        {
            AuditPropertyInsert(0, firmid, branchid, propertyid, originalid, dbtype, result, fileid);
        }

        /// <summary>
        /// Returns true only when the procedure yields at least one row, and the out values come
        /// from the first row alone.
        /// </summary>
        public bool GetClientEmailReportDetails(int clientId, out string name, out string address, out string postcode)
        {
            bool success = false;
            // Out parameters must be set on every path, including when all attempts fail, so they
            // start as null and stay null when no row is read.
            name = address = postcode = null;

            RetryManager rm = new RetryManager();

            while (rm.ShouldAttempt())
            {
                rm.BeginAttempt();
                try
                {
                    
                    using (SqlConnection connection = new SqlConnection(connectionString))
                    {
                        string strSQL = "ImageCopyService.GetClientEmailReportDetails";

                        using (SqlCommand cmd = new SqlCommand(strSQL, connection))
                        {
                            connection.Open();
                            cmd.CommandType = CommandType.StoredProcedure;

                            // The parameter is typed explicitly as Int rather than inferred by
                            // AddWithValue.
                            cmd.Parameters.Add(new SqlParameter("@ClientId", SqlDbType.Int)).Value = clientId;

                            using (SqlDataReader reader = cmd.ExecuteReader())
                            {
                                // Any rows after the first are ignored, and with no row the method
                                // returns false.
                                if (reader.Read())
                                {
                                    // DBNull.ToString() yields an empty string, so a NULL column
                                    // gives "" rather than null. A null out value therefore means
                                    // no row was read.
                                    name = reader["cl_name"].ToString();
                                    address = reader["cl_address"].ToString();
                                    postcode = reader["cl_postcode"].ToString();

                                    success = true;
                                }
                            }
                        }
                    }
                }
                catch (SqlException e)
                {
                    Util.HandleSqlException(rm, e);
                }
                catch (Exception ex)
                {
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", ex);
                }
            }
            return success;
        }


        /// <summary>
        /// Has no return value, so callers tell a missing row apart by the out values. They stay
        /// null when nothing was read but are "" for NULL columns.
        /// </summary>
        public void GetPropertyDeletedEmailReportDetails(int propId, out string street, out string town, out string county, out string postcode)
        {
            street = town = county = postcode = null;

            RetryManager rm = new RetryManager();

            while (rm.ShouldAttempt())
            {
                rm.BeginAttempt();
                try
                {
                    using (SqlConnection connection = new SqlConnection(connectionString))
                    {
                        string strSQL = "ImageCopyService.GetPropertyDeletedEmailReportDetails";

                        using (SqlCommand cmd = new SqlCommand(strSQL, connection))
                        {
                            connection.Open();
                            cmd.CommandType = CommandType.StoredProcedure;

                            cmd.Parameters.Add(new SqlParameter("@PropId", SqlDbType.Int)).Value = propId;

                            using (SqlDataReader reader = cmd.ExecuteReader())
                            {
                                // Only the first row is used, and when none comes back all four
                                // out values stay null.
                                if (reader.Read())
                                {
                                    street = reader["prop_street"].ToString();
                                    town = reader["prop_town"].ToString();
                                    county = reader["prop_county"].ToString();
                                    postcode = reader["prop_postcode"].ToString();
                                }
                            }
                        }
                    }
                }
                catch (SqlException e)
                {
                    Util.HandleSqlException(rm, e);
                }
                catch (Exception ex)
                {
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", ex);
                }
            }

        }

        /// <summary>
        /// Same shape as GetPropertyDeletedEmailReportDetails but calls a different procedure. Null
        /// outs mean no row was read and "" means a NULL column.
        /// </summary>
        public void GetPropertyEmailReportDetails(int propId, out string street, out string town, out string county, out string postcode)
        {
            street = town = county = postcode = null;

            RetryManager rm = new RetryManager();

            while (rm.ShouldAttempt())
            {
                rm.BeginAttempt();
                try
                {
                    using (SqlConnection connection = new SqlConnection(connectionString))
                    {
                        string strSQL = "ImageCopyService.GetPropertyEmailReportDetails";

                        using (SqlCommand cmd = new SqlCommand(strSQL, connection))
                        {
                            connection.Open();
                            cmd.CommandType = CommandType.StoredProcedure;

                            cmd.Parameters.Add(new SqlParameter("@PropId", SqlDbType.Int)).Value = propId;

                            using (SqlDataReader reader = cmd.ExecuteReader())
                            {
                                // Reading stops after the first row, and a missing row leaves
                                // street, town, county and postcode as null.
                                if (reader.Read())
                                {
                                    street = reader["prop_street"].ToString();
                                    town = reader["prop_town"].ToString();
                                    county = reader["prop_county"].ToString();
                                    postcode = reader["prop_postcode"].ToString();
                                }
                            }
                        }
                    }
                }
                catch (SqlException e)
                {
                    Util.HandleSqlException(rm, e);
                }
                catch (Exception ex)
                {
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", ex);
                }
            }

        }
    }
}
