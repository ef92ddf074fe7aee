/*
 * Reads, inserts, updates and deletes master file rows through four stored procedures in the
 * ImageCopyService schema, one per public method. Each method opens a connection with the
 * inherited Connect and runs its procedure inside a loop driven by a fresh RetryManager. It calls
 * Disconnect in a finally block after every attempt. SqlExceptions are passed to
 * Util.HandleSqlException and the deadlock counter helper rather than thrown. Other exceptions are
 * rethrown only by the read method; the write methods log them and report failure through their
 * return value.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Linq;
using System.Data.Common;
using System.Drawing.Imaging;
using Teldalin.Web.Model.DataModels;
using Teldalin.Web.Utils;
using Telderix.Applications.Common;

namespace DataLoader.Common.DAL
{
	/// <summary>
	/// The connection string, Connect, Disconnect, LogPerformanceData and the deadlock counter
	/// helper used below are inherited from DatabaseInterface; this class holds no state of its
	/// own.
	/// </summary>
	public class MasterFiles : DatabaseInterface
	{
		public MasterFiles(string connectionstring)
			: base(connectionstring)
		{
		}

		/// <summary>
		/// Returns the files of one prop at one scale, keyed by File_Id; a duplicate File_Id in the
		/// result set makes Add throw, and the general catch rethrows that to the caller.
		/// </summary>
		public Dictionary<int, InternalFileModel> GetMasterFilesForScale(int propId, int scale)
		{
			var conn = new SqlConnection();
			var MasterFilesForScale = new Dictionary<int, InternalFileModel>();

			var rm = new RetryManager();
			// The loop runs for as long as RetryManager allows; each attempt starts with an empty
			// dictionary, so rows read before a failed attempt are not added twice.
			while (rm.ShouldAttempt())
			{
				rm.BeginAttempt();
				MasterFilesForScale.Clear();
				try
				{
					// If Connect returns false, no exception is raised and nothing is read;
					// control goes straight to the finally block and back to ShouldAttempt.
					if (Connect(connectionString, conn))
					{
						using (var cmd = new SqlCommand("ImageCopyService.GetMasterFilesForScale", conn))
						{
							cmd.CommandType = CommandType.StoredProcedure;
							// input params
							cmd.Parameters.Add(new SqlParameter("@PropId", SqlDbType.Int)).Value = propId;
							cmd.Parameters.Add(new SqlParameter("@Scale", SqlDbType.Int)).Value = scale;
							// The timer spans both execution and reading every row, so the logged
							// time includes building the dictionary.
							var stopwatch = new IntervalTimer();
							using (SqlDataReader reader = cmd.ExecuteReader())
							{
								while (reader.Read())
								{
									// Required columns are cast directly, so a NULL in any of them
									// throws InvalidCastException and ends the call through the
									// rethrowing catch. File_Type and File_Index are unboxed as
									// byte before conversion, because unboxing a boxed byte
									// straight to int throws; a File_Index byte of 3 becomes int
									// 3.
									var thisFile = new InternalFileModel()
									{
										ID = (int)reader["File_Id"],
										PropId = (int)reader["File_PropId"],
										Url = reader["File_Url"].ToString(),
										FileType = (ExternalFileType)(byte)reader["File_Type"],
										Index = (int)(byte)reader["File_Index"],
										Caption = reader["File_Caption"].ToString(),
										Updated = (DateTime)reader["File_Updated"],
										Scale = (int)reader["File_Scale"],
										Crc32 = (int)reader["file_crc32"]
									};

									// Optional columns are copied only when not NULL; otherwise
									// the model keeps its default value.
									if (DBNull.Value != reader["File_MediaUpdated"])
									{
										thisFile.MediaUpdated = (DateTime)reader["File_MediaUpdated"];
									}

									if (DBNull.Value != reader["File_Sha1"])
									{
										thisFile.Sha1 = reader["File_Sha1"].ToString();
									}

									if (DBNull.Value != reader["File_height"])
									{
										thisFile.Height = (int)reader["File_height"];
									}

									if (DBNull.Value != reader["file_width"])
									{
										thisFile.Width = (int)reader["file_width"];
									}

									if (DBNull.Value != reader["file_storageurl"])
									{
										thisFile.StorageUrl = reader["file_storageurl"].ToString();
									}

									if (DBNull.Value != reader["file_originalfilename"])
									{
										thisFile.OriginalFileName = reader["file_originalfilename"].ToString();
									}

									MasterFilesForScale.Add(thisFile.ID, thisFile);
								}
							}
							stopwatch.Stop();
							TraceIt.Singleton.LogInfo("It took {0} to get {1} MasterFiles entries associated with prop_id {2}, scale {3}.", stopwatch, MasterFilesForScale.Count, propId, scale);
						}
					}
				}
				catch (SqlException sex)
				{
					// The SqlException is not rethrown here, so control returns to ShouldAttempt
					// after Disconnect.
					Util.HandleSqlException(rm, sex);
					IfDeadlockIncrementPerformanceCounter(rm, sex);
				}
				catch (Exception e)
				{
					// Errors other than SqlException are logged and passed on to the caller, so a
					// partly read dictionary is never returned as complete.
					TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", e);
					throw;
				}
				finally
				{
					Disconnect(conn);
				}
			}
			// When every attempt fails with a SqlException, the dictionary is returned empty or
			// partly filled rather than raising an error.
			return MasterFilesForScale;
		}

        ///<summary>
        ///  Adds a new MasterFile entry to the MasterFiles DB table
        ///  Returns new rowid if added, zero otherwise
        /// </summary>
        public int InsertMasterFile(ExternalFileModel fileEntry)
        {
            int result = 0;

			// Captions longer than 50 characters keep only their first 50, so a 62-character
			// caption keeps characters 0 to 49. Null or empty captions pass through unchanged. The
			// shortened value is assigned back to fileEntry.Caption.
			if (!string.IsNullOrEmpty(fileEntry.Caption) && fileEntry.Caption.Length > 50)
			{
				fileEntry.Caption = fileEntry.Caption.Substring(0, 50);
			}

            var conn = new SqlConnection(connectionString);
			var rm = new RetryManager();
			while (rm.ShouldAttempt())
			{
				rm.BeginAttempt();
				try
				{
					if (Connect(connectionString, conn))
					{
						var stopwatch = new IntervalTimer();
						using (var comm = new SqlCommand("ImageCopyService.InsertMasterFile", conn))
						{
							comm.CommandType = CommandType.StoredProcedure;

							comm.Parameters.AddWithValue("@PropId", fileEntry.PropId);
							comm.Parameters.AddWithValue("@Url", fileEntry.Url);
							comm.Parameters.AddWithValue("@Type", (int)fileEntry.FileType);
							comm.Parameters.AddWithValue("@Index", fileEntry.Index);
							comm.Parameters.AddWithValue("@Caption", fileEntry.Caption);
							comm.Parameters.AddWithValue("@CRC32", fileEntry.Crc32);
							comm.Parameters.AddWithValue("@Scale", fileEntry.Scale);
							comm.Parameters.AddWithValue("@SHA1", fileEntry.Sha1.ToDBValue());
							comm.Parameters.AddWithValue("@Height", fileEntry.Height.ToDBValue());
							comm.Parameters.AddWithValue("@Width", fileEntry.Width.ToDBValue());
							comm.Parameters.AddWithValue("@OriginalFileName", fileEntry.OriginalFileName.ToDBValue());
							comm.Parameters.AddWithValue("@Bytes", fileEntry.Bytes.ToDBValue());

							// The first column of the first row is unboxed as int. If the
							// procedure returns no row or a value of another type, the cast
							// throws, the general catch logs it, and result stays 0.
							result = (int)comm.ExecuteScalar();
							stopwatch.Stop();
						}
						TraceIt.Singleton.LogInfo("It took {0} to insert file_id: {1}, file_propid: {2}.", stopwatch, result, fileEntry.PropId);
					}
				}
				catch (SqlException sex)
				{
					TraceIt.Singleton.LogError("SQL problem inserting Propid {0} type {1} index {2} into MasterFiles table. ", fileEntry.PropId, fileEntry.FileType, fileEntry.Index);
					Util.HandleSqlException(rm, sex);
					IfDeadlockIncrementPerformanceCounter(rm, sex);
				}
				catch (Exception e)
				{
					// Unlike the read method, this catch does not rethrow, so the caller sees such
					// a failure only as the 0 return.
					TraceIt.Singleton.LogError("We had a problem inserting Propid {0} type {1} index {2} into MasterFiles table.", fileEntry.PropId, fileEntry.FileType, fileEntry.Index);
					TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", e);
				}
				finally
				{
					Disconnect(conn);
				}
			}
			return result;
		}

        ///<summary>
        ///  Updates an existing MasterFile entry in the MasterFiles DB table
        /// </summary>
        public bool UpdateMasterFile(ExternalFileModel fileEntry)
        {
            bool updated = false;
			
			if (!string.IsNullOrEmpty(fileEntry.Caption) && fileEntry.Caption.Length > 50)
			{
				fileEntry.Caption = fileEntry.Caption.Substring(0, 50);
			}

            var conn = new SqlConnection(connectionString);

			var rm = new RetryManager();
			while (rm.ShouldAttempt())
			{
				rm.BeginAttempt();
				try
				{
					if (Connect(connectionString, conn))
					{
						// Rows are matched by @Id; PropId and Url are not sent, so this method
						// cannot change them.
						using (var comm = new SqlCommand("ImageCopyService.UpdateMasterFile", conn))
						{
							comm.CommandType = CommandType.StoredProcedure;
							comm.Parameters.AddWithValue("@Id", fileEntry.ID);
							comm.Parameters.AddWithValue("@Type", (int)fileEntry.FileType);
							comm.Parameters.AddWithValue("@Index", fileEntry.Index);
							comm.Parameters.AddWithValue("@Caption", fileEntry.Caption);
							comm.Parameters.AddWithValue("@CRC32", fileEntry.Crc32);
							comm.Parameters.AddWithValue("@Updated", fileEntry.Updated);
							comm.Parameters.AddWithValue("@Scale", fileEntry.Scale);
							comm.Parameters.AddWithValue("@SHA1", fileEntry.Sha1.ToDBValue());
							comm.Parameters.AddWithValue("@Height", fileEntry.Height.ToDBValue());
							comm.Parameters.AddWithValue("@Width", fileEntry.Width.ToDBValue());
							comm.Parameters.AddWithValue("@OriginalFileName", fileEntry.OriginalFileName.ToDBValue());
							comm.Parameters.AddWithValue("@Bytes", fileEntry.Bytes.ToDBValue());
							var stopwatch = new IntervalTimer();
							comm.ExecuteNonQuery();
							stopwatch.Stop();
							TraceIt.Singleton.LogInfo("It took {0} to update file_id: {1}, file_propid: {2}.", stopwatch, fileEntry.ID, fileEntry.PropId);
							// Set once ExecuteNonQuery returns. The affected-row count is not
							// read, so an ID with no matching row still yields true.
							updated = true;
						}
					}
				}
				catch (SqlException sex)
				{
					TraceIt.Singleton.LogError("SQL problem updating Propid {0} type {1} index {2} in MasterFiles table. ", fileEntry.PropId, fileEntry.FileType, fileEntry.Index);
					Util.HandleSqlException(rm, sex);
					IfDeadlockIncrementPerformanceCounter(rm, sex);
				}
				catch (Exception e)
				{
					TraceIt.Singleton.LogError("We had a problem updating Propid {0} type {1} index {2} in MasterFiles table.", fileEntry.PropId, fileEntry.FileType, fileEntry.Index);
					// ShowAllExceptions is given the exception here rather than passed as is;
					// nothing is rethrown, so updated stays false for this attempt.
					TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", Util.ShowAllExceptions(e, false));
				}
				finally
				{
					Disconnect(conn);
				}
			}
			return updated;
		}

        public bool DeleteMasterFile(int id)
        {
            bool deleted = false;
			var conn = new SqlConnection();

			var rm = new RetryManager();
			while (rm.ShouldAttempt())
			{
				rm.BeginAttempt();
				try
				{
					if (Connect(connectionString, conn))
					{
						var stopwatch = new IntervalTimer();
						using (var cmd = new SqlCommand("ImageCopyService.DeleteMasterFile", conn))
						{
							cmd.CommandType = CommandType.StoredProcedure;
							cmd.Parameters.AddWithValue("@id", id);
							cmd.ExecuteNonQuery();
							// As in the update, true means only that the procedure ran without
							// throwing, not that a row with this id existed.
							deleted = true;
							stopwatch.Stop();
						}
						// Timing is logged under the procedure name together with the id, only
						// after a successful connection.
						LogPerformanceData("ImageCopyService.DeleteMasterFile", stopwatch, id);
					}
				}
				catch (SqlException sex)
				{
					Util.HandleSqlException(rm, sex);
					IfDeadlockIncrementPerformanceCounter(rm, sex);
				}
				catch (Exception e)
				{
					TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", Util.ShowAllExceptions(e, false));
				}
				finally
				{
					Disconnect(conn);
				}
			}
            return deleted;
        }

    }
}
