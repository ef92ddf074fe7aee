/*
 * Runs PropertyImport against a live database to check inserting, updating, skipping, deleting,
 * restoring and purging listings, together with their rooms, files, portals, geocode and audits.
 * The class joins the shared Database collection, so its tests run one after another while the
 * change auditor's worker runs. Each test gets its own firm id, so its listings never collide with
 * those of other tests. The constructor starts a ReportStats audit before building the importer,
 * and the assertions then read both the report's id lists and the tables. Where a change audit row
 * is written later, WaitForScalar polls for it.
 */
using System;
using System.Linq;
using DataLoader.Common.DAL;
using DataLoader.Common.Model;
using Teldalin.Web.Model.DataModels;
using Xunit;

namespace DataLoader.Common.Tests
{
    [Collection("Database")]
    public class PropertyImportTests
    {
        private readonly string cs = Db.ConnectionString;
        /// <summary>
        /// A fresh firm id per test instance keeps each test's property keys apart from rows that
        /// earlier runs left behind.
        /// </summary>
        private readonly int firm = Db.NewFirmId();
        private readonly ReportStats report;
        private readonly PropertyImport import;

        public PropertyImportTests()
        {
            report = new ReportStats("feed.xml", cs);
            // StartAudit runs before any import, so audit rows carry report.AuditFileId, which the
            // insert test queries.
            report.StartAudit();
            import = new PropertyImport(report, cs);
        }

        private int Insert(PropertyImportModel prop)
        {
            // ProcessProperty returns true when it writes the listing, and it fills in PropID,
            // which the helper returns for the row queries.
            Assert.True(import.ProcessProperty(prop));
            return prop.PropID;
        }

        [Fact]
        public void ProcessProperty_LoadsANewListingWithRoomsFilesPortalsGeocodeAndAudits()
        {
            var portal = Guid.NewGuid();
            var prop = Db.Listing(firm, 1);
            prop.PortalExclusionList = new[] { portal };
            prop.PermanentGeocode = true;
            prop.Latitude = 51.500729f;
            prop.Longitude = -0.124625f;

            int id = Insert(prop);

            Assert.Equal(new[] { id }, report.InsertedProperties);
            Assert.Equal(id, PropertyImport.PropertyExists(cs, Db.Listing(firm, 1)));
            Assert.Equal("Bedroom 1", Db.Scalar("SELECT room_name FROM Rooms WHERE room_propid = @p0", id));
            Assert.Equal("Front", Db.Scalar("SELECT file_caption FROM MasterFiles WHERE file_propid = @p0", id));
            Assert.Equal(portal, Db.Scalar("SELECT ppp_feedguid FROM PortalPerProperty WHERE ppp_propid = @p0", id));
            // The float 51.500729f cannot hold that value exactly, so the latitude is stored in
            // millionths as 51500728, not 51500729.
            Assert.Equal(51500728, Db.Scalar("SELECT prop_latitude FROM property WHERE prop_id = @p0", id));
            // Easting and northing are checked within a 150-unit range rather than as exact
            // values, so the test does not depend on the precise grid conversion.
            Assert.InRange((int)Db.Scalar("SELECT prop_easting FROM property WHERE prop_id = @p0", id), 530200, 530350);
            Assert.InRange((int)Db.Scalar("SELECT prop_northing FROM property WHERE prop_id = @p0", id), 179550, 179700);
            Assert.Equal((byte)DataFileAudit.PropertyAuditResult.Insert,
                Db.Scalar("SELECT pa_action FROM DataLoader.PropertyAudit WHERE pa_propid = @p0 AND pa_fileid = @p1", id, report.AuditFileId));
            // The change audit row is written later, so the query is polled for up to 10 seconds;
            // change type 0 marks an insert.
            Assert.Equal(0, Db.WaitForScalar("SELECT pca_changetype FROM PropertyChangeAudit WHERE pca_propid = @p0", id));
        }

