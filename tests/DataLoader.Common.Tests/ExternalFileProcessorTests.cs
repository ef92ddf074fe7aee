/*
 * Checks how ExternalFileProcessor turns a listing's file entries into image-server URLs and
 * destination paths, drops sources it cannot use, joins floor plans and copies files. Each test
 * gets its own archive and destination folders and a processor whose feed file lies in the archive
 * folder, so relative file names resolve against that folder. The tests call DecorateFileUrls
 * first and only then JoinFloorplans or CopyFiles, which work on the source and destination paths
 * it filled in. The static path helpers are checked on their own.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using DataLoader.Common.BLL;
using DataLoader.Common.Model;
using Teldalin.Web.Model.DataModels;
using Xunit;

namespace DataLoader.Common.Tests
{
    public class ExternalFileProcessorTests
    {
        private const string ImageServer = "http://img.example";
        /// <summary>
        /// Field initializers run once per test, because xUnit builds a new instance for each test,
        /// so no two tests share image files.
        /// </summary>
        private readonly string archive = TempFolder.Create();
        private readonly string destination = TempFolder.Create();

        private ExternalFileProcessor NewProcessor()
        {
            // The feed file name only fixes the archive folder, as the expected source path
            // archive\photo.png shows; the empty StringCollection is the fourth argument the
            // processor takes.
            return new ExternalFileProcessor(Path.Combine(archive, "feed.xml"), destination, ImageServer, new StringCollection());
        }

        private static PropertyImportModel NewProperty(params ExternalFileModel[] files)
        {
            // Firm 7, branch 3 and property 123 are the three numbers that make up every expected
            // path, as in tp/7/3/FLOORPLAN/123.gif.
            return new PropertyImportModel { FirmID = 7, BranchID = 3, PropertyID = 123, FileList = new List<ExternalFileModel>(files) };
        }

        private void WriteImage(string name, int width, int height)
        {
            // A blank PNG of the given size is enough, because the join test checks only the sizes
            // and the format of the output.
            using (var bitmap = new Bitmap(width, height))
            using (var stream = File.Create(Path.Combine(archive, name)))
            {
                bitmap.Save(stream, ImageFormat.Png);
            }
        }

        [Fact]
        public void DecorateFileUrls_BuildsPathsForDetailSheetFloorPlanAndImage()
        {
            var sheet = new ExternalFileModel { FileType = ExternalFileType.DetailSheet, SourceFile = @"\\feeds\in\sheet.pdf", Name = "sheet.pdf" };
            var plan = new ExternalFileModel { FileType = ExternalFileType.FloorPlan, SourceFile = @"\\feeds\in\plan.gif", Name = "plan.gif" };
            var image = new ExternalFileModel { FileType = ExternalFileType.EstateAgentImage, Url = "photo.png", Index = 0 };
            var prop = NewProperty(sheet, plan, image);
            var processor = NewProcessor();

            processor.DecorateFileUrls(prop);

            Assert.Equal(3, prop.FileList.Count);
            // The detail sheet's URL keeps the source's .pdf extension, while the DetailSheet
            // property records the same path with .DOC.
            Assert.Equal(ImageServer + "/tp/7/3/DETAILS/123.pdf", sheet.Url);
            Assert.Equal("tp/7/3/DETAILS/123.DOC", processor.DetailSheet);
            Assert.Equal(ImageServer + "/tp/7/3/FLOORPLAN/123.gif", plan.Url);
            Assert.Equal(destination + @"\tp\7\3\FLOORPLAN\123.gif", plan.DestinationFile);
            Assert.Equal(ImageServer + "/tp/7/3/ECIMAGE1/123.png", image.Url);
            // A bare image name with no folder is resolved inside the archive folder that holds
            // the feed file.
            Assert.Equal(archive + @"\photo.png", image.SourceFile);
            // The URL keeps .png, but ImageFileName1 records the first image as .jpg; Index 0 maps
            // to ECIMAGE1.
            Assert.Equal("tp/7/3/ECIMAGE1/123.jpg", processor.ImageFileName1);
        }

        [Fact]
        public void DecorateFileUrls_DropsFilesOutsideTheArchiveUntrustedUncAndInvalidPaths()
        {
            // The first three entries are dropped: a relative path that climbs out of the archive,
            // a UNC share that is not accepted, and a source path that is neither drive nor UNC
            // rooted. Only the web URL stays, with its surrounding spaces trimmed.
            var outside = new ExternalFileModel { Url = "../elsewhere/photo.jpg" };
            var untrusted = new ExternalFileModel { Url = @"\\otherhost\share\photo.jpg" };
            var invalid = new ExternalFileModel { SourceFile = "relative/plan.gif", FileType = ExternalFileType.FloorPlan };
            var web = new ExternalFileModel { Url = " https://cdn.example/a.jpg " };
            var prop = NewProperty(outside, untrusted, invalid, web);

            NewProcessor().DecorateFileUrls(prop);

            Assert.Equal(new[] { web }, prop.FileList);
            Assert.Equal("https://cdn.example/a.jpg", web.Url);
        }

        [Fact]
        public void DecorateSolexFileUrls_RewritesTheFeedHostAndCaptionsByName()
        {
            // The feed host part of the URL is swapped for the image server, the Name becomes the
            // caption and the source file is cleared.
            var file = new ExternalFileModel { Url = "http://www4.feedhost.example/p/1.jpg", Name = "Front", SourceFile = "x" };
            var prop = NewProperty(file);

            NewProcessor().DecorateSolexFileUrls(prop);

            Assert.Equal(ImageServer + "/p/1.jpg", file.Url);
            Assert.Equal("Front", file.Caption);
            Assert.Equal("", file.SourceFile);
        }

        [Fact]
        public void JoinFloorplans_JoinsTwoPlansIntoOneGifThatCopyFilesDelivers()
        {
            // Plans of 40x30 and 20x50 are stacked one above the other: the width is the larger
            // one, 40, and the heights add up to 30 + 50 = 80.
            WriteImage("plan1.png", 40, 30);
            WriteImage("plan2.png", 20, 50);
            var prop = NewProperty(
                new ExternalFileModel { FileType = ExternalFileType.FloorPlan, Url = "plan1.png" },
                new ExternalFileModel { FileType = ExternalFileType.FloorPlan, Url = "plan2.png", Index = 1 });
            var processor = NewProcessor();
            processor.DecorateFileUrls(prop);

            processor.JoinFloorplans(prop);
            processor.CopyFiles(prop);

            var joined = Assert.Single(prop.FileList);
            // The joined plan takes the first plan's name, 123_2, with a .gif extension, and it
            // replaces both plan entries.
            Assert.Equal(ImageServer + "/tp/7/3/FLOORPLAN/123_2.gif", joined.Url);
            var copied = Path.Combine(destination, "tp", "7", "3", "FLOORPLAN", "123_2.gif");
            using (var stream = File.OpenRead(copied))
            using (var image = Image.FromStream(stream))
            {
                Assert.Equal(ImageFormat.Gif.Guid, image.RawFormat.Guid);
                Assert.Equal(new Size(40, 80), image.Size);
            }
        }

        [Fact]
        public void JoinFloorplans_KeepsThePlansWhenFewerThanTwoOfTheirFilesExist()
        {
            WriteImage("plan1.png", 40, 30);
            var prop = NewProperty(
                new ExternalFileModel { FileType = ExternalFileType.FloorPlan, Url = "plan1.png" },
                new ExternalFileModel { FileType = ExternalFileType.FloorPlan, Url = "missing.png", Index = 1 });
            var processor = NewProcessor();
            processor.DecorateFileUrls(prop);

            processor.JoinFloorplans(prop);

            // With one of the two plan files missing nothing is joined, and both entries keep
            // their decorated names: Index 0 gives 123_2 and Index 1 gives 123_3.
            Assert.Equal(new[] { ImageServer + "/tp/7/3/FLOORPLAN/123_2.png", ImageServer + "/tp/7/3/FLOORPLAN/123_3.png" },
                prop.FileList.ConvertAll(file => file.Url));
        }

        [Fact]
        public void IsValidPath_AcceptsDriveAndUncPathsOnly()
        {
            Assert.True(ExternalFileProcessor.IsValidPath(@"C:\feeds\a.jpg"));
            Assert.True(ExternalFileProcessor.IsValidPath(@"\\host\share\a.jpg"));
            Assert.False(ExternalFileProcessor.IsValidPath("feeds/a.jpg"));
            // A rooted path still fails when it holds a character such as '?' that a file name
            // cannot contain.
            Assert.False(ExternalFileProcessor.IsValidPath(@"C:\feeds\a?.jpg"));
        }

        [Fact]
        public void ChangeFileExtension_ReplacesFromTheLastDot()
        {
            Assert.Equal("a.b.jpg", ExternalFileProcessor.ChangeFileExtension("a.b.png", ".jpg"));
            // A name with no dot is returned unchanged rather than having the extension appended.
            Assert.Equal("noext", ExternalFileProcessor.ChangeFileExtension("noext", ".jpg"));
        }
    }
}
