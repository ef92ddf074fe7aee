using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using DataLoader.Common.BLL;
using DataLoader.Common.Model;
using Teldalin.Web.Model.DataModels;
using Xunit;

namespace DataLoader.Common.Tests
{
    /// <summary>
    /// The database tests share one collection: they run one after another against the database that
    /// DATALOADER_DB names, and the change auditor's foreground worker is shut down when they end.
    /// </summary>
    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<AuditorFixture>
    {
    }

    public sealed class AuditorFixture : IDisposable
    {
        public AuditorFixture()
        {
            DataChangeAuditor.Singleton.Start(Db.ConnectionString, true);
        }

        public void Dispose()
        {
            DataChangeAuditor.Singleton.Shutdown();
        }
    }

    internal static class Db
    {
        private static int nextFirmId = new Random().Next(1000, 1000000) * 100;

        public static string ConnectionString
        {
            get
            {
                return Environment.GetEnvironmentVariable("DATALOADER_DB")
                    ?? throw new InvalidOperationException("DATALOADER_DB is not set: start the SQL Server stand-in (see README).");
            }
        }

        /// <summary>
        /// A firm id of this test's own, so tests never see each other's listings.
        /// </summary>
        public static int NewFirmId()
        {
            return Interlocked.Increment(ref nextFirmId);
        }

        public static object Scalar(string sql, params object[] values)
        {
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        public static int Count(string sql, params object[] values)
        {
            return Convert.ToInt32(Scalar(sql, values));
        }

        public static object WaitForScalar(string sql, params object[] values)
        {
            var clock = Stopwatch.StartNew();
            object result;
            while ((result = Scalar(sql, values)) == null && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(50);
            }
            return result;
        }

        /// <summary>
        /// Runs action while a stored procedure of sql/ is changed by edit (its CREATE text in, the new one
        /// out), then puts the procedure back.
        /// </summary>
        public static void WithProcedure(string procedure, Func<string, string> edit, Action action)
        {
            string original;
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand("SHOW CREATE PROCEDURE " + procedure, connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    reader.Read();
                    original = Regex.Replace(reader.GetString(2), @"^CREATE DEFINER=\S+ PROCEDURE `\w+`", "CREATE OR REPLACE PROCEDURE " + procedure);
                }
            }
            Scalar(edit(original));
            try
            {
                action();
            }
            finally
            {
                Scalar(original);
            }
        }

        /// <summary>
        /// Runs action while the first SELECT of a stored procedure fails at the second row it serves, once,
        /// with a deadlock: SqlClient sees error 1205, which the DAL retries.
        /// </summary>
        public static void DeadlockOnce(string procedure, Action action)
        {
            Scalar("CREATE OR REPLACE TABLE TestRowsServed (n INT) ENGINE=MEMORY");
            Scalar("CREATE OR REPLACE FUNCTION TestDeadlockAtSecondRow() RETURNS INT BEGIN INSERT INTO TestRowsServed VALUES (1); " +
                "IF (SELECT COUNT(*) FROM TestRowsServed) = 2 THEN SIGNAL SQLSTATE '40001' SET MYSQL_ERRNO = 1213, MESSAGE_TEXT = 'Deadlock'; END IF; RETURN 0; END");
            WithProcedure(procedure, text => new Regex(@"\sFROM\s").Replace(text, ", dbo.TestDeadlockAtSecondRow() AS test_deadlock FROM ", 1), action);
        }

        public static void AddClient(int clientId, int firmId, short branchId, bool emailReport, string emailTo, params byte[] dbTypes)
        {
            Scalar("INSERT INTO Clients (cl_ClientID, cl_FirmId, cl_BranchID, cl_name, cl_EmailUploadReport, cl_EmailUploadReportTo) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                clientId, firmId, branchId, "Client " + clientId, emailReport, emailTo);
            foreach (var dbType in dbTypes)
            {
                Scalar("INSERT INTO searchparameters (sp_clientid, sp_dbtype) VALUES (@p0, @p1)", clientId, dbType);
            }
        }

        /// <summary>
        /// A feed listing of the given firm as a feed loader hands it on: key, prices, a room and a photo.
        /// </summary>
        public static PropertyImportModel Listing(int firmId, int propertyId, string action = "update")
        {
            var prop = new PropertyImportModel
            {
                FirmID = firmId, BranchID = 1, PropertyID = propertyId, SystemID = "A", DBType = 1, Action = action,
                FeedPropertyID = "F" + propertyId, Price = 250000, StatusValue = 1, Status = "For sale", Bedrooms = 3,
                Description = "A house", Bed1Imp = "12' x 10'", Bed1Met = "3.6m x 3m"
            };
            prop.Address.Address1 = "1";
            prop.Address.Street = "High Street";
            prop.Address.Town = "Town";
            prop.Address.Postcode = "AB1 2CD";
            prop.FileList = new List<ExternalFileModel>
            {
                new ExternalFileModel { Url = "http://img.example/" + propertyId + "/1.jpg", FileType = ExternalFileType.EstateAgentImage, Caption = "Front" }
            };
            prop.PopulateRooms();
            return prop;
        }
    }
}
