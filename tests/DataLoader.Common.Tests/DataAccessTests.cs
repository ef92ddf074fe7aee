/*
 * Integration tests of the data-access classes against the shared test database: change auditing,
 * media and master file rows, portal exclusions and postcode lookup. Each test uses a fresh id
 * from Db.NewFirmId as its property id, so the rows it reads are its own. DeadlockOnce and
 * WithProcedure make a named procedure fail, to check that the caller still returns the full
 * result or reports false.
 */
using System;
using System.Linq;
using DataLoader.Common.BLL;
using DataLoader.Common.DAL;
using DataLoader.Common.Model;
using Teldalin.Web.Model.DataModels;
using Xunit;

namespace DataLoader.Common.Tests
{
    [Collection("Database")]
    public class DataAccessTests
    {
        private readonly string cs = Db.ConnectionString;
        private readonly int propId = Db.NewFirmId();

        [Fact]
        public void DataChangeAuditor_WritesEachQueuedChangeWithItsKindAndPrices()
        {
            // The later checks use plain Scalar once WaitForScalar has seen the first row. The
            // rows show the stored kinds: the insert, with annual price 4800, as change type 3;
            // the update, with price 110 and null prices, as 1; and the delete as 2.
            DataChangeAuditor.Singleton.AuditInsert(propId, 1, 2, 100, 400, 1200, 4800, 1, true);
            DataChangeAuditor.Singleton.AuditUpdate(propId, 1, 2, 110, null, null, null, null);
            DataChangeAuditor.Singleton.AuditDelete(propId, 1);

            Assert.NotNull(Db.WaitForScalar("SELECT pca_id FROM PropertyChangeAudit WHERE pca_propid = @p0 AND pca_changetype = 2 AND pca_status IS NULL", propId));
            Assert.Equal(4800, Db.Scalar("SELECT pca_priceperannum FROM PropertyChangeAudit WHERE pca_propid = @p0 AND pca_changetype = 3", propId));
            Assert.Equal(110, Db.Scalar("SELECT pca_price FROM PropertyChangeAudit WHERE pca_propid = @p0 AND pca_changetype = 1 AND pca_pricepcm IS NULL", propId));
        }

        [Fact]
        public void Files_InsertsReadsAndUpdatesMediaRowsWithCaptionsCutToFifty()
        {
            var files = new Files(cs);
            var file = new ExternalFileModel { PropId = propId, Url = "http://img.example/plan.gif", FileType = ExternalFileType.FloorPlan, Index = 2, Caption = new string('c', 60) };

            // The 60-character caption comes back cut to 50, and UpdateFile moves the same row
            // from index 2 to 3 rather than adding a row.
            file.ID = files.InsertFile(file);
            file.Index = 3;
            files.UpdateFile(file);

            var stored = Assert.Single(files.GetFiles(propId));
            Assert.Equal(new object[] { file.ID, ExternalFileType.FloorPlan, 3, new string('c', 50), "http://img.example/plan.gif" },
                new object[] { stored.ID, stored.FileType, stored.Index, stored.Caption, stored.Url });

            files.InsertFile(new ExternalFileModel { PropId = propId, Url = "http://img.example/2.jpg", Index = 4 });
            Db.DeadlockOnce("ImageCopyService.GetFilesV4", () => Assert.Equal(2, files.GetFiles(propId).Count));
        }

        [Fact]
        public void MasterFiles_KeepsEachScaleWithItsMediaDetails()
        {
            var masterFiles = new MasterFiles(cs);
            var file = new ExternalFileModel { PropId = propId, Url = "http://img.example/1.jpg", Index = 0, Scale = 2, Crc32 = 77, Sha1 = "abc", Height = 480, Caption = "Front" };

            // Rows come back per scale in a dictionary keyed by file id, so scale 1 is empty.
            // StorageUrl stays null, and MediaUpdated comes back filled although the test never
            // sets it.
            file.ID = masterFiles.InsertMasterFile(file);
            Assert.Empty(masterFiles.GetMasterFilesForScale(propId, 1));
            file.Width = 640;
            file.Updated = new DateTime(2026, 1, 2, 3, 4, 5);
            Assert.True(masterFiles.UpdateMasterFile(file));

            var stored = masterFiles.GetMasterFilesForScale(propId, 2)[file.ID];
            Assert.Equal(new object[] { 77, "abc", 480, 640, file.Updated, null },
                new object[] { stored.Crc32, stored.Sha1, stored.Height, stored.Width, stored.Updated, stored.StorageUrl });
            Assert.NotNull(stored.MediaUpdated);
            int second = masterFiles.InsertMasterFile(new ExternalFileModel { PropId = propId, Url = "http://img.example/2.jpg", Index = 1, Scale = 2 });
            Db.DeadlockOnce("ImageCopyService.GetMasterFilesForScale", () => Assert.Equal(2, masterFiles.GetMasterFilesForScale(propId, 2).Count));
            Assert.True(masterFiles.DeleteMasterFile(second));
            Assert.True(masterFiles.DeleteMasterFile(file.ID));
            Assert.Empty(masterFiles.GetMasterFilesForScale(propId, 2));
        }