        [Fact]
        public void ProcessProperty_UpdatesAChangedListingAndSyncsItsRoomsAndFiles()
        {
            var first = Db.Listing(firm, 1);
            first.Bed2Imp = "9' x 9'";
            // Listing() has already built the rooms, so the list is cleared before PopulateRooms
            // rebuilds it with Bedroom 2 added.
            first.RoomList.Clear();
            first.PopulateRooms();
            first.FileList.Add(new ExternalFileModel { Url = "http://img.example/stale.jpg", Index = 1 });
            int id = Insert(first);

            var changed = Db.Listing(firm, 1);
            changed.Price = 260000;
            changed.Bed1Imp = "13' x 10'";
            changed.RoomList.Clear();
            changed.PopulateRooms();
            changed.FileList[0].Caption = "Front garden";
            // The same photo URL in upper case: the asserts expect the stored file row to be
            // updated with the new caption, not added again, and the stale file to be removed,
            // which leaves one row.
            changed.FileList[0].Url = changed.FileList[0].Url.ToUpper();
            changed.PermanentGeocode = true;
            changed.Latitude = 52.5f;
            changed.Longitude = -1.5f;
            Assert.True(import.ProcessProperty(changed));

            Assert.Equal(new[] { id }, report.UpdatedProperties);
            Assert.Equal(260000, Db.Scalar("SELECT prop_price FROM property WHERE prop_id = @p0", id));
            Assert.Equal(52500000, Db.Scalar("SELECT prop_latitude FROM property WHERE prop_id = @p0", id));
            Assert.Equal("13' x 10'", Db.Scalar("SELECT room_imperial FROM Rooms WHERE room_propid = @p0", id));
            // Only Bedroom 1 remains in the feed, so the stored Bedroom 2 row must be removed.
            Assert.Equal(1, Db.Count("SELECT COUNT(*) FROM Rooms WHERE room_propid = @p0", id));
            Assert.Equal("Front garden", Db.Scalar("SELECT file_caption FROM MasterFiles WHERE file_propid = @p0", id));
            Assert.Equal(1, Db.Count("SELECT COUNT(*) FROM MasterFiles WHERE file_propid = @p0", id));
            Assert.Equal(1, Db.WaitForScalar("SELECT pca_changetype FROM PropertyChangeAudit WHERE pca_propid = @p0 AND pca_changetype = 1", id));
        }

        [Fact]
        public void ProcessProperty_SkipsAnUnchangedListingButStillSyncsAChangedRoom()
        {
            int id = Insert(Db.Listing(firm, 1));

            // An identical resend returns false and is listed as skipped, not as updated.
            Assert.False(import.ProcessProperty(Db.Listing(firm, 1)));
            Assert.Equal(new[] { id }, report.SkippedProperties);

            var roomOnly = Db.Listing(firm, 1);
            roomOnly.RoomList[0].Description = "Double bedroom";
            // A change to a room description alone still returns true and counts as an update, but
            // the listing's own audit row records UpdateSkipped, value 11.
            Assert.True(import.ProcessProperty(roomOnly));
            Assert.Equal(new[] { id }, report.UpdatedProperties);
            Assert.Equal("Double bedroom", Db.Scalar("SELECT room_description FROM Rooms WHERE room_propid = @p0", id));
            Assert.Equal((byte)DataFileAudit.PropertyAuditResult.UpdateSkipped,
                Db.Scalar("SELECT pa_action FROM DataLoader.PropertyAudit WHERE pa_propid = @p0 AND pa_action = 11", id));
        }

        [Fact]
        public void ProcessProperty_FailsWhenTheStoredRoomsCannotBeRead()
        {
            int id = Insert(Db.Listing(firm, 1));

            // The rooms procedure is made to return NULL descriptions for as long as the action
            // runs; ProcessProperty must then return false and leave the stored room alone.
            // WithProcedure puts the procedure back afterwards.
            Db.WithProcedure("ImageCopyService.GetRooms", text => text.Replace("room_description,", "NULL AS room_description,"),
                () => Assert.False(import.ProcessProperty(Db.Listing(firm, 1))));

            Assert.Empty(report.UpdatedProperties);
            Assert.Equal(1, Db.Count("SELECT COUNT(*) FROM Rooms WHERE room_propid = @p0", id));
        }

