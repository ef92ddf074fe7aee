/*
 * Imports feed property records into the SQL Server property table and keeps their rooms, files,
 * portal rows, geocodes and caches in step. A run first calls StartProcessing, which loads into
 * existingProperties the prop_ids already stored for each client and feed dbtype. ProcessProperty
 * is then called once per record: deletes go to DeleteProperty, and updates or replaces go to
 * InsertOrUpdateProperty, which re-inserts a row found among deleted properties, inserts a new one
 * or updates a matched one. Each update removes its id from existingProperties, so
 * DeleteRestProperties, called last, deletes whatever the feed did not mention. Every SQL command
 * the class builds itself runs in a RetryManager loop with a fresh connection per attempt, and
 * outcomes go to the shared ReportStats lists, locked on each Add, and to audit calls.
 */
using DataLoader.Common.BLL;
using DataLoader.Common.Model;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Telderix.Applications.Common;
using Teldalin.Web.Model;
using Teldalin.Web.Caching;
using Teldalin.Web.Model.DataModels;
using Teldalin.Web.Utils;
using System.IO;
using GmgPsg.PostcodeDb;

namespace DataLoader.Common.DAL
{
    /// <summary>
    /// One instance carries the existing-id list through a whole run, so StartProcessing, the
    /// per-property calls and DeleteRestProperties have to go through the same object for the final
    /// deletion step to see which ids were updated. The ReportStats lists are the only members this
    /// class locks; existingProperties is read and changed without a lock.
    /// </summary>
    public class PropertyImport
    {
        #region Members and constructors

        /// <summary>
        /// Helper for room rows, used only by UpdateRooms to read the stored rooms of a property,
        /// normalise incoming rooms with FixRoom, and insert, update or delete rows by index.
        /// </summary>
        private readonly Rooms rooms;

        /// <summary>
        /// Helper for file rows. UpdateFiles uses it to read the stored files of a property and to
        /// insert or update them, while deletions go through masterFiles instead.
        /// </summary>
        private readonly Files files;

        /// <summary>
        /// Used only by UpdateFiles to delete a stored file by its file id once no incoming file
        /// matched it.
        /// </summary>
        private readonly MasterFiles masterFiles;

        /// <summary>
        /// Shared result collector. Inserted, updated, skipped, deleted, rejected and
        /// delete-not-found ids are added to its lists, each inside a lock on that list, and
        /// AuditPropertyAction or AuditPropertyRejection records the outcome with the firm, branch,
        /// property and feed ids.
        /// </summary>
        private readonly ReportStats report;

        public ClientHelper Client;

        /// <summary>
        /// Every method opens a new SqlConnection from this string inside each retry attempt and
        /// disposes it with using, so no connection is held between attempts or between calls.
        /// </summary>
        private readonly string connectionString;

        /// <summary>
        /// prop_ids the database already holds for the clients being processed. StartProcessing
        /// fills it, UpdateProperty removes each id it handles, and DeleteRestProperties deletes
        /// the ids that remain and then empties it. The 50 is only the starting capacity.
        /// </summary>
        private List<int> existingProperties = new List<int>(50);

        /// <summary>
        /// All helpers are built on the same connection string as this class, so room, file and
        /// property writes for one property go to the same database.
        /// </summary>
        public PropertyImport(ReportStats report, string connectionString)
        {
            rooms = new Rooms(connectionString);
            files = new Files(connectionString);
            masterFiles = new MasterFiles(connectionString);
            Client = new ClientHelper(connectionString);
            this.report = report;
            this.connectionString = connectionString;
        }

        #endregion

        #region Process Property

        /// <summary>
        /// Returns true only when the chosen delete or insert/update path reports success. The
        /// SystemID default is written back into the model before dispatch, because every later
        /// lookup matches on firm, branch, property id and system id together.
        /// </summary>
        public bool ProcessProperty(PropertyImportModel property)
        {
            bool success = false;
            try
            {
                if (string.IsNullOrEmpty(property.SystemID))
                {
                    // Maps the feed dbtype to one character: remainder by 25, plus 64, cast to
                    // char. DBType 3 gives 3 + 64 = 67, which is 'C'; DBType 27 gives 2 + 64 = 66,
                    // which is 'B', so dbtypes 25 apart get the same letter.
                    property.SystemID = ((char)(property.DBType % 25 + 64)).ToString();
                }

                // The match is exact and case-sensitive. "update" and "replace" take the same
                // path, and any other action, including null, matches no case and returns false
                // without logging.
                switch (property.Action)
                {
                    case "delete":
                        success = DeleteProperty(property);
                        break;
                    case "update":
                    case "replace":
                        success = InsertOrUpdateProperty(property);
                        break;
                }

            }
            catch (Exception e)
            {
                // Most failures are caught inside the called methods; anything that still escapes
                // is logged here and the record is reported to the caller as not processed.
                TraceIt.Singleton.LogError("We encountered a problem. Description: {0}.", e);
            }
            return success;
        }