        [Fact]
        public void PortalPerProperty_SyncsTheExclusionSetAndReportsRowsChanged()
        {
            Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
            Func<Guid[]> stored = () => new[] { a, b, c }.Where(g => Db.Count("SELECT COUNT(*) FROM PortalPerProperty WHERE ppp_propid = @p0 AND ppp_feedguid = @p1", propId, g) == 1).ToArray();

            // The result tells whether rows changed. {a, b} adds two; {b, a, a} is the same set
            // reordered with a duplicate and changes nothing; {b, c} drops a and adds c.
            Assert.True(PortalPerProperty.UpdatePortalPerProperty(cs, propId, new[] { a, b }, "test"));
            Assert.False(PortalPerProperty.UpdatePortalPerProperty(cs, propId, new[] { b, a, a }, "test"));
            Assert.True(PortalPerProperty.UpdatePortalPerProperty(cs, propId, new[] { b, c }, "test"));
            Assert.Equal(new[] { b, c }, stored());
            // The rewritten procedure raises an error as soon as it starts, so the update reports
            // false and the stored set stays b and c.
            Db.WithProcedure("ImageCopyService.GetPortalPerProperty", text => text.Replace("BEGIN", "BEGIN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'Unavailable';"),
                () => Assert.False(PortalPerProperty.UpdatePortalPerProperty(cs, propId, new[] { b }, "test")));
            Assert.Equal(new[] { b, c }, stored());

            // Inserting b, which is already stored, reports false. Deleting c succeeds once, and
            // DeleteAll succeeds only while a row is left.
            Assert.False(PortalPerProperty.InsertPortalPerProperty(cs, propId, b, "test"));
            Assert.True(PortalPerProperty.DeletePortalPerProperty(cs, propId, c));
            Assert.False(PortalPerProperty.DeletePortalPerProperty(cs, propId, c));
            Assert.True(PortalPerProperty.DeleteAllPortalPerProperty(cs, propId));
            Assert.False(PortalPerProperty.DeleteAllPortalPerProperty(cs, propId));
            Assert.Empty(stored());
        }

        [Fact]
        public void PopulatePropertyAddress_FillsStreetAndTownFromThePostcode()
        {
            var postcode = "Z" + propId % 100000;
            // The postcode is stored in upper case and given in lower case, so the lookup ignores
            // case. The street name is cut from Address1, leaving 12 and a space, Street comes
            // from the Postcodes row, and the feed's town is kept.
            Db.Scalar("INSERT INTO Postcodes (pc_postcode, pc_street, pc_town) VALUES (@p0, 'Station Road', 'Exeter')", postcode);
            var prop = new PropertyImportModel();
            prop.Address.Postcode = postcode.ToLower();
            prop.Address.Address1 = "12 STATION ROAD";
            prop.Address.Town = "Topsham";

            CommonPropertyProcessor.PopulatePropertyAddress(prop, cs);

            Assert.Equal(new[] { "12 ", "Station Road", "Topsham" }, new[] { prop.Address.Address1, prop.Address.Street, prop.Address.Town });

            // An unknown postcode leaves Street as an empty string, not null.
            var unknown = new PropertyImportModel();
            unknown.Address.Postcode = "QQ9 9QQ";
            CommonPropertyProcessor.PopulatePropertyAddress(unknown, cs);
            Assert.Equal("", unknown.Address.Street);
        }
    }
}
