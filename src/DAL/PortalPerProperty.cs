/*
 * Keeps a property's set of portal feed GUIDs in the database in step with a wanted set, through
 * four stored procedures in the ImageCopyService schema. UpdatePortalPerProperty reads the stored
 * GUIDs with GetPortalPerProperty and compares the two sets with ListsAreEqual. It then inserts
 * each GUID found only in the new set and deletes each one found only in the old set. Every
 * database call opens its own connection inside a RetryManager loop, and SqlExceptions go to
 * HandleSqlException together with that manager. The read passes failures up as exceptions, while
 * the write methods log them and report through a bool.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Telderix.Applications.Common;
namespace DataLoader.Common.DAL
{
    public static class PortalPerProperty
    {
        /// <summary>
        /// Returns the distinct FeedGuid values for propId, in no set order because they come out
        /// of a HashSet; an empty array means the procedure returned no rows. Any non-SQL exception
        /// is logged and rethrown at once, with no further attempt.
        /// </summary>
        private static Guid[] GetPortalPerProperty(string connectionString, int propId)
        {
            // A set rather than a list, so a GUID that is read again on a later attempt, or
            // returned twice by the procedure, is kept only once.
            HashSet<Guid> portals = new HashSet<Guid>();

            RetryManager Retry = new RetryManager();
            // RetryManager decides how many passes run; BeginAttempt marks the start of each one.
            while (Retry.ShouldAttempt())
            {
                Retry.BeginAttempt();
                try
                {
                    using (var SQLCon = new SqlConnection(connectionString))
                    {
                        using (
                            var SQLCmd = new SqlCommand("ImageCopyService.GetPortalPerProperty", SQLCon))
                        {
                            SQLCon.Open();
                            SQLCmd.CommandType = System.Data.CommandType.StoredProcedure;
                            SQLCmd.Parameters.AddWithValue("@PropId", propId);

                            using (SqlDataReader reader = SQLCmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // The column is cast straight to Guid, so a DBNull value
                                    // throws InvalidCastException, which the general catch below
                                    // logs and rethrows.
                                    portals.Add((Guid)reader["FeedGuid"]);
                                }
                            }
                        }
                    }
                }
                catch (SqlException SQLEx)
                {
                    TraceIt.Singleton.LogError("We Encountered a SQL problem get lortal list for  PropId {0}. Description: {1}.", propId, Telderix.Applications.Common.Util.ShowAllExceptions(SQLEx, false));
                    Telderix.Applications.Common.Util.HandleSqlException(Retry, SQLEx);
                    // A failure that is not retried is passed on, so it never looks like a property
                    // with no portals.
                    if (!Retry.ShouldAttempt())
                        throw;
                }
                catch (Exception Ex)
                {
                    TraceIt.Singleton.LogError("We encountered a problem. Description: {0}.", Util.ShowAllExceptions(Ex, false));
                    throw;
                }
            }

            return portals.ToArray();

        }

        /// <summary>
        /// Removes every portal link for propId in one procedure call and returns true only when
        /// the call reports at least one affected row. No rows, a count of -1 (what ADO.NET returns
        /// when row counts are not sent back) or a logged error all give false.
        /// </summary>
        public static bool DeleteAllPortalPerProperty(string connectionString, int propId)
        {
            int rowsAffected = 0;
            RetryManager Retry = new RetryManager();
            while (Retry.ShouldAttempt())
            {
                Retry.BeginAttempt();
                try
                {
                    using (var SQLCon = new SqlConnection(connectionString))
                    {
                        using (
                            var SQLCmd = new SqlCommand("ImageCopyService.DeleteAllPortalPerProperty", SQLCon))
                        {
                            SQLCon.Open();
                            SQLCmd.CommandType = System.Data.CommandType.StoredProcedure;
                            SQLCmd.Parameters.AddWithValue("@PropId", propId);
                            
                            rowsAffected = SQLCmd.ExecuteNonQuery();
                            
                        }
                    }
                }
                catch (SqlException SQLEx)
                {
                    TraceIt.Singleton.LogError("We Encountered a SQL problem get lortal list for  PropId {0}. Description: {1}.", propId, Telderix.Applications.Common.Util.ShowAllExceptions(SQLEx, false));
                    Telderix.Applications.Common.Util.HandleSqlException(Retry, SQLEx);
                }
                catch (Exception Ex)
                {
                    TraceIt.Singleton.LogError("We encountered a problem. Description: {0}.", Util.ShowAllExceptions(Ex, false));
                }
            }
            
            return rowsAffected > 0;
            
        }

        /// <summary>
        /// Treats newFeedGuids as the full wanted set for propId and returns true when it changed
        /// something, false when the sets already matched or an exception reached the catch.
        /// Example: stored {A, B} and new {B, C} inserts C, then deletes A, and returns true. The
        /// bool results of the single inserts and deletes are not read. A null newFeedGuids makes
        /// the comparison throw ArgumentNullException, which ends as false.
        /// </summary>
        public static bool UpdatePortalPerProperty(string connectionString, int propId, Guid[] newFeedGuids, string who)
        {
            bool retVal = true;

            try
            {
                // A failed read throws and is caught below, giving false with nothing changed.
                Guid[] currentFeedGuids = GetPortalPerProperty(connectionString, propId);
             
                // The arrays are compared as sets, so order and repeats do not count: {A, A, B}
                // equals {B, A}, and empty against empty counts as unchanged.
                if (ListsAreEqual(currentFeedGuids, newFeedGuids))
                {
                        TraceIt.Singleton.LogVerbose("propid : {0} PortalPerProperty unchanged", propId);
                    return false;
                }

                // All inserts run before any delete. Each one is a separate procedure call on its
                // own connection with no enclosing transaction, so an exception partway through
                // leaves the earlier calls applied.
                foreach (Guid portalId in newFeedGuids)
                {
                    //get only new items and insert
                    if (!currentFeedGuids.Contains(portalId))
                        InsertPortalPerProperty(connectionString, propId,portalId, who); ;
                }

                foreach (Guid portalId in currentFeedGuids)
                {    //get only deleted items and delete
                    if (!newFeedGuids.Contains(portalId))
                        DeletePortalPerProperty(connectionString,propId,portalId);
                }

            }
            catch (Exception Ex)
            {
                TraceIt.Singleton.LogError("We Encountered a problem updating portals for PropId: {0}. Description: {1}.", propId, Util.ShowAllExceptions(Ex, false));
                retVal = false;
            }

            return retVal;
        }
        /// <summary>
        /// Adds one link between propId and feedId, recording who, and returns true when the
        /// procedure reports an affected row. The verbose line is logged after every execute that
        /// does not throw, even one with a zero count. Errors are logged and not rethrown, so a
        /// failure shows only as false.
        /// </summary>
        public static bool InsertPortalPerProperty(string connectionString, int propId, Guid feedId, string who)
        {
            bool retVal = false;
            RetryManager Retry = new RetryManager();
            while (Retry.ShouldAttempt())
            {
                Retry.BeginAttempt();
                try
                {
                    using (var SQLCon = new SqlConnection(connectionString))
                    {
                        using (
                            var SQLCmd = new SqlCommand("ImageCopyService.InsertPortalPerProperty", SQLCon))
                        {
                            SQLCon.Open();
                            SQLCmd.CommandType = System.Data.CommandType.StoredProcedure;
                            SQLCmd.Parameters.AddWithValue("@PropId", propId);
                            SQLCmd.Parameters.AddWithValue("@FeedGuid", feedId);
                            SQLCmd.Parameters.AddWithValue("@Who", who);

                            retVal = SQLCmd.ExecuteNonQuery() > 0;
                            TraceIt.Singleton.LogVerbose("Inserted PPP guid : {0} for propId : {1}", feedId, propId);

                        }
                    }
                }
                catch (SqlException SQLEx)
                {
                    TraceIt.Singleton.LogError("We Encountered a SQL problem in ImageCopyService.InsertPortalPerProperty for PropId: {0} FeedId: {1}. Description: {2}.", propId, feedId, Telderix.Applications.Common.Util.ShowAllExceptions(SQLEx, false));
                    Telderix.Applications.Common.Util.HandleSqlException(Retry, SQLEx);
                }
                catch (Exception Ex)
                {
                    TraceIt.Singleton.LogError("We Encountered a problem calling ImageCopyService.InsertPortalPerProperty for PropId: {0} FeedId: {1}. Description: {2}.", propId, feedId, Telderix.Applications.Common.Util.ShowAllExceptions(Ex, false));
                }
            }

            return retVal;
        }
        /// <summary>
        /// Removes one propId/feedId link and returns true when a row was affected. The info
        /// message is logged after every execute that does not throw, whatever the count. Like the
        /// insert, this method logs errors and returns false rather than throwing.
        /// </summary>
        public static bool DeletePortalPerProperty(string connectionString, int propId,  Guid feedId)
        {
            bool retVal = false;
            RetryManager Retry = new RetryManager();
            while (Retry.ShouldAttempt())
            {
                Retry.BeginAttempt();
                try
                {
                    using (var SQLCon = new SqlConnection(connectionString))
                    {
                        using (
                            var SQLCmd = new SqlCommand("ImageCopyService.DeletePortalPerProperty", SQLCon))
                        {
                            SQLCon.Open();
                            SQLCmd.CommandType = System.Data.CommandType.StoredProcedure;
                            SQLCmd.Parameters.AddWithValue("@PropId", propId);
                            SQLCmd.Parameters.AddWithValue("@FeedGuid", feedId);
                            retVal = SQLCmd.ExecuteNonQuery() > 0;
                            TraceIt.Singleton.LogInfo("PropId {0} has been removed from feed {1} exclusion list.", propId, feedId);
                        }
                    }
                }
                catch (SqlException SQLEx)
                {
                    TraceIt.Singleton.LogError("We Encountered a SQL problem in ImageCopyService.DeletePortalPerProperty: {0} for PropId: {1}. Description: {2}.", feedId, propId, Telderix.Applications.Common.Util.ShowAllExceptions(SQLEx, false));
                    Telderix.Applications.Common.Util.HandleSqlException(Retry, SQLEx);
                }
                catch (Exception Ex)
                {
                    TraceIt.Singleton.LogError("We Encountered a problem ImageCopyService.DeletePortalPerProperty : {0} for PropId: {1}. Description: {2}.", feedId, propId, Telderix.Applications.Common.Util.ShowAllExceptions(Ex, false));
                }
            }

            return retVal;
        }
        
        
        /// <summary>
        /// When both set differences are empty, the arrays hold the same distinct GUIDs. Example:
        /// old {A, B} and new {B} give old minus new = {A}, so the result is false. A null argument
        /// makes Except throw.
        /// </summary>
        private static bool ListsAreEqual(Guid[] oldList, Guid[] newList)
        {
            bool retVal = false;

            if (!oldList.Except(newList).Any() && !newList.Except(oldList).Any())
                retVal = true;

            return retVal;
        }
    }
}