        /// <summary>
        /// Rebuilds existingProperties from scratch for one run. Clients with ClientID 0 are
        /// skipped, and for every other client each feed dbtype is queried separately through
        /// ImageCopyService.GetPropertyIds, appending the returned ids. The list is not
        /// deduplicated, so an id returned for two client/dbtype pairs appears twice.
        /// </summary>
        public void StartProcessing(Dictionary<string, ClientConfigurationModel> clientList)
        {
            TraceIt.Singleton.LogInfo("Getting details of {0} clients.", clientList.Count);
            existingProperties.Clear();
            foreach (var client in clientList.Values)
            {
                // A ClientID of 0 gets no lookup at all, so none of its properties enter
                // existingProperties and DeleteRestProperties can never remove them.
                if (client.ClientID == 0)
                {
                    continue;
                }
                foreach (var dbtype in client.FeedDbtypes)
                {
                    RetryManager attempts = new RetryManager();
                    // Index where this client/dbtype pair's ids begin. Ids from earlier pairs sit
                    // below it and are kept whatever happens to this pair's attempts.
                    int firstOfPair = existingProperties.Count;
                    while (attempts.ShouldAttempt())
                    {
                        attempts.BeginAttempt();
                        // Drops only what an earlier attempt for this pair appended. Example: the
                        // list held 40 ids when the pair began and a failed attempt had appended
                        // 15, so RemoveRange(40, 15) cuts it back to 40 before the next read; on
                        // the first attempt the count is zero and nothing is removed.
                        existingProperties.RemoveRange(firstOfPair, existingProperties.Count - firstOfPair);
                        try
                        {
                            using (SqlConnection dbConnection = new SqlConnection(connectionString))
                            {
                                using (SqlCommand cmdPropertyIds = new SqlCommand("ImageCopyService.GetPropertyIds", dbConnection))
                                {
                                    cmdPropertyIds.Parameters.Add(new SqlParameter("@ClientID", System.Data.SqlDbType.Int)).Value = client.ClientID;
                                    cmdPropertyIds.Parameters.Add(new SqlParameter("@dbid", System.Data.SqlDbType.Int)).Value = dbtype;

                                    dbConnection.Open();
                                    cmdPropertyIds.CommandType = System.Data.CommandType.StoredProcedure;
                                    // CommandTimeout is in seconds, so this query may run for two
                                    // minutes before SqlClient raises a timeout SqlException,
                                    // which then goes through the retry handling below.
                                    cmdPropertyIds.CommandTimeout = 120;
                                    IntervalTimer propertyIdTimer = new IntervalTimer();
                                    using (SqlDataReader reader = cmdPropertyIds.ExecuteReader())
                                    {
                                        while (reader.Read())
                                        {
                                            // Rows are appended as they are read. Each attempt
                                            // first drops the ids that a failed attempt of the
                                            // same pair appended.
                                            existingProperties.Add(reader.GetInt32(0));
                                        }
                                    }
                                    propertyIdTimer.Stop();
                                }
                            }
                        }
                        catch (SqlException sqle)
                        {
                            // SQL errors hand the RetryManager to Util.HandleSqlException together
                            // with the exception; the while loop keeps going for as long as
                            // ShouldAttempt returns true.
                            Util.HandleSqlException(attempts, sqle);
                        }
                        catch (Exception e)
                        {
                            // Non-SQL errors are only logged and the tracker is not passed on, so
                            // whether another attempt runs is left to ShouldAttempt alone.
                            TraceIt.Singleton.LogError("We encountered a problem. Description: {0}.", Util.ShowAllExceptions(e, false));
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Chooses between three outcomes: an existing live row is updated, a row found in the
        /// deleted store is re-inserted under its old prop_id and client id, or a brand new row is
        /// inserted. Returns the success of whichever write ran, or false if an exception escaped.
        /// </summary>
        private bool InsertOrUpdateProperty(PropertyImportModel property)
        {
            bool success = false;

            try
            {

                // Lookup by firm, branch, property id and system id. Zero means no live row, and
                // any other value is the prop_id to update.
                int id = PropertyExists(connectionString, property);
                switch (id)
                {
                    case 0:
                        int clientId = 0;
                        // A 0 from the live table is followed by a search of the deleted store
                        // with the same four-part key. If it finds a row, the old prop_id and
                        // client id are copied onto the model so that InsertProperty restores the
                        // row under its original identity.
                        id = SelectPropertyFromDeleted(property.FirmID, property.BranchID, property.SystemID, property.PropertyID, out clientId);
                        if (id > 0)
                        {
                            property.PropID = id;
                            property.ClientID = clientId;
                        }
                        // InsertProperty takes the identity-insert path whenever PropID is above
                        // zero. It therefore re-inserts when the deleted lookup set PropID, and
                        // inserts a new row when PropID is still 0.
                        success = InsertProperty(property);

                        break;
                    default:
                        // The live prop_id is written onto the model before UpdateProperty runs,
                        // because UpdateProperty uses it for the stored copy, the WHERE clause,
                        // the cache key and the existingProperties removal.
                        property.PropID = id;
                        success = UpdateProperty(property);
                        break;
                }

            }
            catch (Exception e)
            {
                TraceIt.Singleton.LogError("We encountered a problem. Description: {0}.", e);
            }

            return success;
        }

        /// <summary>
        /// Static, so callers outside an instance can use it with their own connection string. It
        /// returns the prop_id whose four key columns match the model, or 0 when none matches or
        /// when no attempt completed. It may also change objProp.SystemID.
        /// </summary>
        public static int PropertyExists(string connectionString, PropertyImportModel objProp)
        {
            int propId = 0;
            StringBuilder query = new StringBuilder();
            // Wrapping the subquery in ISNULL(...,0) makes the statement return a single row every
            // time, with 0 when no property matches, so ExecuteScalar never yields null.
            query.Append("SELECT ISNULL((select prop_id from property where prop_firmid = @pfirmid and ");
            query.Append(" prop_branchid = @pbranchid and prop_propertyid = @propertyid and prop_systemid = @systemid),0)");

            // A null or empty SystemID is replaced on the model itself with a single space before
            // it is sent as the @systemid parameter, so the caller sees the change too.
            if (string.IsNullOrEmpty(objProp.SystemID))
            {
                objProp.SystemID = " ";
            }
            // Parameters are added fresh inside each attempt because a new SqlCommand is built per
            // attempt. propId keeps the value of the last attempt that reached ExecuteScalar.
            RetryManager attempts = new RetryManager();
            while (attempts.ShouldAttempt())
            {
                attempts.BeginAttempt();
                try
                {
                    using (SqlConnection dbConnection = new SqlConnection(connectionString))
                    {
                        using (SqlCommand cmdselect = new SqlCommand(query.ToString(), dbConnection))
                        {
                            dbConnection.Open();
                            cmdselect.Parameters.AddWithValue("@pfirmid", objProp.FirmID);
                            cmdselect.Parameters.AddWithValue("@pbranchid", objProp.BranchID);
                            cmdselect.Parameters.AddWithValue("@propertyid", objProp.PropertyID);
                            cmdselect.Parameters.AddWithValue("@systemid", objProp.SystemID);
                            IntervalTimer t = new IntervalTimer();
                            // ExecuteScalar returns an int here because of the ISNULL. If every
                            // attempt fails, propId stays 0 and the property is treated as not
                            // found.
                            propId = (int)cmdselect.ExecuteScalar();
                            t.Stop();

                            // Logs the elapsed time and whether a match was found (propId > 0)
                            // together with the key values, at verbose level only.
                            TraceIt.Singleton.LogVerbose("It took {0} to execute SQL. The property exists={1}. PropertyId={2}, FirmId={3}, BranchId={4}, SystemId={5}", t, propId > 0, objProp.PropertyID, objProp.FirmID, objProp.BranchID, objProp.SystemID);
                        }
                    }
                    
                }
                catch (SqlException sqle)
                {
                    TraceIt.Singleton.LogError("We Encountered a SQL problem. Description: FirmId={0}, BranchId={1}, PropertyId={2}, SystemId={3}, Error={4}.", objProp.FirmID, objProp.BranchID, objProp.PropertyID, objProp.SystemID, sqle.Message);
                    Util.HandleSqlException(attempts, sqle);
                }
                catch (Exception e)
                {
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", e);
                }
            }
            
            return propId;
        }

        /// <summary>
        /// Reads the four key columns plus the dbtype for one prop_id into a new model. Unlike the
        /// other lookups, any exception is logged and rethrown, so the caller sees the failure
        /// instead of getting an empty model.
        /// </summary>
        public PropertyImportModel GetPropertyFromId(int propId)
        {
            var property = new PropertyImportModel();
            StringBuilder query = new StringBuilder();
            query.Append("SELECT prop_firmid, prop_branchid, prop_systemid, prop_propertyid,prop_dbtype from property where prop_id = @propid");
            RetryManager attempts = new RetryManager();
            while (attempts.ShouldAttempt())
            {
                attempts.BeginAttempt();
                try
                {
                    using (SqlConnection dbConnection = new SqlConnection(connectionString))
                    {
                        using (SqlCommand cmdselect = new SqlCommand(query.ToString(), dbConnection))
                        {
                            dbConnection.Open();
                            cmdselect.Parameters.AddWithValue("@propid", propId);
                            IntervalTimer t = new IntervalTimer();
                            using (SqlDataReader reader = cmdselect.ExecuteReader())
                            {
                                t.Stop();
                                if (reader.Read())
                                {
                                    property.PropID = propId;
                                    // These casts unbox the column values directly, so they hold
                                    // only while prop_firmid is int, prop_branchid is smallint,
                                    // prop_propertyid is int and prop_dbtype is tinyint; any other
                                    // column type or a NULL throws InvalidCastException, which the
                                    // catch below logs and rethrows.
                                    property.FirmID = (int)reader["prop_firmid"];
                                    property.BranchID = (short)reader["prop_branchid"];
                                    property.SystemID = (string)reader["prop_systemid"];
                                    property.PropertyID = (int)reader["prop_propertyid"];
                                    property.DBType = (byte)reader["prop_dbtype"];
                                }
                            }
                        }
                    }
                }
                catch (SqlException sqle)
                {
                    TraceIt.Singleton.LogError("We Encountered a SQL problem. Description: PropId={0} {1}.", propId, sqle.Message);
                    Util.HandleSqlException(attempts, sqle);
                    // The rethrow leaves the retry loop at once, so the first SQL error ends the
                    // call even after Util.HandleSqlException has seen it.
                    throw;
                }
                catch (Exception e)
                {
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", e);
                    throw;
                }
            }
            // If no row matched, this is the freshly constructed model with PropID and the key
            // fields left at their defaults.
            return property;
        }

        /// <summary>
        /// Looks for a property in the deleted store by the same four-part key through
        /// ImageCopyService.SelectPropertyFromDeleted. It returns the stored prop_id and sets
        /// clientId from the same row; both stay 0 when no row comes back or no attempt completes.
        /// </summary>
        private int SelectPropertyFromDeleted(int firmId, short branchId, string systemId, int propertyId, out int clientId)
        {
            int id = 0;
            clientId = 0;
            RetryManager attempts = new RetryManager();
            while (attempts.ShouldAttempt())
            {
                attempts.BeginAttempt();
                try
                {
                    using (SqlConnection dbConnection = new SqlConnection(connectionString))
                    {
                        using (var cmdSelectPropertyDeleted = new SqlCommand("ImageCopyService.SelectPropertyFromDeleted", dbConnection))
                        {
                            dbConnection.Open();
                            cmdSelectPropertyDeleted.CommandType = System.Data.CommandType.StoredProcedure;
                            cmdSelectPropertyDeleted.Parameters.Add(new SqlParameter("@FirmId", System.Data.SqlDbType.Int)).Value = firmId;
                            cmdSelectPropertyDeleted.Parameters.Add(new SqlParameter("@BranchId", System.Data.SqlDbType.SmallInt)).Value = branchId;
                            // The Char parameter is given no size, so SqlClient takes the length
                            // from the value, and the blank or derived one-letter SystemID is sent
                            // unchanged.
                            cmdSelectPropertyDeleted.Parameters.Add(new SqlParameter("@SystemId", System.Data.SqlDbType.Char)).Value = systemId;
                            cmdSelectPropertyDeleted.Parameters.Add(new SqlParameter("@PropertyId", System.Data.SqlDbType.Int)).Value = propertyId;
                            IntervalTimer t = new IntervalTimer();
                            using (SqlDataReader reader = cmdSelectPropertyDeleted.ExecuteReader())
                            {
                                t.Stop();

                                TraceIt.Singleton.LogVerbose("It took {0} to run ImageCopyService.SelectPropertyFromDeleted with FirmId={1}, BranchId={2}, SystemId={3}, PropertyId={4}", t, firmId, branchId, systemId, propertyId);
                                // Only the first row is read; if the procedure returned more than
                                // one, the rest are ignored.
                                if (reader.Read())
                                {
                                    id = (int)reader["prop_id"];
                                    clientId = (int)reader["prop_clientid"];
                                }
                            }
                        }
                    }
                }
                catch (SqlException sqle)
                {
                    TraceIt.Singleton.LogError("We Encountered a SQL problem. Description: FirmId={0}, BranchId={1}, SystemId={2}, PropertyId={3}. Error={4}", firmId, branchId, systemId, propertyId, sqle.Message);
                    Util.HandleSqlException(attempts, sqle);
                }
                catch (Exception e)
                {
                    TraceIt.Singleton.LogError("We Encountered a problem. Description: FirmId={0}, BranchId={1}, SystemId={2}, PropertyId={3}. Error={4}", firmId, branchId, systemId, propertyId, e.Message);
                }
            }
            return id;
        }

        /// <summary>
        /// Removes the deleted-store entry for a prop_id once InsertProperty has put the row back,
        /// so the same property is not found there again on a later run. Returns true only if
        /// ExecuteNonQuery completed on some attempt.
        /// </summary>
        private bool DeletePropertyFromPropertyDeleted(int id)
        {
            bool success = false;
            RetryManager attempts = new RetryManager();
            while (attempts.ShouldAttempt())
            {
                attempts.BeginAttempt();
                try
                {
                    using (SqlConnection dbConnection = new SqlConnection(connectionString))
                    {
                        using (var cmdDeletePropertyDeleted = new SqlCommand("ImageCopyService.DeleteRecoveredProperty", dbConnection))
                        {
                            cmdDeletePropertyDeleted.CommandType = System.Data.CommandType.StoredProcedure;
                            cmdDeletePropertyDeleted.Parameters.Add(new SqlParameter("@Id", System.Data.SqlDbType.Int)).Value = id;
                            dbConnection.Open();
                            IntervalTimer t = new IntervalTimer();
                            cmdDeletePropertyDeleted.ExecuteNonQuery();
                            t.Stop();

                            TraceIt.Singleton.LogVerbose("It took {0} to run ImageCopyService.DeleteRecoveredProperty with Id of {1}", t, id);
                            // success is set only after ExecuteNonQuery returns, and the
                            // procedure's row count is not checked, so an id with no deleted-store
                            // entry still reports true.
                            success = true;
                        }
                    }
                }
                catch (SqlException sqle)
                {
                    TraceIt.Singleton.LogError("We Encountered a SQL problem deleting property id {0}. Reason: {1}", id, sqle.Message);
                    Util.HandleSqlException(attempts, sqle);
                }
                catch (Exception e)
                {
                    TraceIt.Singleton.LogError("We Encountered a problem deleting property id {0}. Reason: {1}", id, e.Message);
                }
            }
            return success;
        }

        /// <summary>
        /// Finds a property by firm, branch and solex web code instead of the four-part key. It
        /// returns the matching prop_id, or 0, and writes the matched prop_propertyid onto
        /// objProp.PropertyID as a side effect.
        /// </summary>
        private int SolexPropertyExists(PropertyImportModel objProp)
        {
            int propId = 0;
            string query = "select prop_id, prop_propertyid from property where prop_firmid = @pfirmid and prop_branchid = @pbranchid and prop_solexwebcode = @solexwebcode";

            RetryManager attempts = new RetryManager();
            while (attempts.ShouldAttempt())
            {
                attempts.BeginAttempt();
                try
                {
                    using (SqlConnection dbConnection = new SqlConnection(connectionString))
                    {
                        using (SqlCommand cmdselect = new SqlCommand(query, dbConnection))
                        {
                            dbConnection.Open();
                            cmdselect.Parameters.AddWithValue("@pfirmid", objProp.FirmID);
                            cmdselect.Parameters.AddWithValue("@pbranchid", objProp.BranchID);
                            cmdselect.Parameters.AddWithValue("@solexwebcode", objProp.SolexWebCode);
                            using (SqlDataReader reader = cmdselect.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    propId = reader.GetInt32(0);
                                    // The feed property id of the matched row replaces whatever
                                    // PropertyID the model carried, so later code sees the stored
                                    // value.
                                    objProp.PropertyID = reader.GetInt32(1);
                                }
                                else
                                {
                                    // No match sets PropertyID to 0. If every attempt throws
                                    // before reading, PropertyID keeps its incoming value.
                                    objProp.PropertyID = 0;
                                }
                            }
                        }
                    }
                }
                catch (SqlException sqle)
                {
                    TraceIt.Singleton.LogError("We Encountered a SQL problem. Description: FirmId={0}, BranchId={1}, SolexWebCode={2}, Error={3}.", objProp.FirmID, objProp.BranchID, objProp.SolexWebCode, sqle.Message);
                    Util.HandleSqlException(attempts, sqle);
                }
                catch (Exception e)
                {
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", e);
                }
            }
            return propId;
        }

        /// <summary>
        /// Builds and runs a single INSERT. When PropID is already set, the statement turns
        /// IDENTITY_INSERT on, writes prop_id explicitly and turns it off again. Otherwise it ends
        /// with SELECT SCOPE_IDENTITY() to read back the new id. After the row exists it records
        /// the outcome, audits it, updates portals and geocode, then syncs files and rooms. A
        /// failure on every attempt puts the feed property id on the rejected list.
        /// </summary>
        private bool InsertProperty(PropertyImportModel property)
        {
            var success = false;
            string insertIdentity;
            string insertId;
            string valuesId;
            string identityOff;
            string valueSelect;
            int id = 0;
            bool identityFix = false;

            // Entity decoding happens before SetupPropertyParams reads the fields, so the stored
            // text is the decoded form.
            PreProcessProperty(property);

            // A positive PropID here means InsertOrUpdateProperty took it from the deleted store.
            // The explicit prop_id column and the @id value are added only in this case, and no
            // identity is selected back.
            if (property.PropID > 0)
            {
                insertIdentity = "SET IDENTITY_INSERT PROPERTY ON";
                insertId = ", prop_id";
                valuesId = ", @id";
                identityOff = "SET IDENTITY_INSERT PROPERTY OFF";
                valueSelect = "";
                identityFix = true;
            }
            else
            {
                // For a new row every fragment is empty except the trailing SELECT
                // SCOPE_IDENTITY(), which makes ExecuteScalar return the identity generated by
                // this INSERT.
                insertIdentity = "";
                insertId = "";
                valuesId = "";
                identityOff = "";
                valueSelect = "SELECT SCOPE_IDENTITY()";
            }


            var insertSql = new StringBuilder();
            insertSql.Append(insertIdentity);
            // The {0} slot appends ", prop_id" to the column list only on the re-insert path. The
            // column order here has to line up one for one with the value list below.
            insertSql.AppendFormat(@" 
                INSERT INTO PROPERTY (prop_Name, prop_street, prop_town, prop_county, prop_postcode, prop_availdate, prop_locality, prop_agentlocn,
                prop_price, prop_status, prop_agentstatus, prop_pricequalifier, prop_commrent, prop_premium, prop_servicecharge, prop_ratesvalue,
                prop_proptype, prop_proptype2, prop_bedrooms, prop_receptions, prop_metminarea, prop_metarea, prop_Impminarea, prop_imparea, prop_description,
                prop_Clientid, prop_firmid, prop_branchid, prop_dbtype, prop_propertyid, prop_Bullet1, prop_Bullet2, prop_Bullet3, prop_Bullet4,
                prop_Bullet5, prop_Bullet6, prop_Bullet7, prop_Bullet8, prop_Bullet9, prop_Bullet10, prop_SystemID, prop_Uploaddate,
                prop_locn1, prop_locn2, prop_locn3, prop_showprice, prop_PCMPrice, prop_rmtype, prop_rmqualifier, prop_eecurrent, prop_eepotential,
                prop_SoldDate,prop_LeaseEnd, prop_Instructed,prop_SoldPrice, prop_Garden, prop_Parking, prop_GroundRent, prop_LonResCommission, 
                prop_eicurrent, prop_eipotential, prop_furnished, prop_imagefilename1,prop_class,prop_detailsheet,
                    prop_solexwebcode,prop_displayaddress, prop_bathrooms, prop_userfield1, prop_userfield2,prop_inetref, prop_deposit,
                    prop_rmrentaltype, prop_sourceid, prop_businessforsale,prop_commclass1, prop_commclass2, prop_commclass3, prop_commclass4, prop_commclass5,
                    prop_commclass6,prop_priceperannum, prop_pricequarterly, prop_commtranstype,
                prop_minhectares, prop_minacres, prop_hectares, prop_acres, prop_priceperunit, prop_letrentfrequency, prop_areaunit, prop_longitude, prop_latitude, 
                prop_povlatitude, prop_povlongitude, prop_povheading, prop_povpitch, prop_povzoom, prop_permanentgeocode, prop_rentalfees, prop_landarea, prop_landareaunit,
                prop_easting, prop_northing, prop_newbuild
                {0} )", insertId);
            // {0} adds ", @id" to the values, and {1} and {2} append either the IDENTITY_INSERT
            // OFF statement or the SCOPE_IDENTITY select. One of {1} and {2} is always empty.
            insertSql.AppendFormat(@" values(@propname, @propstreet, @proptown, @propcounty, @proppostcode, @propavaildate, @proplocality, @propagentlocn,
             @propprice, @propstatus, @propagentstatus, @proppricequalifier, @propcommrent, @proppremium, @propservicecharge, @propratesvalue, 
             @propproptype, @propproptype2, @propbedrooms, @propreceptions, @propmetminarea, @propmetarea, @propImpminarea, @propimparea, @propdescription, 
             @propclientid, @propfirmid, @propbranchid, @propdbtype, @propertyid, @propBullet1, @propBullet2, @propBullet3, @propBullet4, 
             @propBullet5, @propBullet6, @propBullet7, @propBullet8, @propBullet9, @propBullet10, @propsystemid, @propuploaddate, 
             @propWebLocn, @proplocn2, @proplocn3,@Propshowprice, @proppcmprice, @proprmtype, @proprmqualifier, @propeecurrent, @propeepotential, 
            @propSoldDate, @propLeaseEnd,@propInstructed, @propSoldPrice,@propGarden, @propParking, @propGroundRent, @propLonResCommission, @propeicurrent,
            @propeipotential, @propfurnished ,@imagefilename1, @propclass, @detailsheet, @solexwebcode , 
                @displayaddress, @bathrooms, @userfield1, @userfield2,@inetref, @deposit, @lettype, @sourceid, @businessforsale, @commclass1, @commclass2, 
                @commclass3, @commclass4, @commclass5, @commclass6, @priceperannum, @pricequarterly, @commtranstype,
            @minhectares, @minacres, @hectares, @acres, @priceperunit, @letrentfrequency, @areaunit,@longitude, @latitude, 
                @povlatitude, @povlongitude, @povheading, @povpitch, @povzoom, @permanentgeocode, @rentalfees, @landarea, @landareaunit, @easting, @northing, @newbuild {0} ) {1} {2}", valuesId, identityOff, valueSelect);

            // The SQL text is built once and reused, but each attempt creates a new command and
            // adds a full new set of parameters.
            RetryManager attempts = new RetryManager();
            while (attempts.ShouldAttempt())
            {
                attempts.BeginAttempt();
                try
                {
                    using (SqlConnection dbConnection = new SqlConnection(connectionString))
                    {
                        using (SqlCommand cmdInsert = new SqlCommand(insertSql.ToString(), dbConnection))
                        {
                            dbConnection.Open();
                            // SetupPropertyParams adds every parameter used by either the INSERT
                            // or the UPDATE text. Parameters the INSERT does not name, such as
                            // @propid, are sent but not referenced by the statement.
                            SetupPropertyParams(property, cmdInsert);

                            cmdInsert.CommandType = System.Data.CommandType.Text;
                            // SCOPE_IDENTITY returns a numeric value, which SqlClient hands back
                            // as decimal, hence the type check and the double cast. Example: 12345
                            // comes back as 12345m and becomes int 12345. On the identity-insert
                            // path nothing is selected, so the result is not a decimal and id
                            // stays 0.
                            var objInserted = cmdInsert.ExecuteScalar();
                            if (property.PropID == 0 && objInserted is decimal)
                            {
                                decimal insertedId = (decimal)objInserted;
                                id = (int)insertedId;
                            }

                            // Re-insert branch: the prop_id was chosen by the caller, so it is the
                            // id recorded in the audit and the inserted list.
                            if (property.PropID > 0)
                            {
                                TraceIt.Singleton.LogVerbose("Re-INSERTED prop_id {0}", property.PropID);
                                report.AuditPropertyAction(property.PropID, property.FirmID, property.BranchID, property.PropertyID, property.FeedPropertyID, property.DBType, DataFileAudit.PropertyAuditResult.Insert);
                                lock (report.InsertedProperties)
                                {
                                    report.InsertedProperties.Add(property.PropID);
                                }

                                // Only after the row is back is its deleted-store entry removed. A
                                // failure there is logged inside DeletePropertyFromPropertyDeleted
                                // and does not undo the insert.
                                if (DeletePropertyFromPropertyDeleted(property.PropID))
                                {
                                    TraceIt.Singleton.LogVerbose("We've deleted prop_id {0} from the PropertyDeleted table", property.PropID);
                                }
                            }
                            else
                            {
                                // New-row branch: the identity read above is audited and recorded,
                                // then written onto the model so the follow-up steps and the
                                // caller use the new prop_id.
                                TraceIt.Singleton.LogVerbose("INSERTED prop_id {0}", id);
                                report.AuditPropertyAction(id, property.FirmID, property.BranchID, property.PropertyID, property.FeedPropertyID, property.DBType, DataFileAudit.PropertyAuditResult.Insert);
                                lock (report.InsertedProperties)
                                {
                                    report.InsertedProperties.Add(id);
                                }
                                property.PropID = id;
                                
                            }
                        }
                    }

                    // PropID is still 0 only when a new insert returned no decimal identity. In
                    // that case none of the follow-up steps run, success stays false, and the
                    // property is reported as rejected below.
                    if (property.PropID != 0)
                    {
                        //we have either just inserted the property or re-inserted it.
                        DataChangeAuditor.Singleton.AuditInsert(property.PropID, property.DBType,
                        property.StatusValue, property.Price, property.PCMPrice,
                        property.PriceQuarterly, property.PricePerAnnum, property.LetFrequency == null? (int?)null : (int)property.LetFrequency,
                        identityFix);

                        // A null exclusion list leaves portal rows untouched; a non-null one, even
                        // an empty one, is passed on for this prop_id.
                        if (property.PortalExclusionList != null)
                        {
                            PortalPerProperty.UpdatePortalPerProperty(connectionString, property.PropID, property.PortalExclusionList, "PPS");
                        }
                        // Geocode is written through a separate procedure only when the feed marks
                        // it permanent.
                        if (property.PermanentGeocode)
                        {
                            UpdateGeocode(property);
                        }

                        // Files and rooms need the final prop_id, so they run after the row
                        // exists. Their results do not affect success; both methods catch or
                        // report their own problems.
                        UpdateFiles(property);

                        UpdateRooms(property);

                        success = true;
                    }

                }
                catch (SqlException sqle)
                {
                    TraceIt.Singleton.LogError("We Encountered a SQL problem inserting prop_id {0}. Description: {1}.", property.PropID, sqle.Message);
                    Util.HandleSqlException(attempts, sqle);
                }
                catch (Exception e)
                {
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", e);
                }
            }

            // Reached when no attempt got through the INSERT and its follow-up steps. The feed
            // property id, not a prop_id, goes on the rejected list, because a new row may never
            // have received an id.
            if (!success)
            {
                //we have failed to insert a property, so add it to our rejected list and report on it.
                lock (report.RejectedProperties)
                {
                    report.RejectedProperties.Add(property.FeedPropertyID);
                }

                report.AuditPropertyRejection(property.FirmID, property.BranchID, property.PropertyID, property.FeedPropertyID, property.DBType, DataFileAudit.PropertyAuditResult.ExceptionOnInsert);
            }

            return success;
        }

        /// <summary>
        /// Updates an existing row. The incoming record is decoded and compared with the stored
        /// copy from GetProperty. If they are equal, only files and rooms are synced, and the
        /// property is recorded as updated or skipped depending on whether either changed.
        /// Otherwise a full UPDATE runs, followed by files, rooms and a geocode update when the
        /// location moved. Returns true when the UPDATE succeeded or, for an unchanged property,
        /// when files or rooms changed.
        /// </summary>
        private bool UpdateProperty(PropertyImportModel prop)
        {
            bool success = false;

            // Portal rows are written before the comparison, so they are updated even when the
            // property itself turns out to be unchanged.
            if (prop.PortalExclusionList != null)
            {
                PortalPerProperty.UpdatePortalPerProperty(connectionString, prop.PropID, prop.PortalExclusionList, "PPS");
            }

            // Decoding runs before the comparison so the incoming text is in the same decoded form
            // that earlier imports stored; otherwise encoded entities would make every record look
            // changed.
            PreProcessProperty(prop);

            // Removing the id here is what keeps DeleteRestProperties from deleting this property.
            // It happens before any write, so the id is removed even when the UPDATE later fails.
            existingProperties.Remove(prop.PropID);

            // The stored copy is kept for the later HasLocationChanged check. GetProperty returns
            // a blank model if it cannot read the row, which will not equal the incoming record.
            var storedProp = GetProperty(prop.PropID);
            if (storedProp.Equals(prop))
            {
                TraceIt.Singleton.LogVerbose("Unchanged property {0} UPDATE ignored", prop.PropID);
                // The single | evaluates both operands, so rooms are synced even when files
                // already changed. Example: files changed and rooms did not gives true | false =
                // true, and the property counts as updated.
                success = (UpdateFiles(prop) | UpdateRooms(prop));
                if (success)
                {
                    lock (report.UpdatedProperties)
                    {
                        report.UpdatedProperties.Add(prop.PropID);
                    }
                    report.AuditPropertyAction(prop.PropID, prop.FirmID, prop.BranchID, prop.PropertyID, prop.FeedPropertyID, prop.DBType, DataFileAudit.PropertyAuditResult.Update);
                }
                else
                {
                    // Neither files nor rooms changed, so no write was needed; the property is
                    // recorded as skipped, which is different from rejected.
                    lock (report.SkippedProperties)
                    {
                        report.SkippedProperties.Add(prop.PropID);
                    }
                    report.AuditPropertyAction(prop.PropID, prop.FirmID, prop.BranchID, prop.PropertyID, prop.FeedPropertyID, prop.DBType, DataFileAudit.PropertyAuditResult.UpdateSkipped);

                }
            }
            else
            {
                // The auditor is told about the new values before the UPDATE runs, so the audit
                // call happens even if every attempt later fails.
                DataChangeAuditor.Singleton.AuditUpdate(prop.PropID, prop.DBType,
                    prop.StatusValue, prop.Price, prop.PCMPrice,
                    prop.PriceQuarterly, prop.PricePerAnnum, prop.LetFrequency == null? (int?)null : (int)prop.LetFrequency);


                var updateSql = new StringBuilder();
                // Latitude, longitude, permanence, easting and northing are overwritten only for
                // permanent geocodes; otherwise the stored coordinates are left as they are.
                if (prop.PermanentGeocode)
                {
                    updateSql.Append(",prop_latitude = @latitude, prop_longitude = @longitude, prop_permanentgeocode = @permanentgeocode, prop_easting = @easting, prop_northing = @northing");
                }
                // Street view columns are set only when the feed supplies a point of view; a null
                // StreetView leaves the stored values unchanged on update.
                if (prop.StreetView != null)
                {
                    updateSql.Append(@", prop_povlatitude = @povlatitude, prop_povlongitude = @povlongitude, prop_povheading = @povheading,
                        prop_povpitch = @povpitch, prop_povzoom = @povzoom");
                }
                var sql = new StringBuilder();

                // prop_lastupload is set by the server with getdate() instead of a parameter. The
                // {0} slot takes the optional geocode and street view assignments built above,
                // each starting with a comma.
                sql.AppendFormat(@"UPDATE property set prop_Name = @propname , prop_street = @propstreet, prop_Town = @proptown, 
                prop_County = @propcounty, prop_Postcode = @proppostcode, prop_availdate = @propavaildate,  prop_locality = @proplocality,
                prop_agentlocn = @propagentlocn, prop_price = @propprice, 
                 prop_status = @propstatus, prop_agentstatus = @propagentstatus, prop_pricequalifier = @proppricequalifier, 
                 prop_commrent = @propcommrent, prop_Premium = @proppremium, prop_servicecharge = @propservicecharge, 
                 prop_ratesvalue = @propratesvalue, prop_Proptype = @propproptype, prop_Proptype2 = @propproptype2, prop_bedrooms = @propbedrooms, 
                 prop_Receptions = @propreceptions, prop_MetMinArea = @propmetminarea, prop_MetArea = @propmetarea, 
                prop_ImpMinArea = @propImpminarea, prop_ImpArea = @propimparea, prop_Description = @propdescription, 
                 prop_Bullet1 = @propBullet1, prop_Bullet2 = @propBullet2, prop_Bullet3 = @propBullet3, 
                 prop_Bullet4 = @propBullet4, prop_Bullet5 = @propBullet5, prop_Bullet6 = @propBullet6, 
                prop_Bullet7 = @propBullet7, prop_Bullet8 = @propBullet8, prop_Bullet9 = @propBullet9, 
                 prop_Bullet10 = @propBullet10, prop_locn1 = @propweblocn, prop_locn2 = @proplocn2, prop_locn3 = @proplocn3, 
                prop_showprice = @propshowprice, prop_pcmprice = @proppcmprice, prop_rmtype = @proprmtype, prop_rmqualifier = @proprmqualifier, 
                prop_eecurrent=@propeecurrent, prop_eepotential=@propeepotential, prop_eicurrent=@propeicurrent, prop_eipotential=@propeipotential,
                prop_imagefilename1=@imagefilename1, prop_class=@propclass, prop_detailsheet=@detailsheet, prop_furnished=@propfurnished,
                prop_solexwebcode = @solexwebcode, prop_displayaddress = @displayaddress, prop_bathrooms = @bathrooms, prop_userfield1 = @userfield1,
                prop_userfield2 = @userfield2, prop_inetref = @inetref,prop_deposit = @deposit, prop_rmrentaltype = @lettype ,prop_lastupload = getdate(),
                prop_businessforsale = @businessforsale, prop_commclass1 = @commclass1,  prop_commclass2 = @commclass2,  prop_commclass3 = @commclass3, 
                prop_commclass4 = @commclass4,  prop_commclass5 = @commclass5,  prop_commclass6 = @commclass6, prop_priceperannum = @priceperannum,
                prop_pricequarterly = @pricequarterly, prop_SoldDate=@propSoldDate, prop_LeaseEnd=@propLeaseEnd,prop_Instructed=@propInstructed, 
                prop_SoldPrice=@propSoldPrice, prop_Garden=@propGarden, prop_Parking=@propParking,prop_GroundRent=@propGroundRent,
                prop_LonResCommission=@propLonResCommission, prop_minhectares = @minhectares, prop_minacres = @minacres, prop_hectares = @hectares,
                prop_acres = @acres, prop_priceperunit = @priceperunit, prop_letrentfrequency = @letrentfrequency, prop_areaunit = @areaunit,
                prop_commtranstype = @commtranstype,   prop_dbtype = @propdbtype, prop_rentalfees = @rentalfees, prop_landarea = @landarea, 
                prop_landareaunit = @landareaunit, prop_newbuild = @newbuild {0}
                where prop_id = @propid", updateSql);
                // Each attempt rebuilds the command and parameters. On a later attempt the earlier
                // rejection entries stay on the report even if this attempt succeeds.
                RetryManager attempts = new RetryManager();
                while (attempts.ShouldAttempt())
                {
                    attempts.BeginAttempt();
                    try
                    {
                        using (SqlConnection dbConnection = new SqlConnection(connectionString))
                        {
                            using (SqlCommand cmdUpdate = new SqlCommand(sql.ToString(), dbConnection))
                            {
                                dbConnection.Open();
                                cmdUpdate.CommandType = System.Data.CommandType.Text;
                                SetupPropertyParams(prop, cmdUpdate);
                                cmdUpdate.ExecuteNonQuery();
                            }
                        }


                        TraceIt.Singleton.LogVerbose("UPDATED : prop_id {0}", prop.PropID);
                        lock (report.UpdatedProperties)
                        {
                            report.UpdatedProperties.Add(prop.PropID);
                        }
                        report.AuditPropertyAction(prop.PropID, prop.FirmID, prop.BranchID, prop.PropertyID, prop.FeedPropertyID, prop.DBType, DataFileAudit.PropertyAuditResult.Update);
                        // The cached generic model for this prop_id is removed so readers load the
                        // changed row instead of a stale copy.
                        CachingRepository.RemoveFromCache<object>(string.Format("{0}_GenericPropertyModel", prop.PropID));
                        success = true;
                    }
                    catch (SqlException sqle)
                    {
                        lock (report.RejectedProperties)
                        {
                            report.RejectedProperties.Add(prop.FeedPropertyID);
                        }
                        report.AuditPropertyRejection(prop.FirmID, prop.BranchID, prop.PropertyID, prop.FeedPropertyID, prop.DBType, DataFileAudit.PropertyAuditResult.ExceptionOnUpdate);
                        TraceIt.Singleton.LogError("We Encountered a SQL problem updating prop_id {0}. Description: {1}.", prop.PropID, sqle.Message);
                        Util.HandleSqlException(attempts, sqle);
                    }
                    catch (Exception e)
                    {
                        lock (report.RejectedProperties)
                        {
                            report.RejectedProperties.Add(prop.FeedPropertyID);
                        }
                        report.AuditPropertyRejection(prop.FirmID, prop.BranchID, prop.PropertyID, prop.FeedPropertyID, prop.DBType, DataFileAudit.PropertyAuditResult.ExceptionOnUpdate);
                        TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", e);
                    }
                }

                // Files, rooms and geocode follow only a successful UPDATE; a rejected update
                // leaves them as they were.
                if (success)
                {
                    UpdateFiles(prop);
                    UpdateRooms(prop);
                    // The geocode procedure runs only for permanent geocodes whose latitude or
                    // longitude differ from the stored copy at six decimal places, so an unchanged
                    // location causes no extra write.
                    if (prop.PermanentGeocode && HasLocationChanged(prop, storedProp))
                    {
                        TraceIt.Singleton.LogVerbose("Calling UpdateGeocode");
                        UpdateGeocode(prop);
                    }
                }
                else
                {
                    // Adds one more rejection entry and audit after every attempt has failed.
                    lock (report.RejectedProperties)
                    {
                        report.RejectedProperties.Add(prop.FeedPropertyID);
                    }
                    report.AuditPropertyRejection(prop.FirmID, prop.BranchID, prop.PropertyID, prop.FeedPropertyID, prop.DBType, DataFileAudit.PropertyAuditResult.ExceptionOnUpdate);
                }
            }
            return success;
        }

        /// <summary>
        /// Resolves the live prop_id from the four-part key, then removes portal rows, audits the
        /// delete, runs dbo.DeleteProperty, clears the cached model and checks external files.
        /// Returns true only when the delete procedure completed; a key with no live row is
        /// reported as delete-not-found, not as rejected.
        /// </summary>
        private bool DeleteProperty(PropertyImportModel prop)
        {
            bool success = false;

            //does this property exist in the db? 
            prop.PropID = PropertyExists(connectionString, prop);
            // PropID was just overwritten by the lookup, so any prop_id the caller set, such as
            // one from GetProperty, is checked again against the key columns.
            if (prop.PropID > 0)
            {
                // Portal rows and the delete audit are handled before the delete procedure runs
                // and are not retried with it; they are not undone if every delete attempt fails.
                PortalPerProperty.DeleteAllPortalPerProperty(connectionString, prop.PropID);
                DataChangeAuditor.Singleton.AuditDelete(prop.PropID, prop.DBType);

                RetryManager attempts = new RetryManager();
                while (attempts.ShouldAttempt())
                {
                    attempts.BeginAttempt();
                    try
                    {
                        SqlParameter[] Param = new SqlParameter[1];
                        Param[0] = new SqlParameter("@prop", System.Data.SqlDbType.Int);
                        Param[0].Value = prop.PropID;
                        using (SqlConnection dbConnection = new SqlConnection(connectionString))
                        {
                            // dbo.DeleteProperty receives only the prop_id; everything it removes
                            // beyond that is decided by the procedure.
                            using (SqlCommand cmdDelete = new SqlCommand("dbo.DeleteProperty", dbConnection))
                            {
                                dbConnection.Open();
                                cmdDelete.CommandType = System.Data.CommandType.StoredProcedure;
                                cmdDelete.Parameters.AddRange(Param);
                                cmdDelete.ExecuteNonQuery();
                            }
                        }

                        TraceIt.Singleton.LogVerbose("Deleted property {0}", prop.PropID);
                        lock (report.DeletedProperties)
                        {
                            report.DeletedProperties.Add(prop.PropID);
                        }
                        report.AuditPropertyAction(prop.PropID, prop.FirmID, prop.BranchID, prop.PropertyID, prop.FeedPropertyID, prop.DBType, DataFileAudit.PropertyAuditResult.Delete);
                        success = true;

                        // After a successful delete the cached model is dropped and the
                        // external-file cleanup runs; that cleanup only logs problems and does not
                        // change success.
                        CachingRepository.RemoveFromCache<object>(string.Format("{0}_GenericPropertyModel", prop.PropID));

                        DeleteExternalFilesForProperty(prop.PropID);
                    }
                    catch (SqlException sqle)
                    {
                        TraceIt.Singleton.LogError("We Encountered a SQL problem deleting prop_id {0}. Description: {1}.", prop.PropID, sqle.Message);
                        Util.HandleSqlException(attempts, sqle);
                    }
                    catch (Exception e)
                    {
                        TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", e);
                    }
                }

                if (!success)
                {
                    lock (report.RejectedProperties)
                    {
                        report.RejectedProperties.Add(prop.FeedPropertyID);
                    }
                    report.AuditPropertyRejection(prop.FirmID, prop.BranchID, prop.PropertyID, prop.FeedPropertyID, prop.DBType, DataFileAudit.PropertyAuditResult.ExceptionOnDelete);
                }
            }
            else
            {
                // No live row matches the key. The property goes on DeleteNotFound and is audited
                // with PropID 0.
                TraceIt.Singleton.LogError("We couldn't delete property from the database as a match was not found. FirmId: {0}, BranchId: {1}, PropertyId: {2} SystemId: {3}", prop.FirmID, prop.BranchID, prop.PropertyID, prop.SystemID);
                lock (report.DeleteNotFound)
                {
                    report.DeleteNotFound.Add(prop.FeedPropertyID);
                }
                report.AuditPropertyAction(prop.PropID, prop.FirmID, prop.BranchID, prop.PropertyID, prop.FeedPropertyID, prop.DBType, DataFileAudit.PropertyAuditResult.DeleteNotFound);
            }
            return success;
        }
        /// <summary>
        /// Replaces encoded entities in the address, status, price text, type, bullet, display
        /// address, internet reference and commercial class fields of the model in place. The
        /// description gets its own method, which keeps some HTML. Every insert and update runs
        /// this before any value is bound.
        /// </summary>
        private void PreProcessProperty(PropertyImportModel prop)
        {
            prop.Address.Address1 = PreProcessor.ReplaceEncodedEntity(prop.Address.Address1);
            prop.Address.Street = PreProcessor.ReplaceEncodedEntity(prop.Address.Street);;
            prop.Address.Town = PreProcessor.ReplaceEncodedEntity(prop.Address.Town);;
            prop.Address.County = PreProcessor.ReplaceEncodedEntity(prop.Address.County);;
            prop.Address.Postcode = PreProcessor.ReplaceEncodedEntity(prop.Address.Postcode);;
            prop.Address.Locality = PreProcessor.ReplaceEncodedEntity(prop.Address.Locality);;
            prop.AgentLocation = PreProcessor.ReplaceEncodedEntity(prop.AgentLocation);;
            prop.Status = PreProcessor.ReplaceEncodedEntity(prop.Status);;
            prop.Qualifier = PreProcessor.ReplaceEncodedEntity(prop.Qualifier);;
            prop.CommercialRent = PreProcessor.ReplaceEncodedEntity(prop.CommercialRent);;
            prop.Premium = PreProcessor.ReplaceEncodedEntity(prop.Premium);;
            prop.ServiceCharge = PreProcessor.ReplaceEncodedEntity(prop.ServiceCharge);;
            prop.RatesValue = PreProcessor.ReplaceEncodedEntity(prop.RatesValue);;
            prop.PropertyType = PreProcessor.ReplaceEncodedEntity(prop.PropertyType);;
            prop.PropertyType2 = PreProcessor.ReplaceEncodedEntity(prop.PropertyType2);;


            //Ignore this as we want to allow a degree of html in this field

            prop.Description = PreProcessor.ReplaceEncodedEntityDescriptionOnly(prop.Description);


            prop.Bullet1 = PreProcessor.ReplaceEncodedEntity(prop.Bullet1);;
            prop.Bullet2 = PreProcessor.ReplaceEncodedEntity(prop.Bullet2);;
            prop.Bullet3 = PreProcessor.ReplaceEncodedEntity(prop.Bullet3);;
            prop.Bullet4 = PreProcessor.ReplaceEncodedEntity(prop.Bullet4);;
            prop.Bullet5 = PreProcessor.ReplaceEncodedEntity(prop.Bullet5);;
            prop.Bullet6 = PreProcessor.ReplaceEncodedEntity(prop.Bullet6);;
            prop.Bullet7 = PreProcessor.ReplaceEncodedEntity(prop.Bullet7);;
            prop.Bullet8 = PreProcessor.ReplaceEncodedEntity(prop.Bullet8);;
            prop.Bullet9 = PreProcessor.ReplaceEncodedEntity(prop.Bullet9);;
            prop.Bullet10 = PreProcessor.ReplaceEncodedEntity(prop.Bullet10);;

            prop.DisplayAddress = PreProcessor.ReplaceEncodedEntity(prop.DisplayAddress);;

            prop.InetRef= PreProcessor.ReplaceEncodedEntity(prop.InetRef);;
            prop.CommClass1= PreProcessor.ReplaceEncodedEntity(prop.CommClass1);;
            prop.CommClass2= PreProcessor.ReplaceEncodedEntity(prop.CommClass2);;
            prop.CommClass3= PreProcessor.ReplaceEncodedEntity(prop.CommClass3);;
            prop.CommClass4= PreProcessor.ReplaceEncodedEntity(prop.CommClass4);;
            prop.CommClass5 = PreProcessor.ReplaceEncodedEntity(prop.CommClass5);
            prop.CommClass6 = PreProcessor.ReplaceEncodedEntity(prop.CommClass6);
        }

        /// <summary>
        /// Adds every parameter used by either the INSERT or the UPDATE text to the command, so
        /// both statements can share one method. It also computes easting and northing on the model
        /// for permanent geocodes before binding them.
        /// </summary>
        private void SetupPropertyParams(PropertyImportModel prop, SqlCommand cmd)
        {
            #region sql params

            // For VarChar parameters the given size is the most SqlClient sends, so a longer value
            // goes out cut to that length; @proppostcode, for example, is limited to 9 characters.
            cmd.Parameters.Add(new SqlParameter("@propname", System.Data.SqlDbType.VarChar, 50)).Value = prop.Address.Address1;
            cmd.Parameters.Add(new SqlParameter("@propstreet", System.Data.SqlDbType.VarChar, 50)).Value = prop.Address.Street;
            cmd.Parameters.Add(new SqlParameter("@proptown", System.Data.SqlDbType.VarChar, 50)).Value = prop.Address.Town;
            cmd.Parameters.Add(new SqlParameter("@propcounty", System.Data.SqlDbType.VarChar, 50)).Value = prop.Address.County;
            cmd.Parameters.Add(new SqlParameter("@proppostcode", System.Data.SqlDbType.VarChar, 9)).Value = prop.Address.Postcode;
            DateTime availDate;
            // AvailableDate arrives as text and is parsed with the current culture. Null, empty or
            // unparsable text binds DBNull, so the column is cleared, not set to a default date.
            SqlParameter availableDateParam = new SqlParameter("@propavaildate", System.Data.SqlDbType.DateTime);
            availableDateParam.IsNullable = true;
            if (DateTime.TryParse(prop.AvailableDate, out availDate))
            {
                availableDateParam.Value = availDate;
            }
            else
            {
                availableDateParam.Value = DBNull.Value;
            }
            cmd.Parameters.Add(availableDateParam);
            cmd.Parameters.Add(new SqlParameter("@proplocality", System.Data.SqlDbType.VarChar, 150)).Value = prop.Address.Locality;
            cmd.Parameters.Add(new SqlParameter("@propagentlocn", System.Data.SqlDbType.VarChar, 100)).Value = prop.AgentLocation;
            cmd.Parameters.Add(new SqlParameter("@propprice", System.Data.SqlDbType.Int)).Value = prop.Price;
            cmd.Parameters.Add(new SqlParameter("@propstatus", System.Data.SqlDbType.TinyInt)).Value = prop.StatusValue;
            cmd.Parameters.Add(new SqlParameter("@propagentstatus", System.Data.SqlDbType.VarChar, 30)).Value = prop.Status;
            cmd.Parameters.Add(new SqlParameter("@proppricequalifier", System.Data.SqlDbType.VarChar, 30)).Value = prop.Qualifier;
            cmd.Parameters.Add(new SqlParameter("@propcommrent", System.Data.SqlDbType.VarChar, 30)).Value = prop.CommercialRent;
            cmd.Parameters.Add(new SqlParameter("@proppremium", System.Data.SqlDbType.VarChar, 30)).Value = prop.Premium;
            cmd.Parameters.Add(new SqlParameter("@propservicecharge", System.Data.SqlDbType.VarChar, 30)).Value = prop.ServiceCharge;
            cmd.Parameters.Add(new SqlParameter("@propratesvalue", System.Data.SqlDbType.VarChar, 30)).Value = prop.RatesValue;
            cmd.Parameters.Add(new SqlParameter("@propproptype", System.Data.SqlDbType.VarChar, 50)).Value = prop.PropertyType;
            cmd.Parameters.Add(new SqlParameter("@propproptype2", System.Data.SqlDbType.VarChar, 50)).Value = prop.PropertyType2;
            cmd.Parameters.Add(new SqlParameter("@propbedrooms", System.Data.SqlDbType.SmallInt)).Value = prop.Bedrooms;
            cmd.Parameters.Add(new SqlParameter("@propreceptions", System.Data.SqlDbType.SmallInt)).Value = prop.Receptions;
            cmd.Parameters.Add(new SqlParameter("@propmetminarea", System.Data.SqlDbType.Int)).Value = prop.MinMetricArea;
            cmd.Parameters.Add(new SqlParameter("@propmetarea", System.Data.SqlDbType.Int)).Value = prop.MetricArea;
            cmd.Parameters.Add(new SqlParameter("@propImpminarea", System.Data.SqlDbType.Int)).Value = prop.MinImperialArea;
            cmd.Parameters.Add(new SqlParameter("@propimparea", System.Data.SqlDbType.Int)).Value = prop.ImperialArea;
            cmd.Parameters.Add(new SqlParameter("@propdescription", System.Data.SqlDbType.NText)).Value = prop.Description;
            // On the re-insert path this is the client id copied from the deleted store; otherwise
            // it is whatever the feed model carries.
            cmd.Parameters.Add(new SqlParameter("@propclientid", System.Data.SqlDbType.Int)).Value = prop.ClientID;
            cmd.Parameters.Add(new SqlParameter("@propfirmid", System.Data.SqlDbType.Int)).Value = prop.FirmID;
            cmd.Parameters.Add(new SqlParameter("@propbranchid", System.Data.SqlDbType.SmallInt)).Value = prop.BranchID;
            cmd.Parameters.Add(new SqlParameter("@propdbtype", System.Data.SqlDbType.TinyInt)).Value = prop.DBType;
            cmd.Parameters.Add(new SqlParameter("@propertyid", System.Data.SqlDbType.Int)).Value = prop.PropertyID;
            cmd.Parameters.Add(new SqlParameter("@propBullet1", System.Data.SqlDbType.VarChar, 50)).Value = prop.Bullet1;
            cmd.Parameters.Add(new SqlParameter("@propBullet2", System.Data.SqlDbType.VarChar, 50)).Value = prop.Bullet2;
            cmd.Parameters.Add(new SqlParameter("@propBullet3", System.Data.SqlDbType.VarChar, 50)).Value = prop.Bullet3;
            cmd.Parameters.Add(new SqlParameter("@propBullet4", System.Data.SqlDbType.VarChar, 50)).Value = prop.Bullet4;
            cmd.Parameters.Add(new SqlParameter("@propBullet5", System.Data.SqlDbType.VarChar, 50)).Value = prop.Bullet5;
            cmd.Parameters.Add(new SqlParameter("@propBullet6", System.Data.SqlDbType.VarChar, 50)).Value = prop.Bullet6;
            cmd.Parameters.Add(new SqlParameter("@propBullet7", System.Data.SqlDbType.VarChar, 50)).Value = prop.Bullet7;
            cmd.Parameters.Add(new SqlParameter("@propBullet8", System.Data.SqlDbType.VarChar, 50)).Value = prop.Bullet8;
            cmd.Parameters.Add(new SqlParameter("@propBullet9", System.Data.SqlDbType.VarChar, 50)).Value = prop.Bullet9;
            cmd.Parameters.Add(new SqlParameter("@propBullet10", System.Data.SqlDbType.VarChar, 50)).Value = prop.Bullet10;
            // Char is bound without a size, so the full SystemID string is sent: the derived
            // letter, the feed value, or the single space set by PropertyExists.
            cmd.Parameters.Add(new SqlParameter("@propsystemid", System.Data.SqlDbType.Char)).Value = prop.SystemID;
            // The upload date is the local clock of this process at binding time, not a value from
            // the feed or the server.
            cmd.Parameters.Add(new SqlParameter("@propuploaddate", System.Data.SqlDbType.DateTime)).Value = DateTime.Now;
            cmd.Parameters.Add(new SqlParameter("@propWebLocn", System.Data.SqlDbType.SmallInt)).Value = prop.Location;
            cmd.Parameters.Add(new SqlParameter("@proplocn2", System.Data.SqlDbType.SmallInt)).Value = prop.PropLocn2;
            cmd.Parameters.Add(new SqlParameter("@proplocn3", System.Data.SqlDbType.SmallInt)).Value = prop.PropLocn3;
            cmd.Parameters.Add(new SqlParameter("@Propshowprice", System.Data.SqlDbType.Bit)).Value = prop.ShowPrice;
            cmd.Parameters.Add(new SqlParameter("@proppcmprice", System.Data.SqlDbType.Int)).Value = prop.PCMPrice;
            cmd.Parameters.Add(new SqlParameter("@proprmtype", System.Data.SqlDbType.Int)).Value = prop.RMType;
            cmd.Parameters.Add(new SqlParameter("@proprmqualifier", System.Data.SqlDbType.TinyInt)).Value = prop.RMQualifier;
            cmd.Parameters.Add(new SqlParameter("@propeecurrent", System.Data.SqlDbType.TinyInt)).Value = prop.EECurrent;
            cmd.Parameters.Add(new SqlParameter("@propeepotential", System.Data.SqlDbType.TinyInt)).Value = prop.EEPotential;
            cmd.Parameters.Add(new SqlParameter("@propeicurrent", System.Data.SqlDbType.TinyInt)).Value = prop.EICurrent;
            cmd.Parameters.Add(new SqlParameter("@propeipotential", System.Data.SqlDbType.TinyInt)).Value = prop.EIPotential;
            cmd.Parameters.Add(new SqlParameter("@propfurnished", System.Data.SqlDbType.TinyInt)).Value = prop.Furnished;
            cmd.Parameters.Add(new SqlParameter("@imagefilename1", System.Data.SqlDbType.VarChar, 200)).Value = prop.ImageFileName1;
            cmd.Parameters.Add(new SqlParameter("@propclass", System.Data.SqlDbType.VarChar, 50)).Value = prop.Class;
            cmd.Parameters.Add(new SqlParameter("@detailsheet", System.Data.SqlDbType.VarChar, 150)).Value = prop.DetailSheet;
            // The solex web code column is filled from FeedPropertyID, which is also the id used
            // on the rejected and delete-not-found lists.
            cmd.Parameters.Add(new SqlParameter("@solexwebcode", System.Data.SqlDbType.VarChar, 30)).Value = prop.FeedPropertyID;
            // @propid is used by the UPDATE WHERE clause and @id by the identity-insert INSERT;
            // both carry the same PropID.
            cmd.Parameters.Add(new SqlParameter("@propid", System.Data.SqlDbType.Int)).Value = prop.PropID;
            cmd.Parameters.Add(new SqlParameter("@displayaddress", System.Data.SqlDbType.VarChar, 255)).Value = prop.DisplayAddress;
            cmd.Parameters.Add(new SqlParameter("@bathrooms", System.Data.SqlDbType.TinyInt)).Value = prop.Bathrooms;
            cmd.Parameters.Add(new SqlParameter("@userfield1", System.Data.SqlDbType.VarChar, 150)).Value = prop.Userfield1;
            cmd.Parameters.Add(new SqlParameter("@userfield2", System.Data.SqlDbType.Int)).Value = prop.Userfield2;
            cmd.Parameters.Add(new SqlParameter("@inetref", System.Data.SqlDbType.VarChar, 30)).Value = prop.InetRef;
            cmd.Parameters.Add(new SqlParameter("@deposit", System.Data.SqlDbType.Int)).Value = prop.LetBond;
            cmd.Parameters.Add(new SqlParameter("@lettype", System.Data.SqlDbType.TinyInt)).Value = prop.LetType;
            cmd.Parameters.Add(new SqlParameter("@propSoldDate", System.Data.SqlDbType.DateTime)).Value = prop.SoldDate.ToDBValue();
            cmd.Parameters.Add(new SqlParameter("@propLeaseEnd", System.Data.SqlDbType.DateTime)).Value = prop.LeaseEnd.ToDBValue();
            cmd.Parameters.Add(new SqlParameter("@propInstructed", System.Data.SqlDbType.DateTime)).Value = prop.Instructed.ToDBValue();
            cmd.Parameters.Add(new SqlParameter("@propSoldPrice", System.Data.SqlDbType.Int)).Value = prop.SoldPrice.ToDBValue();
            cmd.Parameters.Add(new SqlParameter("@propGarden", System.Data.SqlDbType.Bit)).Value = prop.Garden.ToDBValue();
            cmd.Parameters.Add(new SqlParameter("@propParking", System.Data.SqlDbType.Bit)).Value = prop.Parking.ToDBValue();
            cmd.Parameters.Add(new SqlParameter("@propGroundRent", System.Data.SqlDbType.VarChar, 50)).Value = prop.GroundRent.ToDBValue();
            cmd.Parameters.Add(new SqlParameter("@propLonResCommission", System.Data.SqlDbType.VarChar, 30)).Value = prop.LonResCommission.ToDBValue();
            cmd.Parameters.Add(new SqlParameter("@businessforsale", System.Data.SqlDbType.Bit)).Value = prop.BusinessForSale;
            cmd.Parameters.Add(new SqlParameter("@commclass1", System.Data.SqlDbType.VarChar)).Value = prop.CommClass1;
            cmd.Parameters.Add(new SqlParameter("@commclass2", System.Data.SqlDbType.VarChar)).Value = prop.CommClass2;
            cmd.Parameters.Add(new SqlParameter("@commclass3", System.Data.SqlDbType.VarChar)).Value = prop.CommClass3;
            cmd.Parameters.Add(new SqlParameter("@commclass4", System.Data.SqlDbType.VarChar)).Value = prop.CommClass4;
            cmd.Parameters.Add(new SqlParameter("@commclass5", System.Data.SqlDbType.VarChar)).Value = prop.CommClass5;
            cmd.Parameters.Add(new SqlParameter("@commclass6", System.Data.SqlDbType.VarChar)).Value = prop.CommClass6;
            cmd.Parameters.Add(new SqlParameter("@priceperannum", System.Data.SqlDbType.Int)).Value = prop.PricePerAnnum;
            cmd.Parameters.Add(new SqlParameter("@pricequarterly", System.Data.SqlDbType.Int)).Value = prop.PriceQuarterly;
            // The enum is cast to byte to fit the TinyInt column, so its underlying values have to
            // stay between 0 and 255.
            cmd.Parameters.Add(new SqlParameter("@commtranstype", System.Data.SqlDbType.TinyInt)).Value = (byte)prop.CommercialTransaction;
            cmd.Parameters.Add(new SqlParameter("@id", System.Data.SqlDbType.Int)).Value = prop.PropID;
            // Bound as @sourceId while the INSERT text names @sourceid; the INSERT relies on SQL
            // Server matching parameter names without regard to case.
            cmd.Parameters.Add(new SqlParameter("@sourceId", System.Data.SqlDbType.TinyInt)).Value = (byte)prop.Software;
            cmd.Parameters.Add(new SqlParameter("@minhectares", System.Data.SqlDbType.Decimal)).Value = prop.MinHectares.ToDBValue();
            cmd.Parameters.Add(new SqlParameter("@minacres", System.Data.SqlDbType.Decimal)).Value = prop.MinAcres.ToDBValue();
            cmd.Parameters.Add(new SqlParameter("@hectares", System.Data.SqlDbType.Decimal)).Value = prop.Hectares.ToDBValue();
            cmd.Parameters.Add(new SqlParameter("@acres", System.Data.SqlDbType.Decimal)).Value = prop.Acres.ToDBValue();
            cmd.Parameters.Add(new SqlParameter("@priceperunit", System.Data.SqlDbType.Decimal)).Value = prop.PricePerUnit.ToDBValue();
            cmd.Parameters.Add(new SqlParameter("@letrentfrequency", System.Data.SqlDbType.Int)).Value = prop.LetFrequency.ToDBValue();
            cmd.Parameters.Add(new SqlParameter("@areaunit", System.Data.SqlDbType.TinyInt)).Value = prop.AreaUnit.ToDBValue();
            //Convert normalised lng and lats into int with accuracy for 6 decimal places

            int lng = GetLatLngValue(prop.Longitude);
            // Latitude and longitude are stored as ints scaled by one million and truncated.
            // Example: 51.507351 becomes about 51507351, and a missing value becomes 0; float
            // keeps only about seven significant digits, so the last digit can shift.
            int lat = GetLatLngValue(prop.Latitude);
            // Easting and northing are passed by ref and written into the model's fields before
            // they are bound below, so the parameters carry the values computed from this latitude
            // and longitude. Without a permanent geocode or with a missing coordinate, the model's
            // own values are sent.
            if (prop.PermanentGeocode && prop.Latitude != null && prop.Longitude != null)
            {
                CoordinateTranform transform = new CoordinateTranform();
                transform.WGS84toOSBG36((double)prop.Latitude,(double)prop.Longitude, ref prop.Easting, ref prop.Northing);
            }
            cmd.Parameters.Add(new SqlParameter("@longitude", System.Data.SqlDbType.Int)).Value = lng;
            cmd.Parameters.Add(new SqlParameter("@latitude", System.Data.SqlDbType.Int)).Value = lat;
            cmd.Parameters.Add(new SqlParameter("@permanentgeocode", System.Data.SqlDbType.Bit)).Value = prop.PermanentGeocode;
            cmd.Parameters.Add(new SqlParameter("@easting", System.Data.SqlDbType.Int)).Value = prop.Easting;
            cmd.Parameters.Add(new SqlParameter("@northing", System.Data.SqlDbType.Int)).Value = prop.Northing;
            // The point-of-view parameters are always added. With no StreetView they are bound as
            // DBNull, which clears them on insert, while UPDATE only names them when StreetView is
            // set.
            if (prop.StreetView != null)
            {
                cmd.Parameters.Add(new SqlParameter("@povlatitude", System.Data.SqlDbType.Decimal)).Value = prop.StreetView.LatLng.Lat;
                cmd.Parameters.Add(new SqlParameter("@povlongitude", System.Data.SqlDbType.Decimal)).Value = prop.StreetView.LatLng.Lng;
                cmd.Parameters.Add(new SqlParameter("@povheading", System.Data.SqlDbType.Decimal)).Value = prop.StreetView.Heading;
                cmd.Parameters.Add(new SqlParameter("@povpitch", System.Data.SqlDbType.Decimal)).Value = prop.StreetView.Pitch;
                cmd.Parameters.Add(new SqlParameter("@povzoom", System.Data.SqlDbType.Decimal)).Value = prop.StreetView.Zoom;
            }
            else
            {
                cmd.Parameters.Add(new SqlParameter("@povlatitude", System.Data.SqlDbType.Decimal)).Value = DBNull.Value;
                cmd.Parameters.Add(new SqlParameter("@povlongitude", System.Data.SqlDbType.Decimal)).Value = DBNull.Value;
                cmd.Parameters.Add(new SqlParameter("@povheading", System.Data.SqlDbType.Decimal)).Value = DBNull.Value;
                cmd.Parameters.Add(new SqlParameter("@povpitch", System.Data.SqlDbType.Decimal)).Value = DBNull.Value;
                cmd.Parameters.Add(new SqlParameter("@povzoom", System.Data.SqlDbType.Decimal)).Value = DBNull.Value;
            }

            cmd.Parameters.Add(new SqlParameter("@rentalfees", System.Data.SqlDbType.VarChar)).Value = prop.RentalFees.ToDBValue();
            cmd.Parameters.Add(new SqlParameter("@landarea", System.Data.SqlDbType.Decimal)).Value = prop.LandArea.ToDBValue();
            cmd.Parameters.Add(new SqlParameter("@landareaunit", System.Data.SqlDbType.Decimal)).Value = prop.LandAreaUnit.ToDBValue();
            cmd.Parameters.Add(new SqlParameter("@newbuild", System.Data.SqlDbType.Bit)).Value = prop.NewBuild.ToDBValue();
            #endregion
        }

        /// <summary>
        /// Reads the stored row through ImageCopyService.GetPropertyRM into a model shaped like an
        /// import record, so UpdateProperty can compare the two and DeleteRestProperties can get
        /// the key fields. Columns are read by position, so the procedure's column order is a
        /// contract with this method. On a missing row or when no attempt completes, the result is
        /// a blank model with PropID 0.
        /// </summary>
        private PropertyImportModel GetProperty(int id)
        {
            var property = new PropertyImportModel();

            RetryManager attempts = new RetryManager();
            while (attempts.ShouldAttempt())
            {
                attempts.BeginAttempt();
                try
                {
                    using (SqlConnection dbConnection = new SqlConnection(connectionString))
                    {
                        using (SqlCommand cmdSelect = new SqlCommand("ImageCopyService.GetPropertyRM", dbConnection))
                        {
                            dbConnection.Open();
                            cmdSelect.CommandType = System.Data.CommandType.StoredProcedure;
                            cmdSelect.Parameters.AddWithValue("propid", id);
                            using (SqlDataReader reader = cmdSelect.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    property.PropID = id;
                                    // GetString, GetInt32 and the other typed getters used without
                                    // an IsDBNull check throw on a NULL column, so these columns
                                    // must never be NULL; the exception is caught below and leaves
                                    // the model partly filled.
                                    property.Address.Address1 = reader.GetString(0);
                                    property.Address.Street = reader.GetString(1);
                                    property.Address.Town = reader.GetString(2);
                                    property.Address.County = reader.GetString(3);
                                    property.Address.Postcode = reader.GetString(4);
                                    property.Address.Locality = reader.GetString(5);
                                    property.Price = reader.GetInt32(6);
                                    property.PCMPrice = reader.GetInt32(7);
                                    property.Qualifier = reader.GetString(8);
                                    property.Bedrooms = reader.GetInt16(9);
                                    property.Receptions = reader.GetInt16(10);
                                    property.PropertyType = reader.GetString(11);
                                    property.Description = reader.GetString(12);
                                    property.ImageFileName1 = reader.GetString(13);
                                    property.DBType = reader.GetByte(14);
                                    property.StatusValue = reader.GetByte(15);
                                    property.Status = reader.GetString(16);
                                    property.AgentLocation = reader.GetString(17);
                                    property.DetailSheet = reader.GetString(19);
                                    property.InetRef = reader.GetString(20);
                                    property.FeedPropertyID = reader.GetString(21);
                                    property.Bullet1 = reader.GetString(22);
                                    property.Bullet2 = reader.GetString(23);
                                    property.Bullet3 = reader.GetString(24);
                                    property.Bullet4 = reader.GetString(25);
                                    property.Bullet5 = reader.GetString(26);
                                    property.Bullet6 = reader.GetString(27);
                                    property.Bullet7 = reader.GetString(28);
                                    property.Bullet8 = reader.GetString(29);
                                    property.Bullet9 = reader.GetString(30);
                                    property.Bullet10 = reader.GetString(31);
                                    property.PropertyID = reader.GetInt32(32);
                                    property.SystemID = reader.GetString(33);
                                    property.Easting = reader.GetInt32(34);
                                    property.RMType = reader.GetInt32(35);
                                    property.RMQualifier = reader.GetByte(36);
                                    property.ShowPrice = reader.GetBoolean(37);
                                    property.EECurrent = reader.GetByte(38);
                                    property.EEPotential = reader.GetByte(39);
                                    property.EICurrent = reader.GetByte(40);
                                    property.EIPotential = reader.GetByte(41);
                                    property.Location = reader.GetInt16(42);

                                    // The stored availability date is kept only when present and
                                    // not in year 1900; a 1900 value is read back as null,
                                    // matching the DBNull that SetupPropertyParams binds for a
                                    // missing date.
                                    if (!reader.IsDBNull(43))
                                    {
                                        property.AvailDate = reader.GetDateTime(43);
                                        if (((DateTime)property.AvailDate).Year == 1900)
                                        {
                                            property.AvailDate = null;
                                        }
                                    }

                                    property.Furnished = (RentalFurnished)reader.GetByte(44);
                                    property.DisplayAddress = reader.GetString(45);
                                    property.Class = reader.GetString(46);
                                    property.CommercialRent = reader.GetString(47);
                                    property.MinMetricArea = reader.GetInt32(48);
                                    property.MetricArea = reader.GetInt32(49);
                                    property.MinImperialArea = reader.GetInt32(50);
                                    property.ImperialArea = reader.GetInt32(51);
                                    property.Premium = reader.GetString(52);
                                    property.ServiceCharge = reader.GetString(53);
                                    property.RatesValue = reader.GetString(54);
                                    property.Bathrooms = reader.GetByte(55);
                                    property.PropertyType2 = reader.GetString(56);
                                    property.Northing = reader.GetInt32(57);
                                    property.LetBond = reader.GetInt32(58);
                                    property.LetType = (RentalType)reader.GetByte(59);
                                    property.Userfield1 = reader.GetString(60);
                                    property.Userfield2 = reader.GetInt32(61);
                                    property.PropLocn2 = reader.GetInt16(62);
                                    property.PropLocn3 = reader.GetInt16(63);

                                    // These nullable columns are assigned only when present, so a
                                    // NULL leaves the model's default in place instead of
                                    // throwing.
                                    if (!reader.IsDBNull(64))
                                    {
                                        property.SoldDate = reader.GetDateTime(64);
                                    }
                                    if (!reader.IsDBNull(65))
                                    {
                                        property.LeaseEnd = reader.GetDateTime(65);
                                    }
                                    if (!reader.IsDBNull(66))
                                    {
                                        property.Instructed = reader.GetDateTime(66);
                                    }
                                    if (!reader.IsDBNull(67))
                                    {
                                        property.SoldPrice = reader.GetInt32(67);
                                    }
                                    if (!reader.IsDBNull(68))
                                    {
                                        property.Parking = reader.GetBoolean(68);
                                    }
                                    if (!reader.IsDBNull(69))
                                    {
                                        property.Garden = reader.GetBoolean(69);
                                    }

                                    property.GroundRent = reader.GetString(70);
                                    property.LonResCommission = reader.GetString(71);
                                    property.FirmID = reader.GetInt32(72);
                                    property.BranchID = reader.GetInt16(73);

                                    if (!reader.IsDBNull(74))
                                    {
                                        property.MinHectares = reader.GetDecimal(74);
                                    }
                                    if (!reader.IsDBNull(75))
                                    {
                                        property.MinAcres = reader.GetDecimal(75);
                                    }
                                    if (!reader.IsDBNull(76))
                                    {
                                        property.Hectares = reader.GetDecimal(76);
                                    }
                                    if (!reader.IsDBNull(77))
                                    {
                                        property.Acres = reader.GetDecimal(77);
                                    }
                                    if (!reader.IsDBNull(78))
                                    {
                                        property.AreaUnit = (AreaUnit)reader.GetByte(78);
                                    }
                                    property.BusinessForSale = reader.GetBoolean(79);
                                    if (!reader.IsDBNull(80))
                                    {
                                        // Column 80 is read as SqlMoney, so it must be a money
                                        // column; it is converted to decimal to match
                                        // PricePerUnit.
                                        property.PricePerUnit = reader.GetSqlMoney(80).ToDecimal();
                                    }
                                    property.CommClass1 = reader.GetString(81);
                                    property.CommClass2 = reader.GetString(82);
                                    property.CommClass3 = reader.GetString(83);
                                    property.CommClass4 = reader.GetString(84);
                                    property.CommClass5 = reader.GetString(85);
                                    property.CommClass6 = reader.GetString(86);

                                    if (!reader.IsDBNull(87))
                                    {
                                        property.PricePerAnnum = reader.GetInt32(87);
                                    }
                                    if (!reader.IsDBNull(88))
                                    {
                                        property.PriceQuarterly = reader.GetInt32(88);
                                    }
                                    if (!reader.IsDBNull(89))
                                    {
                                        property.LetFrequency = (RentalFrequency)reader.GetInt32(89);
                                    }
                                    property.CommercialTransaction = (CommercialTransaction)reader.GetByte(90);
                                    // Undoes the million-times scaling used when saving. Example:
                                    // a stored 51507351 is read back as about 51.50735.
                                    property.Longitude = ConvertLngLat(reader.GetInt32(91));
                                    property.Latitude = ConvertLngLat(reader.GetInt32(92));

                                    // Right at the end here, as these CAN be null[able]
                                    StreetViewPov povStreetView = new StreetViewPov();

                                    // A point of view is read only when both its longitude (93)
                                    // and latitude (94) are present; heading, pitch and zoom are
                                    // then filled one by one when not NULL.
                                    if (!reader.IsDBNull(93) && !reader.IsDBNull(94))
                                    {
                                        povStreetView.LatLng = new LatLng();
                                        povStreetView.LatLng.Lng = reader.GetDecimal(93);
                                        povStreetView.LatLng.Lat = reader.GetDecimal(94);

                                        if (!reader.IsDBNull(95))
                                        {
                                            povStreetView.Heading = reader.GetDecimal(95);
                                        }
                                        if (!reader.IsDBNull(96))
                                        {
                                            povStreetView.Pitch = reader.GetDecimal(96);
                                        }
                                        if (!reader.IsDBNull(97))
                                        {
                                            povStreetView.Zoom = reader.GetInt32(97);
                                        }
                                    }
                                    if (!reader.IsDBNull(98))
                                    {
                                        property.RentalFees = reader.GetString(98);
                                    }
                                    // StreetView is always set to a new object, even when no point
                                    // of view is stored, so the stored copy never has a null
                                    // StreetView.
                                    property.StreetView = povStreetView;
                                    property.PermanentGeocode = reader.GetBoolean(99);
                                    if (!reader.IsDBNull(100))
                                    {
                                        property.LandArea = reader.GetDecimal(100);
                                    }
                                    if (!reader.IsDBNull(101))
                                    {
                                        property.LandAreaUnit = (AreaUnit)reader.GetInt32(101);
                                    }
                                    if (!reader.IsDBNull(102))
                                    {
                                        property.NewBuild = reader.GetBoolean(102);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (SqlException sqle)
                {
                    // A failed attempt leaves whatever fields were already filled, and the next
                    // attempt writes into the same model instance.
                    TraceIt.Singleton.LogError("We Encountered a SQL problem updating prop_id {0}. Description: {1}.", property.PropID, sqle.Message);
                    Util.HandleSqlException(attempts, sqle);
                }
                catch (Exception e)
                {
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", e);
                }
            }
            // Callers test PropID > 0 to tell a found row from the blank result.
            return property;
        }

        #endregion

        #region Post Processing

        /// <summary>
        /// Start by creating a list of properties we already know about.
        /// As we update/insert each property, each property is then removed from this list.
        /// When finished, the remaining properties in the list are the ones that have not been uploaded and should be removed.
        /// </summary>
        /// <returns>a list of properties that needs removing from the database.</returns>
        public List<int> DeleteRestProperties()
        {
            // The copy is taken before any deletion, so the caller gets every id that was left
            // over, including ones whose delete failed or whose row was already gone.
            var restProperties = new List<int>(existingProperties);

            if (existingProperties.Count > 0)
            {
                TraceIt.Singleton.LogVerbose("Removing {0} properties which have not been uploaded.", existingProperties.Count);
                foreach (var existingProperty in existingProperties)
                {
                    // GetProperty supplies the four-part key that DeleteProperty looks up. A row
                    // that has already gone yields a blank model with PropID 0 and is only logged.
                    var property = GetProperty(existingProperty);
                    if (property.PropID > 0)
                    {
                        // DeleteProperty looks the prop_id up again by the key fields read from
                        // the stored row, so the delete goes through the same path and reporting
                        // as a feed delete.
                        if (!DeleteProperty(property))
                        {
                            TraceIt.Singleton.LogWarn("We failed to delete property {0}. Has it been deleted by another thread?", existingProperty);
                        }
                    }
                    else
                    {
                        TraceIt.Singleton.LogWarn("Did not find property {0}, has it been deleted by another thread?", existingProperty);
                    }
                }
                // Clearing here means a second call in the same run returns an empty list and
                // deletes nothing.
                existingProperties.Clear();
            }
            return restProperties;
        }

        /// <summary>
        /// Syncs only the files and rooms of a property that already exists, without touching the
        /// property row. A model with no PropID is matched by firm, branch and solex web code; a
        /// model with a PropID is re-checked by the four-part key. No match logs a warning and does
        /// nothing.
        /// </summary>
        public void UpdateSolexProperty(PropertyImportModel property)
        {
            if (property.PropID == 0)
            {
                // SolexPropertyExists also overwrites property.PropertyID with the stored feed id,
                // or 0 when nothing matches.
                property.PropID = SolexPropertyExists(property);
                if (property.PropID == 0)
                {
                    TraceIt.Singleton.LogWarn("Solex property not found. FirmId: {0}, BranchId: {1}, SolexWebCode: {2}", property.FirmID, property.BranchID, property.SolexWebCode);
                }
            }
            else
            {
                // The given PropID is replaced by the key lookup, so a PropID that does not match
                // the key columns ends in the not-found branch.
                property.PropID = PropertyExists(connectionString, property);
                if (property.PropID == 0)
                {
                    TraceIt.Singleton.LogWarn("Solex property not found. FirmId: {0}, BranchId: {1}, PropertyID: {2}, DbType: {3}", property.FirmID, property.BranchID, property.PropertyID, property.DBType);
                }

            }
            if (property.PropID == 0)
            {
                return;
            }

            TraceIt.Singleton.LogVerbose("About to update PropId {0}, {1} rooms and {2} files ", property.PropID, property.RoomList.Count, property.FileList.Count);
            // Files run before rooms, and the two results are not checked.
            UpdateFiles(property);
            UpdateRooms(property);
            // The id is recorded as updated even when neither files nor rooms changed.
            lock (report.UpdatedProperties)
            {
                report.UpdatedProperties.Add(property.PropID);
            }
        }
        #endregion


        #region Helper Functions

        /// <summary>
        /// Scales a coordinate by one million and truncates toward zero. Example: -0.1277583 gives
        /// -127758, and null gives 0, which is also what a coordinate of exactly zero produces.
        /// </summary>
        private int GetLatLngValue(float? val)
        {
            var result = 0;

            if (val != null)
            {
                result = (int)(val * 1000000);
            }

            return result;
        }

        /// <summary>
        /// Inverse of GetLatLngValue for stored ints. Example: 51507351 becomes 51507351f /
        /// 1000000, about 51.50735, within float precision. Public and static so code outside this
        /// class can decode the same columns.
        /// </summary>
        public static float ConvertLngLat(int val)
        {
            float result = Convert.ToSingle(val);
            return result / 1000000;
        }

        /// <summary>
        /// Add an item to the queue
        /// </summary>
        /// <param name="propId">The property Id.</param>
        /// <param name="delete">Is this a delete event (true) or an insert/update (false)</param>
        /// <param name="queued">Indicates whether the item has been queued (false) or if a duplicate item was rejected (true)</param>
        /// <returns>indicates whether the operation was a success</returns>
        public static bool AddItemToQueue(string connectionString, int propId, bool delete, out bool queued)
        {
            // Runs ImageCopyService.QueueRtdChange for one prop_id with the delete flag. success
            // means the procedure ran and returned a value; queued holds that bit, cast straight
            // from ExecuteScalar, so a null or non-bit result throws and is logged below, leaving
            // success false on that attempt.
            bool success = false;
            queued = false;
            RetryManager attempts = new RetryManager();
            while (attempts.ShouldAttempt())
            {
                attempts.BeginAttempt();
                try
                {
                    using (SqlConnection con = new SqlConnection(connectionString))
                    {
                        using (var cmd = new SqlCommand("ImageCopyService.QueueRtdChange", con))
                        {
                            con.Open();
                            cmd.CommandType = System.Data.CommandType.StoredProcedure;
                            cmd.Parameters.AddWithValue("@PropId", propId);
                            cmd.Parameters.AddWithValue("@Delete", delete);
                            IntervalTimer t = new IntervalTimer();
                            queued = (bool)cmd.ExecuteScalar();
                            t.Stop();

                            success = true;
                        }
                    }
                }
                catch (SqlException s)
                {
                    Util.HandleSqlException(attempts, s);
                }
                catch (Exception e)
                {
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", Util.ShowAllExceptions(e, false));
                }
            }
            return success;
        }

        /// <summary>
        /// Loads every row of DbTypes into a dictionary keyed by dbtype. It does not use
        /// existingProperties or the report, and returns whatever was read if attempts fail
        /// partway.
        /// </summary>
        public Dictionary<byte, DBTypeModel> GetAllDbTypes()
        {
            var dbTypes = new Dictionary<byte, DBTypeModel>();
            RetryManager attempts = new RetryManager();
            while (attempts.ShouldAttempt())
            {
                attempts.BeginAttempt();
                try
                {
                    using (SqlConnection dbConnection = new SqlConnection(connectionString))
                    {
                        using (SqlCommand cmdSelect = new SqlCommand("select dbtype, category, region, ptype, postcodes, basecurrency from DbTypes", dbConnection))
                        {
                            dbConnection.Open();
                            using (SqlDataReader reader = cmdSelect.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    int regionId;
                                    // Region and ptype are turned into text and parsed, so a NULL
                                    // (empty text) or non-numeric value gives 0 instead of an
                                    // exception.
                                    int.TryParse(reader.GetValue(2).ToString(), out regionId);
                                    int propsalescateogoryId;
                                    int.TryParse(reader.GetValue(3).ToString(), out propsalescateogoryId);
                                    // The DBTypeModel arguments are taken in this order: dbtype,
                                    // category, region, sales category from ptype, basecurrency
                                    // (column 5), then the postcodes flag (column 4). Column order
                                    // and argument order differ.
                                    var dbType = new DBTypeModel(reader.GetByte(0), reader.GetString(1), regionId, (PropertySalesCategory)propsalescateogoryId, reader.GetString(5), reader.GetBoolean(4));

                                    // The indexer overwrites, so rows read again on a retry or a
                                    // repeated dbtype replace the earlier entry instead of
                                    // throwing.
                                    dbTypes[dbType.DBType] = dbType;
                                }
                            }
                        }
                    }
                }
                catch (SqlException s)
                {
                    Util.HandleSqlException(attempts, s);
                }
                catch (Exception e)
                {
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", e);
                }
            }
            return dbTypes;

        }

        /// <summary>
        /// Runs ImageCopyService.DeleteExternalFilesForProperty and treats any rows it returns as
        /// entries that still exist for the property, logging each as a warning. No rows means
        /// cleanup finished and is logged at info level. Nothing is returned and failures are only
        /// logged.
        /// </summary>
        private void DeleteExternalFilesForProperty(int propId)
        {
            RetryManager attempts = new RetryManager();
            while (attempts.ShouldAttempt())
            {
                attempts.BeginAttempt();
                try
                {
                    using (SqlConnection dbConnection = new SqlConnection(connectionString))
                    {
                        using (var cmdDeleteExternalFiles = new SqlCommand("ImageCopyService.DeleteExternalFilesForProperty", dbConnection))
                        {
                            dbConnection.Open();
                            cmdDeleteExternalFiles.CommandType = System.Data.CommandType.StoredProcedure;
                            cmdDeleteExternalFiles.Parameters.Add(new SqlParameter("@PropId", System.Data.SqlDbType.Int)).Value = propId;
                            IntervalTimer t = new IntervalTimer();
                            using (SqlDataReader reader = cmdDeleteExternalFiles.ExecuteReader())
                            {
                                t.Stop();
                                TraceIt.Singleton.LogVerbose("It took {0} to run DeleteExternalFilesForProperty for PropId: {1}.", t, propId);

                                // The procedure returns rows only for entries it could not remove;
                                // each row's id, url, type and path are logged.
                                if(reader.HasRows)
                                {// if query returns records .. shouldn't be the case.
                                    while (reader.Read())
                                    {
                                        var file_id = reader["file_id"].ToString();
                                        var file_url = reader["file_url"].ToString();
                                        var file_type = reader["file_type"].ToString();
                                        var filenamepath = reader["filenamepath"].ToString();
                                        TraceIt.Singleton.LogWarn("We failed to delete entry associated with PropId: {0}. File_Id: {1}, File_Type{2}, File_Url: {3}, FileNamePath: {4}", propId, file_id, file_type, file_url, filenamepath);
                                    }
                                }
                                else
                                {
                                    TraceIt.Singleton.LogInfo("All ExternalFiles table entries associated with PropId: {0} have been deleted.", propId);    
                                }
                            }
                        }
                    }
                }
                catch (SqlException s)
                {
                    Util.HandleSqlException(attempts, s);
                }
                catch (Exception e)
                {
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", e);
                }
            }
        }

        #endregion

        #region Rooming


        /// <summary>
        /// Syncs stored rooms with the incoming RoomList by room index: unchanged rooms are left
        /// alone, changed ones updated, new indexes inserted and stored indexes absent from the
        /// feed deleted. Returns true if any row changed, and then clears the cached room list for
        /// the property.
        /// </summary>
        private bool UpdateRooms(PropertyImportModel prop)
        {
            bool updated = false;
            // None means the feed carries no room information, so stored rooms are kept and no
            // query runs.
            if (prop.UpdateRooms == PropertyImportModel.Rooms.None)
            {
                return false;
            }
            // pick up all individual rooms (prop+file)
            List<RoomModel> storedRooms = rooms.GetRooms(prop.PropID);
            // Keyed by room index. Two stored rooms with the same index make Add throw, and the
            // exception goes to the caller.
            var existingRooms = new Dictionary<int, RoomModel>(storedRooms.Count);

            foreach (RoomModel r in storedRooms)
            {
                existingRooms.Add(r.Index, r);

            }

            // if the token is already in file table, lets update it otherwise lets insert it

            foreach (var proposedRoom in prop.RoomList)
            {
                // The prop_id is set before FixRoom and the comparison, so an incoming room can
                // equal its stored version and is written against the right property.
                proposedRoom.PropID = prop.PropID;
                rooms.FixRoom(proposedRoom);

                RoomModel existingRoom;
                // Matched entries are removed from the dictionary whether changed or not, so after
                // this loop the dictionary holds only stored rooms the feed no longer lists.
                if (existingRooms.TryGetValue(proposedRoom.Index, out existingRoom))
                {
                    // matching file found
                    if (!proposedRoom.Equals(existingRoom))
                    {
                        rooms.UpdateRoom(proposedRoom);
                        existingRooms.Remove(proposedRoom.Index);
                        updated = true;
                    }
                    else
                    {
                        TraceIt.Singleton.LogVerbose("Ignoring unchanged room. PropId: {0}, Index: {1}", proposedRoom.PropID, proposedRoom.Index);
                        existingRooms.Remove(proposedRoom.Index);
                    }
                }
                else
                {
                    // An index with no stored room becomes an insert. Example: stored indexes 1,
                    // 2, 3 and incoming 1 unchanged, 2 changed, 4 gives one update (2), one insert
                    // (4) and one delete (3), and the method returns true.
                    rooms.InsertRooms(proposedRoom, prop.PropID);
                    updated = true;
                }
            }

            // Whatever is left was not listed by the feed and is deleted by room id.
            foreach (var existingRoom in existingRooms.Values)
            {
                updated = true;
                rooms.DeleteRoom(existingRoom.ID);
            }

            if (updated)
            {
                // The room list cache is cleared only when something changed, so unchanged
                // properties keep their cached list.
                CachingRepository.RemoveFromCache<object>(string.Format("{0}_List<RoomModel>", prop.PropID));
            }
            return updated;
        }

        #endregion

        /// <summary>
        /// Handle files .. both user and internal.
        /// </summary>
        /// <param name="prop">Property to process</param>
        /// <returns>Whether any files were updated</returns>
        public bool UpdateFiles(PropertyImportModel prop)
        {
            // Syncs stored files with the incoming FileList. Each incoming URL is matched against
            // stored files; a match pulls in every stored file with the same index and type.
            // Changed matches update all those rows, unmatched incoming files are inserted, and
            // stored files nobody matched are deleted. Returns true if anything was written or
            // queued, and clears the cached file list.
            bool updated = false;
            // None leaves files untouched. OnlyTours limits matching and deletion to stored
            // Virtual360 files.
            if (prop.UpdateFiles == PropertyImportModel.Files.None)
            {
                return false;
            }

            try
            {
                foreach (var file in prop.FileList)
                {
                    // Floor plan URLs ending in .wmf in any letter case are renamed to .png before
                    // matching. Example: plan.WMF becomes plan.png, so it matches a stored .png
                    // entry.
                    if (file.FileType == ExternalFileType.FloorPlan)
                    {
                        var newExtension = Path.GetExtension(file.Url.ToLower());
                        if (newExtension == ".wmf")
                        {
                            file.Url = Path.ChangeExtension(file.Url, ".png");
                        }
                    }
                }

                // Keyed by file id so each stored file can be removed once matched; under
                // OnlyTours only Virtual360 files are added.
                var existingFiles = files.GetFiles(prop.PropID);
                var existingFilesDictionary = new Dictionary<int, InternalFileModel>(existingFiles.Count);
                foreach (var file in existingFiles)
                {
                    // Under OnlyTours, any other stored file type is left out of the dictionary,
                    // so it is never matched and never deleted.
                    if (prop.UpdateFiles != PropertyImportModel.Files.OnlyTours || file.FileType == ExternalFileType.Virtual360)
                    {
                        existingFilesDictionary.Add(file.ID, file);
                    }
                }

                var toInsert = new List<ExternalFileModel>();

                foreach (var fileToProcess in prop.FileList)
                {
                    fileToProcess.PropId = prop.PropID;

                    // if the file is already in file table .. removed from _toProcess.
                    var matchFound = GetAllScalesOfUrl(fileToProcess.Url, existingFilesDictionary);
                    // A non-empty result means the URL is already stored. All its scaled rows are
                    // removed from the dictionary so none of them is deleted at the end.
                    if (matchFound.Count > 0)
                    {
                        RemoveFilesFromList(matchFound, existingFilesDictionary);

                        // Only the first matched row is compared. If it differs, the incoming
                        // model is written over every matched row by setting its ID to each row's
                        // id in turn, so after the loop fileToProcess.ID holds the last row's id.
                        var toUpdate = matchFound[0];
                        if (!toUpdate.Equals(fileToProcess))
                        {
                            updated = true;
                            // they aren't .. but only are media columns are changed.
                            foreach (var currentFileUpdate in matchFound)
                            {
                                fileToProcess.ID = currentFileUpdate.ID;
                                files.UpdateFile(fileToProcess);
                            }
                        }
                        else
                        {
                            TraceIt.Singleton.LogVerbose("Ignoring file_id: {0} as non-media columns have not changed.", matchFound[0].ID);
                        }
                    }
                    // if its not, add it
                    else
                    {
                        // We can construct in a batcher mode.. so keep in internal list.
                        toInsert.Add(fileToProcess);
                        // Unmatched files are only collected here and inserted after the deletions
                        // below, so a new file is never lost through the deletion of stored
                        // leftovers.
                        updated = true;
                    }

                }

                // Delete any files left over in existingFilesDictionary.. as they haven't been matched against new files list.
                foreach (var propertyFileModel in existingFilesDictionary.Keys)
                {
                    // Any stored file left unmatched counts as a change and is deleted through
                    // masterFiles by its id.
                    updated = true;
                    masterFiles.DeleteMasterFile(propertyFileModel);
                }

                // Inserts run last. If an exception stops the method earlier, none of the
                // collected files is inserted.
                foreach (var fileToInsert in toInsert)
                {
                    files.InsertFile(fileToInsert);
                }
            }
            catch (Exception e)
            {
                // One catch covers the whole sync, so a failure partway leaves earlier writes in
                // place and updated keeps whatever value it had reached.
                TraceIt.Singleton.LogError("We had a problem trying to update the MasterFile entries for PropId: {0}. Reason: {1}.", prop.PropID, Util.ShowAllExceptions(e, false));
            }
            if (updated)
            {
                // The cache is cleared even after a partial failure, as long as some change had
                // been made or queued.
                CachingRepository.RemoveFromCache<object>(string.Format("{0}_InternalFileModelList", prop.PropID));
            }
            return updated;
        }

        /// <summary>
        /// Remove matching entries from the filesInDatabase dictionary.
        /// </summary>
        /// <param name="allScalesOfUrl"></param>
        /// <param name="filesInDatabase"></param>
        private void RemoveFilesFromList(List<InternalFileModel> allScalesOfUrl, Dictionary<int, InternalFileModel> filesInDatabase)
        {
            // Removes every scale of a matched file from the stored-file dictionary so the final
            // deletion step skips them; ids not present are ignored by Dictionary.Remove.
            foreach (var currentFile in allScalesOfUrl)
            {
                filesInDatabase.Remove(currentFile.ID);
            }
        }


        /// <summary>
        /// Retrieve entires that match url and index.  If file is VlrRoom, it doesn't match index as its the same file for all rooms
        /// </summary>
        /// <param name="newUrl">Url</param>
        /// <returns>The id's of the file object</returns>
        private List<InternalFileModel> GetAllScalesOfUrl(string newUrl, Dictionary<int, InternalFileModel> filesInDatabase)
        {
            // Works in two passes: the first finds a stored file whose URL equals the new one,
            // ignoring case with current-culture rules, and takes its index and type; the second
            // collects every stored file with that same index and type. Example: stored ids 10 and
            // 11 both at index 2 with one type and id 12 at index 3; a new URL equal to file 10's
            // URL returns files 10 and 11.
            List<InternalFileModel> matches = new List<InternalFileModel>();

            //first we need to determine what definition the url has within the db.
            ExternalFileType fileType = default(ExternalFileType);
            // -1 marks that no URL matched, and then an empty list is returned.
            int index = -1;
            foreach (var file in filesInDatabase.Values)
            {
                // The first URL match in dictionary enumeration order decides the index and type;
                // later stored files with the same URL are not considered.
                if (file.Url.Equals(newUrl, StringComparison.CurrentCultureIgnoreCase))
                {
                    index = file.Index;
                    fileType = file.FileType;
                    break;
                }
            }

            if (index != -1)
            {
                foreach (var file in filesInDatabase.Values)
                {
                    if (file.Index == index && file.FileType == fileType)
                    {
                        matches.Add(file);
                    }
                }
            }

            return matches;
        }

        /// <summary>
        /// Writes longitude, latitude, easting and northing for one prop_id through
        /// ImageCopyService.UpdateGeocode. The coordinates go as the model's float values, not the
        /// million-scaled ints used in the property table, so the conversion is left to the
        /// procedure. Failures are only logged.
        /// </summary>
        private void UpdateGeocode(PropertyModel prop)
        {
            RetryManager attempts = new RetryManager();
            while (attempts.ShouldAttempt())
            {
                attempts.BeginAttempt();
                try
                {
                    using (SqlConnection dbConnection = new SqlConnection(connectionString))
                    {
                        using (SqlCommand cmdUpdateGeocode = new SqlCommand("ImageCopyService.UpdateGeocode", dbConnection))
                        {
                            dbConnection.Open();
                            cmdUpdateGeocode.CommandType = System.Data.CommandType.StoredProcedure;
                            cmdUpdateGeocode.Parameters.AddWithValue("@PropId", prop.PropID);
                            // AddWithValue infers the SQL type from each value at run time, so the
                            // nullable floats and int grid values decide the parameter types.
                            cmdUpdateGeocode.Parameters.AddWithValue("@longitude", prop.Longitude);
                            cmdUpdateGeocode.Parameters.AddWithValue("@latitude", prop.Latitude);
                            cmdUpdateGeocode.Parameters.AddWithValue("@easting", prop.Easting);
                            cmdUpdateGeocode.Parameters.AddWithValue("@northing", prop.Northing);
                            cmdUpdateGeocode.ExecuteNonQuery();
                        }
                    }
                    
                }
                catch (SqlException s)
                {
                    Util.HandleSqlException(attempts, s);
                }
                catch (Exception e)
                {
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", Util.ShowAllExceptions(e, false));
                }
            }
        }

        /// <summary>
        /// Checks whether the floats provided are the same to the decimal place specified
        /// </summary>
        /// <param name="val1">The first float</param>
        /// <param name="val2">The second float</param>
        /// <param name="places">The number of places after the decimal to check</param>
        /// <returns>Whether the floats provided are the same to the decimal place specified</returns>
        private bool IsFloatRoughlyEqual(float? val1, float? val2, int places)
        {
            // Exactly one value missing counts as different.
            if (val1.HasValue != val2.HasValue)
            {
                return false;
            }
            // Both values missing count as equal.
            if (!val1.HasValue || !val2.HasValue)
            {
                return true;
            }
            string firstValue, secondValue;

            // The value is rounded to the given places and then cut to the dot and places
            // decimals. For example, 51.1234567 becomes 51.123457 and stays "51.123457". The text
            // follows the current culture, so with a comma as decimal separator no dot is found
            // and the whole rounded string is compared.
            double first = Math.Round((double)val1, places);
            firstValue = first.ToString();
            int firstDot = firstValue.IndexOf('.');
            firstValue = firstDot < 0 ? firstValue : firstValue.Substring(0, Math.Min(firstValue.Length, firstDot + places + 1));

            secondValue = Math.Round((double)val2, places).ToString();
            int secondDot = secondValue.IndexOf('.');
            secondValue = secondDot < 0 ? secondValue : secondValue.Substring(0, Math.Min(secondValue.Length, secondDot + places + 1));

            return firstValue.Equals(secondValue);
        }

        /// <summary>
        /// Checks whether the Latitude and Longitude of the two PropertyModels provided are the same
        /// </summary>
        /// <param name="prop">The first PropertyModel</param>
        /// <param name="oldPropertyModel">The second PropertyModel</param>
        /// <returns>Whether the geographical locations are the same</returns>
        private bool HasLocationChanged(PropertyModel prop, PropertyModel oldPropertyModel)
        {
            // True when either coordinate differs at six decimal places. Example: stored latitude
            // 51.507351 and incoming 51.5073512 both round to 51.507351, so if longitude also
            // agrees the location is unchanged and no geocode update runs.
            return !(IsFloatRoughlyEqual(prop.Longitude, oldPropertyModel.Longitude, 6) && IsFloatRoughlyEqual(prop.Latitude, oldPropertyModel.Latitude, 6));
        }
    }
}
