/*
 * Runs ClientHelper, ReportStats and PropertyImport against the shared test database, in the
 * Database collection so that xUnit never runs them in parallel with the other tests of that
 * collection. xUnit builds a new instance per test, so each test gets its own firm id. Mail is
 * captured by pointing DATALOADER_MAIL_DIR at a new temporary folder and reading back every file
 * written there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataLoader.Common.DAL;
using DataLoader.Common.Model;
using Xunit;

namespace DataLoader.Common.Tests
{
    [Collection("Database")]
    public class ClientReportTests
    {
        private readonly string cs = Db.ConnectionString;
        private readonly int firm = Db.NewFirmId();

        [Fact]
        public void ClientHelper_MatchesFeedBranchesToClientsAndStampsTheirUploadDates()
        {
            Db.AddClient(firm, firm, 1, false, "", 1, 2);
            Db.AddClient(firm + 500000000, firm, 2, false, "");
            var helper = new ClientHelper(cs);
            var clients = new Dictionary<string, ClientConfigurationModel>
            {
                { firm + "_1", new ClientConfigurationModel(0, 0, firm, 1) },
                { firm + "_2", new ClientConfigurationModel(0, 0, firm, 2) },
                { firm + "_3", new ClientConfigurationModel(0, 0, firm, 3) },
            };

            // GetClientList fills ClientID and ConfiguredDbtypes in place. A client added without
            // database types comes back with the single type 0. Branch 3 has no client and keeps
            // ClientID 0, which the unique list then carries along.
            helper.GetClientList(clients);
            var unique = helper.GetUniqueClientList(clients);
            helper.UpdateLastUploadDateForClients(unique);

            Assert.Equal(firm, clients[firm + "_1"].ClientID);
            Assert.Equal(new[] { 1, 2 }, clients[firm + "_1"].ConfiguredDbtypes.OrderBy(t => t));
            Assert.Equal(new[] { 0 }, clients[firm + "_2"].ConfiguredDbtypes);
            Assert.Equal(new[] { firm, firm + 500000000, 0 }, unique);
            Assert.IsType<DateTime>(Db.Scalar("SELECT cl_LastUploadDate FROM Clients WHERE cl_ClientID = @p0", firm));
            Assert.False(helper.UpdateClientLastUploadDate(0));
        }

        /// <summary>
        /// Builds one audit, with one imported listing and one rejected record, for a client with
        /// the given mail settings; both EndAudit tests share this setup.
        /// </summary>
        private ReportStats LoadOneListing(bool emailReport, string emailTo)
        {
            Db.AddClient(firm, firm, 1, emailReport, emailTo, 1);
            var report = new ReportStats("upload.xml", cs);
            report.StartAudit("test");
            var prop = Db.Listing(firm, 1);
            prop.ClientID = firm;
            new PropertyImport(report, cs).ProcessProperty(prop);
            report.AffectedClientIds.Add(firm);
            report.AuditPropertyRejection(firm, 1, 2, "F2", 1, DataFileAudit.PropertyAuditResult.InvalidDataRecord);
            return report;
        }

        /// <summary>
        /// The variable stays set after the call, so each caller passes a fresh folder and the
        /// files read back are only those its own action wrote.
        /// </summary>
        private static string[] MailFor(string folder, Action send)
        {
            Environment.SetEnvironmentVariable("DATALOADER_MAIL_DIR", folder);
            send();
            return Directory.GetFiles(folder).Select(File.ReadAllText).ToArray();
        }

        [Fact]
        public void EndAudit_FinishesTheFileAuditAndMailsTheClientItsUploadReport()
        {
            var report = LoadOneListing(true, "agent@example.com");

            var mail = MailFor(TempFolder.Create(), () => report.EndAudit(DataFileAudit.FileAuditResult.Processed, "done"));

            var message = Assert.Single(mail);
            Assert.Contains("agent@example.com", message);
            Assert.Contains("Upload Report - Client " + firm, message);
            Assert.Contains("1 property was added.", message);
            Assert.Contains("High Street Town  AB1 2CD (Our Reference: " + report.InsertedProperties[0] + ")", message);
            // The query shows Processed stored as fa_result 0, with the text given to EndAudit
            // kept as the report. The rejection is stored with no property id.
            Assert.Equal("done", Db.Scalar("SELECT fa_report FROM DataLoader.FileAudit WHERE fa_id = @p0 AND fa_result = 0", report.AuditFileId));
            Assert.Equal((byte)DataFileAudit.PropertyAuditResult.InvalidDataRecord,
                Db.Scalar("SELECT pa_action FROM DataLoader.PropertyAudit WHERE pa_fileid = @p0 AND pa_propid IS NULL", report.AuditFileId));
            // Ending the same report a second time writes no mail.
            Assert.Empty(MailFor(TempFolder.Create(), () => report.EndAudit(DataFileAudit.FileAuditResult.Processed, "again")));
        }

        /// <summary>
        /// With the flag off, or on but with an address field that holds no address, no mail is
        /// written. The getters still return exactly what AddClient stored.
        /// </summary>
        [Theory]
        [InlineData(false, "agent@example.com")]
        [InlineData(true, "no address")]
        public void EndAudit_SendsNoMailWithoutTheFlagOrAnAddress(bool emailReport, string emailTo)
        {
            var report = LoadOneListing(emailReport, emailTo);

            Assert.Empty(MailFor(TempFolder.Create(), () => report.EndAudit(DataFileAudit.FileAuditResult.Processed, "done")));
            Assert.Equal(emailReport, new ClientHelper(cs).GetEmailUploadReportFlag(firm));
            Assert.Equal(emailTo, new ClientHelper(cs).GetClientEmailAddress(firm));
        }
    }
}
