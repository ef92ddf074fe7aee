/*
 * Reads, inserts and updates file rows for a property through ImageCopyService stored procedures,
 * using Connect, Disconnect and the connection string inherited from DatabaseInterface. Each
 * method reuses one SqlConnection across a RetryManager loop and times the command with
 * IntervalTimer. It logs the duration on success and calls Disconnect in a finally block on every
 * pass. SQL errors go to Util.HandleSqlException and IfDeadlockIncrementPerformanceCounter. Other
 * errors are rethrown by GetFiles but only logged by InsertFile and UpdateFile, which therefore
 * report failure only through their results.
 */
namespace DataLoader.Common.DAL
{
    using System;

    using Teldalin.Web.Model.DataModels;

    using Telderix.Applications.Common;

    using System.Collections.Generic;
    using System.Data.SqlClient;

    public class Files : DatabaseInterface
    {
        public Files(string connectionstring)
            : base(connectionstring)
        {
        }

        /// <summary>
        /// Returns a list of files associated to a propid from the MasterFiles database.
        /// </summary>
        /// <param name="propId"></param>
        /// <returns></returns>
        public List<InternalFileModel> GetFiles(int propId)
        {
            // Created without a connection string, since Connect receives connectionString
            // alongside it. This same object is connected and disconnected again on each attempt.
            SqlConnection mFileConn = new SqlConnection();
            // The list is created outside the retry loop and emptied at the start of each attempt,
            // so a retry after a read that failed partway does not append the earlier rows again.
            List<InternalFileModel> fileDetails = new List<InternalFileModel>();

            RetryManager rm = new RetryManager();

            while (rm.ShouldAttempt())
            {
                rm.BeginAttempt();
                fileDetails.Clear();
                try
                {
                    // When Connect returns false, the pass runs no command and adds nothing to the
                    // list, leaving the loop to decide on another pass.
                    if (Connect(connectionString, mFileConn))
                    {
                        string strSQL = "ImageCopyService.GetFilesV4";

                        using (SqlCommand cmFileCmd = new SqlCommand(strSQL, mFileConn))
                        {
                            cmFileCmd.CommandType = System.Data.CommandType.StoredProcedure;

                            cmFileCmd.Parameters.Add(new SqlParameter("@PropId", System.Data.SqlDbType.Int)).Value = propId;

                            IntervalTimer it = new IntervalTimer();

                            using (SqlDataReader reader = cmFileCmd.ExecuteReader())
                            {
                                // Read files
                                while (reader.Read())
                                {
                                    InternalFileModel file = new InternalFileModel();

                                    // Each direct cast requires the column to hold exactly that
                                    // type. A NULL in File_Id, File_Type, File_Index,
                                    // File_Updated, File_PropId or File_Scale throws, which the
                                    // general catch logs and rethrows.
                                    file.ID = (int)reader["File_Id"];
                                    file.Url = reader["File_Url"].ToString();
                                    // File_Type is read as a tinyint and mapped by numeric value,
                                    // so stored 2 becomes (ExternalFileType)2 whether or not the
                                    // enum defines it.
                                    file.FileType = (ExternalFileType)(byte)reader["File_Type"];
                                    // A boxed byte cannot be unboxed straight to int, so it is
                                    // unboxed as byte first and then widened.
                                    file.Index = (int)(byte)reader["File_Index"];
                                    // ToString turns a NULL caption into an empty string, whereas
                                    // Url and Caption never come back as null.
                                    file.Caption = reader["File_Caption"].ToString();
                                    file.Updated = (DateTime)reader["File_Updated"];
                                    file.PropId = (int)reader["File_PropId"];
                                    file.Scale = (int)reader["File_Scale"];

                                    fileDetails.Add(file);
                                }
                            }
                            // Stopped after the reader is disposed, so the logged time covers both
                            // execution and reading of all rows.
                            it.Stop();
                            TraceIt.Singleton.LogInfo("It took {0} to get the {1} MasterFiles entries associated with prop_id: {2}",
                                it, fileDetails.Count, propId);
                        }
                    }
                }
                catch (SqlException e)
                {
                    Util.HandleSqlException(rm, e);
                    // Runs after HandleSqlException, and it receives the same RetryManager and
                    // exception so it can judge whether this was a deadlock.
                    IfDeadlockIncrementPerformanceCounter(rm, e);
                }
                catch (Exception ex)
                {
                    TraceIt.Singleton.LogError("We encountered a problem. Description: {0}.", ex);
                    // The rethrow ends the retry loop, but the finally block still disconnects
                    // before the exception reaches the caller.
                    throw;
                }
                finally
                {
                    Disconnect(mFileConn);
                }
            }
            // Returns the rows from the last pass, and the list is empty when no rows matched or
            // Connect failed.
            return fileDetails;
        }
        /// <summary>
        /// Inserts a file associated with a property to the MasterFiles table. Returns the newly created file Id.
        /// </summary>
        /// <param name="fileEntry"></param>
        /// <returns></returns>
        public int InsertFile(ExternalFileModel fileEntry)
        {
            // Stays 0 unless ExecuteScalar completes, so 0 tells the caller that no file id was
            // created.
            int fileId = 0;
            // The caption is cut to its first 50 characters on fileEntry itself before sending.
            // For example, a 60-character caption goes out as characters 1 to 50, while null or
            // shorter captions pass unchanged.
            if (!string.IsNullOrEmpty(fileEntry.Caption) && fileEntry.Caption.Length > 50)
                fileEntry.Caption = fileEntry.Caption.Substring(0, 50);


            // Unlike GetFiles, the connection is built with the connection string, and Connect is
            // still given it as well.
            SqlConnection mFileConn = new SqlConnection(connectionString);

            RetryManager rm = new RetryManager();

            while (rm.ShouldAttempt())
            {
                rm.BeginAttempt();
                try
                {
                    if (Connect(connectionString, mFileConn))
                    {
                        IntervalTimer it = new IntervalTimer();

                        using (SqlCommand cmFileCmd = new SqlCommand("ImageCopyService.InsertFile", mFileConn))
                        {
                            cmFileCmd.CommandType = System.Data.CommandType.StoredProcedure;

                            cmFileCmd.Parameters.AddWithValue("@propid", fileEntry.PropId);
                            cmFileCmd.Parameters.AddWithValue("@url", fileEntry.Url);
                            // Sent as an int, although GetFiles reads File_Type back as a byte.
                            cmFileCmd.Parameters.AddWithValue("@type", (int)fileEntry.FileType);
                            cmFileCmd.Parameters.AddWithValue("@index", fileEntry.Index);
                            cmFileCmd.Parameters.AddWithValue("@caption", fileEntry.Caption);

                            // Execute the stored procedure returning the new file id.
                            fileId = (int)cmFileCmd.ExecuteScalar();

                            it.Stop();
                        }

                        TraceIt.Singleton.LogInfo("It took {0} to insert file_id: {1}, file_propid: {2}.", it, fileId, fileEntry.PropId);
                    }
                }
                catch (SqlException e)
                {
                    // Logs which file failed before HandleSqlException decides on retrying, so
                    // every failed SQL attempt leaves its own entry.
                    TraceIt.Singleton.LogError("SQL problem inserting Propid {0}, type {1}, index {2} into Files table. ",
                        fileEntry.PropId, fileEntry.FileType, fileEntry.Index);
                    
                    Util.HandleSqlException(rm, e);
                    IfDeadlockIncrementPerformanceCounter(rm, e);
                }
                catch (Exception ex)
                {
                    // Non-SQL errors are logged and swallowed, leaving fileId at 0 or at a value
                    // set by an earlier pass.
                    TraceIt.Singleton.LogError("We had a problem inserting Propid {0} type {1} index {2} into Files table.",
                        fileEntry.PropId, fileEntry.FileType, fileEntry.Index);

                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", ex);

                }
                finally
                {
                    // Runs after every pass, successful or not, so the reused connection is
                    // released before the next attempt or the return.
                    Disconnect(mFileConn);
                }
            }
            return fileId;
        }

