/*
 * Reads and writes room rows for a property through ImageCopyService stored procedures. It uses
 * the connection string and the Connect, Disconnect and performance-logging helpers inherited from
 * DatabaseInterface. Each method creates one SqlConnection and reuses it across the passes of a
 * RetryManager loop. On every pass the command runs only if Connect returns true, and the finally
 * block disconnects afterwards. IntervalTimer times each procedure call and LogPerformanceData
 * records the result. FixRoom does not touch the database: it prepares a model's text fields in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Telderix.Applications.Common;
using System.Linq;
using Teldalin.Web.Model;

namespace DataLoader.Common.DAL
{
    internal class Rooms : DatabaseInterface
    {
        /// <summary>
        /// The connection string goes to the base class, and the methods read it back as
        /// connectionString when they call Connect.
        /// </summary>
        public Rooms(string connectionstring)
            : base(connectionstring)
        {
        }

        /// <summary>
        /// Returns one RoomModel per row, in reader order. An empty list can come from no rows, a
        /// failed Connect or a SqlException, which is handled but not rethrown. Any other
        /// exception, including a NULL in a column read with GetString or GetInt32, is logged and
        /// rethrown after the finally block disconnects.
        /// </summary>
        public List<RoomModel> GetRooms(int propid)
        {
            SqlConnection objConn = new SqlConnection();
            // Emptied at the start of each attempt, so a retry after a partial read does not add
            // the rows again.
            List<RoomModel> objRooms = new List<RoomModel>();

            RetryManager Retry = new RetryManager();
            while (Retry.ShouldAttempt())
            {
                Retry.BeginAttempt();
                objRooms.Clear();
                try
                {
                    if (Connect(connectionString, objConn))
                    {
                        using (SqlCommand objComm = new SqlCommand("ImageCopyService.GetRooms", objConn))
                        {
                            objComm.CommandType = CommandType.StoredProcedure;
                            objComm.Parameters.Add(new SqlParameter("propid", SqlDbType.Int, 4)).Value = propid;

                            // The timer is stopped as soon as ExecuteReader returns, so reading
                            // the rows is not part of the logged figure.
                            IntervalTimer Time = new IntervalTimer();
                            using (SqlDataReader reader = objComm.ExecuteReader())
                            {
                                Time.Stop();
                                while (reader.Read())
                                {
                                    // Column 10 is either NULL or an int. Only a boxed Int32
                                    // becomes a FileRef, narrowed to byte with no overflow check:
                                    // 7 stays 7, while 300 would become 44 in the default
                                    // unchecked context. DBNull or any other type leaves FileRef
                                    // null.
                                    byte? fileRef = null;
                                    object fileRefValue = reader.GetValue(10);
                                    if (fileRefValue is Int32)
                                        fileRef = (byte)(Int32)fileRefValue;
                                    // Columns are read by ordinal, so the procedure's column order
                                    // is fixed by this code: 0 is the room id, 1 a tinyint index,
                                    // 2 to 5 and 7 are text, 8 is the property id and 11 a tinyint
                                    // passed last to RoomModel. Columns 6 and 9 are not read.
                                    int dbRoomId = reader.GetInt32(0);
                                    int dbRoomIndex = reader.GetByte(1);
                                    int dbProp = reader.GetInt32(8);
                                    string dbRoomDesc = reader.GetString(2);
                                    string dbRoomName = reader.GetString(3);
                                    string dbRoomI = reader.GetString(4);
                                    string dbRoomM = reader.GetString(5);
                                    string dbRoomD = reader.GetString(7);
                                    RoomModel objRoom = new RoomModel(dbRoomId,
                                    dbRoomIndex, dbProp,
                                    dbRoomDesc, 
                                    dbRoomName,
                                    dbRoomI, 
                                    dbRoomM,
                                    dbRoomD, fileRef,
                                    reader.GetByte(11));
                                    objRooms.Add(objRoom);
                                }
                                reader.Close();
                            }
                            LogPerformanceData("ImageCopyService.GetRooms", Time);
                        }
                    }
                }
                catch (SqlException Ex)
                {
                    Telderix.Applications.Common.Util.HandleSqlException(Retry, Ex);
                    this.IfDeadlockIncrementPerformanceCounter(Retry, Ex);
                }
                catch (Exception Ex)
                {
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", Ex);
                    throw;
                }
                finally
                {
                    // Runs after every pass, successful or not, so the shared objConn is
                    // disconnected before Connect is tried on it again.
                    Disconnect(objConn);
                }
            }
            return objRooms;
        }


        /// <summary>
        /// Runs ImageCopyService.DeleteRoom for roomId and returns true once the command has
        /// executed without an exception. The affected row count is not checked, so an id with no
        /// matching row still gives true. Errors are handled or logged and not rethrown, which
        /// leaves false.
        /// </summary>
        public bool DeleteRoom(int roomId)
        {
            bool result = false;
            SqlConnection objConn = new SqlConnection();

            RetryManager Retry = new RetryManager();
            while (Retry.ShouldAttempt())
            {
                Retry.BeginAttempt();
                try
                {
                    if (Connect(connectionString, objConn))
                    {
                        IntervalTimer Time = new IntervalTimer();
                        using (SqlCommand objComm = new SqlCommand("ImageCopyService.DeleteRoom", objConn))
                        {
                            objComm.CommandType = CommandType.StoredProcedure;

                            objComm.Parameters.AddWithValue("@id", roomId);

                            objComm.ExecuteNonQuery();

                            result = true;
                            Time.Stop();
                        }
                        LogPerformanceData("ImageCopyService.DeleteRoom", Time);
                    }
                }
                catch (SqlException SQLEx)
                {
                    Telderix.Applications.Common.Util.HandleSqlException(Retry, SQLEx);
                    this.IfDeadlockIncrementPerformanceCounter(Retry, SQLEx);
                }
                catch (Exception Ex)
                {
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", Ex);
                }
                finally
                {
                    Disconnect(objConn);
                }
            }
            return result;
        }

        /// <summary>
        /// Writes objRoom as a new room of propertyId and returns true once the procedure has run
        /// without an exception. The property id comes from the argument, not from objRoom.PropID,
        /// which is what UpdateRoom sends. A SqlException here is logged with the property id and
        /// room index and is not passed to the deadlock counter helper, unlike in DeleteRoom and
        /// UpdateRoom.
        /// </summary>
        public bool InsertRooms(RoomModel objRoom, int propertyId)
        {
            bool result = false;
            SqlConnection objConn = new SqlConnection();

            RetryManager Retry = new RetryManager();
            while (Retry.ShouldAttempt())
            {
                Retry.BeginAttempt();
                try
                {
                    if (Connect(connectionString, objConn))
                    {
                        IntervalTimer Time = new IntervalTimer();
                        using (SqlCommand objComm = new SqlCommand("ImageCopyService.InsertRoom", objConn))
                        {
                            objComm.CommandType = CommandType.StoredProcedure;

                            // The nine parameters are declared with fixed SQL types and sizes. The
                            // procedure matches them by name, so their position in this array
                            // carries no meaning.
                            SqlParameter[] _spList = new SqlParameter[9];
                            _spList[0] = new SqlParameter("@rmindex", SqlDbType.TinyInt);
                            _spList[1] = new SqlParameter("@rmname", SqlDbType.VarChar, 255);
                            _spList[2] = new SqlParameter("@rmimperial", SqlDbType.VarChar, 50);
                            _spList[3] = new SqlParameter("@rmmetric", SqlDbType.VarChar, 50);
                            _spList[4] = new SqlParameter("@rmdimensions", SqlDbType.VarChar, 50);
                            _spList[5] = new SqlParameter("@rmdescription", SqlDbType.Text);
                            _spList[6] = new SqlParameter("@rmpropid", SqlDbType.Int);
                            _spList[7] = new SqlParameter("@rmfileref", SqlDbType.TinyInt) { IsNullable = true };
                            _spList[8] = new SqlParameter("@rmtype", SqlDbType.TinyInt);


                            _spList[0].Value = objRoom.Index;
                            _spList[1].Value = objRoom.Name;
                            _spList[2].Value = objRoom.ImperialSize;
                            _spList[3].Value = objRoom.MetricSize;
                            _spList[4].Value = objRoom.Dimensions;
                            _spList[5].Value = objRoom.Description;
                            _spList[6].Value = propertyId;
                            // A missing FileRef is sent as DBNull.Value so that SQL NULL reaches
                            // the procedure; a parameter whose Value is plain null is treated by
                            // SqlClient as not supplied.
                            if (objRoom.FileRef.HasValue)
                                _spList[7].Value = objRoom.FileRef;
                            else
                                _spList[7].Value = DBNull.Value;

                            // Type is cast to int but bound to a tinyint parameter, so only values
                            // from 0 to 255 fit.
                            _spList[8].Value = (int)objRoom.Type;

                            objComm.Parameters.AddRange(_spList);

                            objComm.ExecuteNonQuery();

                            result = true;
                            Time.Stop();
                        }
                        LogPerformanceData("ImageCopyService.InsertRoom", Time);
                    }
                }
                catch (SqlException SQLEx)
                {
                    TraceIt.Singleton.LogError("SQL Encountered a problem inserting PropId: '{0}', index: '{1}'. Description: {2}.", propertyId, objRoom.Index, SQLEx.Message);
                    Telderix.Applications.Common.Util.HandleSqlException(Retry, SQLEx);
                }
                catch (Exception Ex)
                {
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", Ex);
                }
                finally
                {
                    Disconnect(objConn);
                }
            }

            return result;
        }

        /// <summary>
        /// Sends the room fields with objRoom.PropID and Index. No room id is passed, so which row
        /// changes is left to how the procedure uses these values. Returns true once the call
        /// completes without an exception, whatever the row count. The verbose line and the
        /// performance record are written only after Connect succeeded and the command returned.
        /// </summary>
        public bool UpdateRoom(RoomModel objRoom)
        {
            bool result = false;
            SqlConnection objConn = new SqlConnection();

            RetryManager Retry = new RetryManager();
            while (Retry.ShouldAttempt())
            {
                Retry.BeginAttempt();
                try
                {
                    if (Connect(connectionString, objConn))
                    {
                        IntervalTimer Time = new IntervalTimer();
                        using (SqlCommand objComm = new SqlCommand("Imagecopyservice.UpdateRoom", objConn))
                        {
                            objComm.CommandType = CommandType.StoredProcedure;

                            SqlParameter[] _spList = new SqlParameter[9];
                            _spList[0] = new SqlParameter("@rmindex", SqlDbType.TinyInt);
                            _spList[1] = new SqlParameter("@rmname", SqlDbType.VarChar, 255);
                            _spList[2] = new SqlParameter("@rmimperial", SqlDbType.VarChar, 50);
                            _spList[3] = new SqlParameter("@rmmetric", SqlDbType.VarChar, 50);
                            _spList[4] = new SqlParameter("@rmdimensions", SqlDbType.VarChar, 50);
                            _spList[5] = new SqlParameter("@rmdescription", SqlDbType.Text);
                            _spList[6] = new SqlParameter("@rmpropid", SqlDbType.Int);
                            _spList[7] = new SqlParameter("@rmfileref", SqlDbType.TinyInt) { IsNullable = true };
                            _spList[8] = new SqlParameter("@rmtype", SqlDbType.TinyInt);

                            _spList[0].Value = objRoom.Index;
                            _spList[1].Value = objRoom.Name;
                            _spList[2].Value = objRoom.ImperialSize;
                            _spList[3].Value = objRoom.MetricSize;
                            _spList[4].Value = objRoom.Dimensions;
                            _spList[5].Value = objRoom.Description;
                            _spList[6].Value = objRoom.PropID;
                            if (objRoom.FileRef != null)
                                _spList[7].Value = objRoom.FileRef;
                            else
                                _spList[7].Value = DBNull.Value;

                            _spList[8].Value = (int)objRoom.Type;

                            objComm.Parameters.AddRange(_spList);
                            objComm.ExecuteNonQuery();
                            Time.Stop();
                            result = true;
                        }
                        TraceIt.Singleton.LogVerbose("room {0}, {1} updated", objRoom.PropID, objRoom.Index);
                        LogPerformanceData("ImageCopyService.UpdateRoom", Time);
                    }
                }
                catch (SqlException SQLEx)
                {
                    Telderix.Applications.Common.Util.HandleSqlException(Retry, SQLEx);
                    this.IfDeadlockIncrementPerformanceCounter(Retry, SQLEx);
                }
                catch (Exception Ex)
                {
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", Ex);
                }
                finally
                {
                    Disconnect(objConn);
                }
            }
            return result;
        }



        /// <summary>
        /// Null text fields are first replaced with empty strings, so ReplaceEncodedEntity is
        /// always handed a string; these checks must stay ahead of those calls. FileRef, Index,
        /// Type and the ids are left unchanged, and objRoom itself must not be null.
        /// </summary>
        public void FixRoom(RoomModel objRoom)
        {
            if (objRoom.Name == null) { objRoom.Name = ""; }
            if (objRoom.ImperialSize == null) { objRoom.ImperialSize = ""; }
            if (objRoom.MetricSize == null) { objRoom.MetricSize = ""; }
            if (objRoom.Dimensions == null) { objRoom.Dimensions = ""; }
            if (objRoom.Description == null) { objRoom.Description = ""; }

            objRoom.Name = PreProcessor.ReplaceEncodedEntity(objRoom.Name);
            objRoom.Description = PreProcessor.ReplaceEncodedEntity(objRoom.Description);
            objRoom.Dimensions = PreProcessor.ReplaceEncodedEntity(objRoom.Dimensions);
            objRoom.ImperialSize = PreProcessor.ReplaceEncodedEntity(objRoom.ImperialSize);
            objRoom.MetricSize = PreProcessor.ReplaceEncodedEntity(objRoom.MetricSize);
        }


    }
}
