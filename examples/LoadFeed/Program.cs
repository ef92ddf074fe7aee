// LoadFeed <feed.json> [destination folder]: loads a JSON array of listings the way a feed loader does
// with DataLoader.Common. The database (and postcode look-up) is DATALOADER_DB.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using DataLoader.Common.BLL;
using DataLoader.Common.DAL;
using DataLoader.Common.Model;
using Newtonsoft.Json;
using Telderix.Applications.Common;

namespace LoadFeed
{
    public static class Program
    {
        /// <summary>
        /// Returns 2 when the feed path or DATALOADER_DB is missing and 0 after loading. An
        /// exception while loading leaves Main once the finally block has shut the auditor down, so
        /// no results are printed.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: LoadFeed <feed.json> [destination folder]");
                return 2;
            }
            var feedFile = Path.GetFullPath(args[0]);
            // Both paths are made absolute against the current folder, because the Uri built from
            // the destination for each listing needs an absolute path. Without a second argument
            // the destination is an images folder beside the feed, e.g. /data/feed.json gives
            // /data/images.
            var destination = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(Path.GetDirectoryName(feedFile), "images"));
            var connectionString = Environment.GetEnvironmentVariable("DATALOADER_DB");
            if (string.IsNullOrEmpty(connectionString))
            {
                Console.Error.WriteLine("DATALOADER_DB is not set.");
                return 2;
            }

            var report = new ReportStats(feedFile, connectionString);
            report.StartAudit();
            DataChangeAuditor.Singleton.Start(connectionString, true);
            try
            {
                var listings = new List<PropertyImportModel>();
                foreach (var listing in JsonConvert.DeserializeObject<List<PropertyImportModel>>(File.ReadAllText(feedFile)))
                {
                    // A listing that fails the key-field check is logged with its key fields and
                    // dropped, so it reaches neither the client list nor the import.
                    if (listing.AllKeyFieldsAreValid())
                        listings.Add(listing);
                    else
                        TraceIt.Singleton.LogError("Invalid listing left out: {0}", listing.KeyFieldsToString());
                }

                var import = new PropertyImport(report, connectionString);
                var clients = ClientHelper.BuildClientList(listings, "");
                import.Client.GetClientList(clients);
                import.StartProcessing(clients);

                foreach (var listing in listings)
                {
                    // Clients are looked up by firm and branch joined with an underscore, e.g.
                    // firm 1204 and branch 3 give the key "1204_3".
                    listing.ClientID = clients[string.Format("{0}_{1}", listing.FirmID, listing.BranchID)].ClientID;
                    // Only positive client IDs are recorded, and these are the IDs handed to
                    // UpdateLastUploadDateForClients after the import.
                    if (listing.ClientID > 0)
                        report.AffectedClientIds.Add(listing.ClientID);

                    // A new processor is made for each listing, so the image and detail sheet
                    // names read back after CopyFiles belong to this listing alone.
                    var files = new ExternalFileProcessor(feedFile, destination, new Uri(destination).AbsoluteUri, new StringCollection());
                    files.DecorateFileUrls(listing);
                    files.JoinFloorplans(listing);
                    files.CopyFiles(listing);
                    listing.ImageFileName1 = files.ImageFileName1;
                    listing.DetailSheet = files.DetailSheet;

                    listing.PopulateRooms();
                    CommonPropertyProcessor.SetRentalPrices(listing);
                    CommonPropertyProcessor.PopulatePropertyAddress(listing, connectionString);
                    PreProcessor.CleanCommClassFields(listing);
                    import.ProcessProperty(listing);
                }

                import.DeleteRestProperties();
                import.Client.UpdateLastUploadDateForClients(report.AffectedClientIds);
                // The count covers only listings that passed the key-field check, e.g. a feed of
                // 10 with 2 invalid reports "8 listings read".
                report.EndAudit(DataFileAudit.FileAuditResult.Processed, string.Format("{0} listings read", listings.Count));
            }
            finally
            {
                DataChangeAuditor.Singleton.Shutdown();
            }

            Print("Inserted", report.InsertedProperties);
            Print("Updated", report.UpdatedProperties);
            Print("Skipped", report.SkippedProperties);
            Print("Deleted", report.DeletedProperties);
            Print("Delete not found", report.DeleteNotFound);
            Print("Rejected", report.RejectedProperties);
            return 0;
        }

        /// <summary>
        /// Each item is written with its ToString, separated by commas, so an empty collection
        /// leaves just the title and the colon.
        /// </summary>
        private static void Print<T>(string title, IEnumerable<T> items)
        {
            Console.WriteLine("{0}: {1}", title, string.Join(", ", items));
        }
    }
}