        /// <summary>
        /// Updates a file in the MasterFiles database.
        /// </summary>
        /// <param name="fileEntry"></param>
        public void UpdateFile(ExternalFileModel fileEntry)
        {
            // Applies the same 50-character caption limit as InsertFile, modifying fileEntry
            // before the command is built.
            if (!string.IsNullOrEmpty(fileEntry.Caption) && fileEntry.Caption.Length > 50)
                fileEntry.Caption = fileEntry.Caption.Substring(0, 50);


            SqlConnection mFileConn = new SqlConnection(connectionString);

            RetryManager rm = new RetryManager();

            while (rm.ShouldAttempt())
            {
                rm.BeginAttempt();
                try
                {
                    if (Connect(connectionString, mFileConn))
                    {
                        IntervalTimer it = new IntervalTimer();

                        using (SqlCommand cmFileCmd = new SqlCommand("ImageCopyService.UpdateFileV4", mFileConn))
                        {
                            cmFileCmd.CommandType = System.Data.CommandType.StoredProcedure;

                            // Only the id, index, type and caption are sent, so this method cannot
                            // change a file's Url or PropId. PropId is used only in the log line.
                            cmFileCmd.Parameters.AddWithValue("@FileId", fileEntry.ID);
                            cmFileCmd.Parameters.AddWithValue("@index", fileEntry.Index);
                            cmFileCmd.Parameters.AddWithValue("@type", (int)fileEntry.FileType);
                            cmFileCmd.Parameters.AddWithValue("@caption", fileEntry.Caption);

                            // Execute the stored procedure
                            cmFileCmd.ExecuteNonQuery();

                            it.Stop();
                        }

                        TraceIt.Singleton.LogInfo("It took {0} to update file_id: {1}, file_propid: {2}.", it, fileEntry.ID, fileEntry.PropId);
                    }
                }
                catch (SqlException e)
                {
                    TraceIt.Singleton.LogError("SQL problem updating File_Id {0} type {1} index {2} in MasterFiles table. ",
                        fileEntry.ID, fileEntry.FileType, fileEntry.Index);

                    // The failure is logged first, then the retry decision and the deadlock
                    // counter are left to the helpers, as in InsertFile.
                    Util.HandleSqlException(rm, e);
                    IfDeadlockIncrementPerformanceCounter(rm, e);
                }
                catch (Exception ex)
                {
                    // Non-SQL errors are logged with Util.ShowAllExceptions and not rethrown, so
                    // the caller gets no sign that the update failed.
                    TraceIt.Singleton.LogError("We had a problem updating File_d {0} type {1} index {2} in MasterFiles table.", fileEntry.ID,
                                                fileEntry.FileType, fileEntry.Index);
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", Util.ShowAllExceptions(ex, false));
                }
                finally
                {
                    // Disconnect runs after each pass, so a retry starts from a disconnected
                    // connection that Connect opens again.
                    Disconnect(mFileConn);
                }
            }

        }
    }
}