        [Fact]
        public void ProcessProperty_RestoresADeletedListingUnderItsOldIdAndClient()
        {
            var original = Db.Listing(firm, 1);
            original.ClientID = firm;
            int id = Insert(original);
            // The delete leaves a copy of the listing in PropertyDeleted, from which the resend
            // below is restored.
            Assert.True(import.ProcessProperty(Db.Listing(firm, 1, "delete")));

            var resent = Db.Listing(firm, 1);
            Assert.True(import.ProcessProperty(resent));

            // The resent listing has no ClientID of its own, yet it gets back both its old PropID
            // and its old client, and it counts as a second insert of the same id.
            Assert.Equal(id, resent.PropID);
            Assert.Equal(firm, resent.ClientID);
            Assert.Equal(new[] { id, id }, report.InsertedProperties);
            Assert.Equal(firm, Db.Scalar("SELECT prop_Clientid FROM property WHERE prop_id = @p0", id));
            Assert.Equal(0, Db.Count("SELECT COUNT(*) FROM PropertyDeleted WHERE prop_id = @p0", id));
            // Change type 3 marks the restore, and the PropertyDeleted copy is gone.
            Assert.Equal(3, Db.WaitForScalar("SELECT pca_changetype FROM PropertyChangeAudit WHERE pca_propid = @p0 AND pca_changetype = 3", id));
        }

        [Fact]
        public void ProcessProperty_DeletesAListingWithItsPortalsAndReportsUnknownKeys()
        {
            var prop = Db.Listing(firm, 1);
            prop.PortalExclusionList = new[] { Guid.NewGuid() };
            int id = Insert(prop);

            Assert.True(import.ProcessProperty(Db.Listing(firm, 1, "delete")));
            // Deleting an unknown key returns false and records that listing's FeedPropertyID, F2,
            // in DeleteNotFound.
            Assert.False(import.ProcessProperty(Db.Listing(firm, 2, "delete")));

            Assert.Equal(new[] { id }, report.DeletedProperties);
            Assert.Equal(new[] { "F2" }, report.DeleteNotFound);
            Assert.Equal(0, Db.Count("SELECT COUNT(*) FROM property WHERE prop_id = @p0", id));
            Assert.Equal(0, Db.Count("SELECT COUNT(*) FROM PortalPerProperty WHERE ppp_propid = @p0", id));
            Assert.Equal(0, Db.Count("SELECT COUNT(*) FROM Rooms WHERE room_propid = @p0", id));
            // The deleted listing's data, such as its street, survives in PropertyDeleted while
            // its property, portal and room rows are gone.
            Assert.Equal("High Street", Db.Scalar("SELECT prop_street FROM PropertyDeleted WHERE prop_id = @p0", id));
        }

        [Fact]
        public void DeleteRestProperties_PurgesTheClientsListingsThatTheFeedLeftOut()
        {
            // Client id and firm id are both the test's firm, with DbType 1, so the feed's client
            // list matches this client row.
            Db.AddClient(firm, firm, 1, false, "", 1);
            var kept = Db.Listing(firm, 1);
            var dropped = Db.Listing(firm, 2);
            kept.ClientID = dropped.ClientID = firm;
            Insert(kept);
            int droppedId = Insert(dropped);

            var nextReport = new ReportStats("next.xml", cs);
            var nextImport = new PropertyImport(nextReport, cs);
            var feed = new[] { Db.Listing(firm, 1) }.ToList();
            var clients = ClientHelper.BuildClientList(feed, "");
            nextImport.Client.GetClientList(clients);
            // The order is needed: fill the client list, call StartProcessing, process the feed,
            // then call DeleteRestProperties, which removes that client's stored listings the feed
            // did not contain.
            nextImport.StartProcessing(clients);
            nextImport.ProcessProperty(feed[0]);

            Assert.Equal(new[] { droppedId }, nextImport.DeleteRestProperties());
            Assert.Equal(new[] { droppedId }, nextReport.DeletedProperties);
            Assert.Equal(0, PropertyImport.PropertyExists(cs, Db.Listing(firm, 2)));
            Assert.Equal(kept.PropID, PropertyImport.PropertyExists(cs, Db.Listing(firm, 1)));
            // A second call finds nothing left to delete.
            Assert.Empty(nextImport.DeleteRestProperties());
        }

