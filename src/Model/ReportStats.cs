/*
 * Gathers the results of importing one file and records them through DataFileAudit, then may email
 * a summary to the one client the file affected. The expected order is to construct, call
 * StartAudit to get AuditFileId, record property outcomes while filling the lists and
 * AffectedClientIds, then call EndAudit. AuditPropertyAction and AuditPropertyRejection pass
 * AuditFileId, which stays 0 until StartAudit runs. EndAudit sends mail only when exactly one
 * client id was collected, that client's report flag is on and its address contains '@'. It then
 * sets DontEmailClient, so a later EndAudit call does not send again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using DataLoader.Common.DAL;
using Telderix.Applications.Common;

namespace DataLoader.Common.Model
{
    public class ReportStats
    {
        /// <summary>
        /// currentFile and the connection string are fixed by the constructor. auditFileId changes
        /// only through StartAudit.
        /// </summary>
        private readonly string currentFile;
        private readonly DataFileAudit audit;
        private int auditFileId;
        private string dbConnectionString;

        public List<int> InsertedProperties { get; set; }
        public List<int> SkippedProperties { get; set; }
        public List<int> DeletedProperties { get; set; }
        public List<int> UpdatedProperties { get; set; }
        public List<string> DeleteNotFound { get; set; }
        public List<string> ClientNotFound { get; set; }
        public List<string> ClientSearchNotFound { get; set; }
        public List<string> RejectedProperties { get; set; }
        public List<string> UploadReport { get; set; }
        public HashSet<int> AffectedClientIds { get; set; }
        public bool DontEmailClient { get; set; }

        public int AuditFileId
        {
            get { return auditFileId; }
        }

        /// <summary>
        /// Constructor for primary property feed path.
        /// </summary>
        /// <param name="fileNamePath"></param>
        /// <param name="dbConnectionString"></param>
        public ReportStats(string fileNamePath, string dbConnectionString)
        {
            // Both arguments are checked before any field is set, so an empty path or connection
            // string throws ArgumentException and no DataFileAudit is created.
            if (string.IsNullOrEmpty(fileNamePath))
            {
                throw new ArgumentException("Required parameter was not passed.", "fileNamePath");
            }
            if (string.IsNullOrEmpty(dbConnectionString))
            {
                throw new ArgumentException("Required parameter was not passed.", "dbConnectionString");
            }
            this.currentFile = fileNamePath;
            this.dbConnectionString = dbConnectionString;

            // Every list and the client id set start empty. RejectedProperties, ClientNotFound,
            // ClientSearchNotFound and UploadReport are filled by callers but are not read
            // anywhere in this class.
            this.InsertedProperties = new List<int>();
            this.UpdatedProperties = new List<int>();
            this.RejectedProperties = new List<string>();
            this.DeletedProperties = new List<int>();
            this.SkippedProperties = new List<int>();
            this.DeleteNotFound = new List<string>();
            this.ClientNotFound = new List<string>();
            this.ClientSearchNotFound = new List<string>();
            this.UploadReport = new List<string>();
            this.audit = new DataFileAudit(dbConnectionString);
            this.AffectedClientIds = new HashSet<int>();
        }

        /// <summary>
        /// Starts the file audit with an empty source and stores the returned id for all later
        /// audit calls.
        /// </summary>
        public void StartAudit()
        {
            this.auditFileId = this.audit.StartFileAudit(currentFile, "");
        }

        /// <summary>
        /// A null source is turned into an empty string before it is passed on.
        /// </summary>
        public void StartAudit(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                source = string.Empty;
            }
            this.auditFileId = this.audit.StartFileAudit(currentFile, source);
        }

        /// <summary>
        /// Always finishes the file audit first, so the audit record is closed even when no email
        /// follows. The email steps after it can each end the method early.
        /// </summary>
        public void EndAudit(DataFileAudit.FileAuditResult result, string report)
        {
            this.audit.FinishFileAudit(this.AuditFileId, result, report);

            //No emails set to be sent
            if (this.DontEmailClient)
                return;

            //Only one client referenced
            //Client has email address
            if (AffectedClientIds.Count == 1)
            {
                // The email flag and the address are both looked up for the single client id,
                // which is the first and only entry in the set.
                var cHelper = new ClientHelper(this.dbConnectionString);

                if (!cHelper.GetEmailUploadReportFlag(AffectedClientIds.First()))
                {
                    TraceIt.Singleton.LogInfo("No upload report email will be sent for input file {0} as client {1} has CL_EmailUploadReport set to 'false'.", currentFile, AffectedClientIds.First());
                    return;
                }

                string toAddress = cHelper.GetClientEmailAddress(AffectedClientIds.First());

                // Only a basic check is made: the address must be non-empty and contain '@'.
                if (string.IsNullOrEmpty(toAddress) || !toAddress.Contains("@"))
                {
                    TraceIt.Singleton.LogWarn(
                        "The upload report email will not be sent for input file {0} as client's email address has not been specified.",
                        currentFile, AffectedClientIds.First());
                    return;
                }

                string clientName;
                // BuildEmailBody also returns the client name through its out parameter, and that
                // name goes into the subject line.
                var messageBody = this.BuildEmailBody(out clientName);
                Telderix.Applications.Common.EmailSender.Singleton.SendEmail(toAddress, string.Format("Upload Report - {0}", clientName), messageBody);
                // Setting this after sending makes a second EndAudit call skip email.
                this.DontEmailClient = true;
            }

            //No client or more than one client referenced
            else
            {
                // This branch covers zero clients as well as several; GetClientIdsString writes
                // "None" for zero.
                TraceIt.Singleton.LogInfo("The upload report email will not be sent as the input file {0} references {1} clients: {2}", currentFile, AffectedClientIds.Count, this.GetClientIdsString());
            }
        }

        /// <summary>
        /// Passes one property's outcome to the audit store, tied to the current AuditFileId.
        /// </summary>
        public void AuditPropertyAction(
          int propid,
          int firmid,
          int branchid,
          int propertyid,
          string originalid,
          byte dbtype,
          DataFileAudit.PropertyAuditResult result)
        {
            this.audit.AuditPropertyInsert(
              propid,
              firmid,
              branchid,
              propertyid,
              originalid,
              dbtype,
              result,
              this.AuditFileId);
        }

        /// <summary>
        /// Records a property that was not stored, which is why no propid is passed, tied to the
        /// current AuditFileId.
        /// </summary>
        public void AuditPropertyRejection(
          int firmid,
          int branchid,
          int propertyid,
          string originalid,
          byte dbtype,
          DataFileAudit.PropertyAuditResult result)
        {
            this.audit.AuditPropertyFailure(firmid, branchid, propertyid, originalid, dbtype, result, AuditFileId);
        }

        /// <summary>
        /// Builds the plain-text body in this order: the client's name, address and postcode (or a
        /// fallback line), a timestamp from DateTime.Now, five totals, then address lists for
        /// added, updated, skipped and deleted properties. Each list section appears only when its
        /// list is non-empty.
        /// </summary>
        private string BuildEmailBody(out string clientName)
        {
            var sb = new StringBuilder();

            string clientAddress, clientPostcode;
            // If the client details lookup fails, clientName is whatever the out call left in it,
            // and that value still goes into the email subject.
            if (audit.GetClientEmailReportDetails(AffectedClientIds.First(), out clientName, out clientAddress, out clientPostcode))
            {
                sb.AppendLine(clientName);
                sb.AppendLine(clientAddress);
                sb.AppendLine(clientPostcode);
            }
            else
            {
                sb.AppendLine("No address found for client: " + AffectedClientIds.First());
            }
            sb.AppendLine("");
            sb.AppendFormat("This report was automatically generated - Properties processed {0}{1}", DateTime.Now,
                            Environment.NewLine);
            sb.AppendLine("");
            // FormatTotal ends each line with Environment.NewLine, and AppendLine adds another, so
            // a blank line follows each total.
            sb.AppendLine(FormatTotal("added", this.InsertedProperties.Count));
            sb.AppendLine(FormatTotal("updated", this.UpdatedProperties.Count));
            sb.AppendLine(FormatTotal("skipped", this.SkippedProperties.Count));
            sb.AppendLine(FormatTotal("deleted", this.DeletedProperties.Count));
            sb.AppendLine(FormatTotal("not deleted due to not being found", this.DeleteNotFound.Count));

            if (this.InsertedProperties.Count > 0)
            {
                sb.AppendLine("");
                sb.AppendLine("These properties were added to the Internet:");
                this.BuildPropertyList(this.InsertedProperties, sb, false);
            }
            if (this.UpdatedProperties.Count > 0)
            {
                sb.AppendLine("");
                sb.AppendLine("These properties were updated on the Internet:");
                this.BuildPropertyList(this.UpdatedProperties, sb, false);
            }
            if (this.SkippedProperties.Count > 0)
            {
                sb.AppendLine("");
                sb.AppendLine("No changes were detected for these properties so the updates were skipped:");
                this.BuildPropertyList(this.SkippedProperties, sb, false);
            }

            if (this.DeletedProperties.Count > 0)
            {
                sb.AppendLine("");
                sb.AppendLine("These properties were removed from the Internet:");
                this.BuildPropertyList(this.DeletedProperties, sb, true);
            }

            sb.AppendLine("");
            sb.AppendLine("End of report.");

            return sb.ToString();
        }

        /// <summary>
        /// 0 gives "No properties were…", 1 uses the singular,
        /// and above that thousands separators are used, e.g. 1234 becomes "1,234".
        /// </summary>
        private string FormatTotal(string actionType, int propertyCount)
        {
            string result;
            if (propertyCount == 0)
            {
                result = string.Format("No properties were {0}.{1}", actionType, Environment.NewLine);
            }
            else if (1 == propertyCount)
            {
                result = string.Format("1 property was {0}.{1}", actionType, Environment.NewLine);
            }
            else
            {
                result = string.Format("{0} properties were {1}.{2}", propertyCount.ToString("#,##0"), actionType,
                                       Environment.NewLine);
            }
            return result;
        }

        /// <summary>
        /// Writes one line per property id with street, town, county, postcode and the id itself.
        /// Deleted properties use a separate lookup, since they are no longer among the current
        /// records.
        /// </summary>
        private void BuildPropertyList(List<int> list, StringBuilder sb, bool deletedProperties)
        {
            foreach (var item in list)
            {
                string street, town, county, postcode;
                if (deletedProperties)
                {
                    audit.GetPropertyDeletedEmailReportDetails(item, out street, out town, out county, out postcode);
                }
                else
                {
                    audit.GetPropertyEmailReportDetails(item, out street, out town, out county, out postcode);
                }
                sb.AppendFormat("{0} {1} {2} {3} (Our Reference: {4}){5}", street, town, county, postcode, item, Environment.NewLine);
            }
        }

        /// <summary>
        /// Joins the client ids with commas in the set's enumeration order. For example, {12, 40}
        /// becomes "12,40", and an empty set gives "None".
        /// </summary>
        private string GetClientIdsString()
        {
            var result = "None";

            if (AffectedClientIds.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var cl in AffectedClientIds)
                {
                    sb.AppendFormat("{0},", cl);
                }
                // Each id is written with a trailing comma, and TrimEnd removes the last one.
                result = sb.ToString().TrimEnd(new char[] { ',' });
            }
            return result;
        }
    }
}