        [Fact]
        public void DeleteRestProperties_KeepsTheFeedsListingsWhenReadingTheirIdsWasRetried()
        {
            Db.AddClient(firm, firm, 1, false, "", 1);
            var feed = new[] { Db.Listing(firm, 1), Db.Listing(firm, 2) }.ToList();
            feed.ForEach(listing => { listing.ClientID = firm; Insert(listing); });
            var clients = ClientHelper.BuildClientList(feed, "");
            import.Client.GetClientList(clients);

            // The procedure that reads the client's property ids fails once at its second row and
            // is retried inside StartProcessing. The asserts expect both listings the feed then
            // processes to survive DeleteRestProperties.
            Db.DeadlockOnce("ImageCopyService.GetPropertyIds", () => import.StartProcessing(clients));
            feed.ForEach(listing => import.ProcessProperty(listing));

            Assert.Empty(import.DeleteRestProperties());
            Assert.Equal(2, Db.Count("SELECT COUNT(*) FROM property WHERE prop_firmid = @p0", firm));
        }

        [Fact]
        public void StartProcessing_SkipsClientsThatMatchedNoClientRow()
        {
            var orphan = Db.Listing(firm, 1);
            Insert(orphan);
            // No client row is added for this firm, so the built client entry matches nothing in
            // the table.
            var clients = ClientHelper.BuildClientList(new[] { orphan }.ToList(), "");

            import.StartProcessing(clients);

            // StartProcessing skips the unmatched client, so nothing is purged and the stored
            // listing stays.
            Assert.Empty(import.DeleteRestProperties());
            Assert.Equal(orphan.PropID, PropertyImport.PropertyExists(cs, Db.Listing(firm, 1)));
        }

        [Fact]
        public void UpdateSolexProperty_UpdatesFilesAndRoomsOfAListingFoundByWebCodeOrKey()
        {
            int id = Insert(Db.Listing(firm, 1));

            // The web code F1 matches the FeedPropertyID that Db.Listing gave property 1, which is
            // how the listing is found without a key.
            var byWebCode = new PropertyImportModel { FirmID = firm, BranchID = 1, SolexWebCode = "F1", Bed1Imp = "14' x 10'" };
            byWebCode.PopulateRooms();
            import.UpdateSolexProperty(byWebCode);

            Assert.Equal(id, byWebCode.PropID);
            Assert.Equal(1, byWebCode.PropertyID);
            Assert.Equal("14' x 10'", Db.Scalar("SELECT room_imperial FROM Rooms WHERE room_propid = @p0", id));
            // This model has no files, so the listing's stored photo is removed.
            Assert.Equal(0, Db.Count("SELECT COUNT(*) FROM MasterFiles WHERE file_propid = @p0", id));

            var byKey = Db.Listing(firm, 1);
            // With PropID -1 the listing is found by its firm, branch, property and system key
            // instead; UpdateRooms None keeps the rooms written by the previous call.
            byKey.PropID = -1;
            byKey.UpdateRooms = PropertyImportModel.Rooms.None;
            import.UpdateSolexProperty(byKey);
            Assert.Equal(1, Db.Count("SELECT COUNT(*) FROM MasterFiles WHERE file_propid = @p0", id));
            Assert.Equal("14' x 10'", Db.Scalar("SELECT room_imperial FROM Rooms WHERE room_propid = @p0", id));
            Assert.Equal(new[] { id, id }, report.UpdatedProperties);

            var unknown = new PropertyImportModel { FirmID = firm, BranchID = 1, SolexWebCode = "nope" };
            import.UpdateSolexProperty(unknown);
            // An unknown web code finds no listing, so nothing more is reported as updated.
            Assert.Equal(2, report.UpdatedProperties.Count);
        }

        [Fact]
        public void UpdateFiles_OnlyToursKeepsOtherStoredFilesAndNoneTouchesNothing()
        {
            var prop = Db.Listing(firm, 1);
            prop.FileList.Add(new ExternalFileModel { Url = "http://tour.example/1", FileType = ExternalFileType.Virtual360, Index = 1 });
            int id = Insert(prop);

            var tours = Db.Listing(firm, 1);
            tours.PropID = id;
            tours.UpdateFiles = PropertyImportModel.Files.OnlyTours;
            tours.FileList.Clear();
            // OnlyTours with an empty file list drops the stored tour but keeps the photo, which
            // leaves the one row counted below.
            Assert.True(import.UpdateFiles(tours));
            Assert.Equal("http://img.example/1/1.jpg", Db.Scalar("SELECT file_url FROM MasterFiles WHERE file_propid = @p0", id));

            tours.UpdateFiles = PropertyImportModel.Files.None;
            tours.FileList.Add(new ExternalFileModel { Url = "http://img.example/new.jpg" });
            // With Files.None, UpdateFiles returns false and ignores the file added to the list.
            Assert.False(import.UpdateFiles(tours));
            Assert.Equal(1, Db.Count("SELECT COUNT(*) FROM MasterFiles WHERE file_propid = @p0", id));
        }

        [Fact]
        public void LookUps_FindListingsByKeyAndIdAndReadTheDbTypes()
        {
            int id = Insert(Db.Listing(firm, 1));
            // Row 200 is deleted before it is inserted, so the test can run again against the same
            // database.
            Db.Scalar("DELETE FROM DbTypes WHERE dbtype = 200");
            Db.Scalar("INSERT INTO DbTypes (dbtype, category, region, ptype, postcodes, basecurrency) VALUES (200, 'Overseas', '3', NULL, 1, 'EUR')");

            Assert.Equal(0, PropertyImport.PropertyExists(cs, Db.Listing(firm, 2)));
            var found = import.GetPropertyFromId(id);
            Assert.Equal(new object[] { firm, (short)1, 1, "A", (byte)1 }, new object[] { found.FirmID, found.BranchID, found.PropertyID, found.SystemID, found.DBType });
            // An unknown id gives back a model with PropID 0 rather than null.
            Assert.Equal(0, import.GetPropertyFromId(-5).PropID);
            var dbType = import.GetAllDbTypes()[200];
            // Region '3' reads as the number 3, a NULL ptype as sales category 0, and postcodes 1
            // as true.
            Assert.Equal(new object[] { "Overseas", 3, (PropertySalesCategory)0, "EUR", true },
                new object[] { dbType.Category, dbType.Region, dbType.SalesCategory, dbType.BaseCurrency, dbType.Postcodes });
        }

        [Fact]
        public void AddItemToQueue_QueuesAChangeOnceAndRejectsItsDuplicate()
        {
            bool queued;
            // Both calls return true; the out flag is false when the firm id is first queued and
            // true on the second call, when it is already queued, and one RtdQueue row remains.
            Assert.True(PropertyImport.AddItemToQueue(cs, firm, false, out queued));
            Assert.False(queued);
            Assert.True(PropertyImport.AddItemToQueue(cs, firm, false, out queued));
            Assert.True(queued);
            Assert.Equal(1, Db.Count("SELECT COUNT(*) FROM RtdQueue WHERE q_propid = @p0", firm));
        }
    }
}
