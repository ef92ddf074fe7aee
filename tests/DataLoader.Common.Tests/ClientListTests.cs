/*
 * Checks, with no database, that BuildClientList keys clients as firm_branch, lists each feed
 * database type once per client and filters on the action without regard to case.
 */
using System.Collections.Generic;
using DataLoader.Common.DAL;
using DataLoader.Common.Model;
using Xunit;

namespace DataLoader.Common.Tests
{
    public class ClientListTests
    {
        [Fact]
        public void BuildClientList_GroupsByFirmAndBranchWithEachFeedTypeOnce()
        {
            var feed = new List<PropertyImportModel>
            {
                new PropertyImportModel { FirmID = 12, BranchID = 3, DBType = 1, Action = "update" },
                new PropertyImportModel { FirmID = 12, BranchID = 3, DBType = 2, Action = "Update" },
                new PropertyImportModel { FirmID = 12, BranchID = 3, DBType = 1, Action = "update" },
                new PropertyImportModel { FirmID = 12, BranchID = 4, DBType = 1, Action = "delete" },
            };

            // An empty action keeps every row, while UPDATE keeps both the update and Update rows.
            // That leaves only 12_3, since 12_4 has just a delete.
            var all = ClientHelper.BuildClientList(feed, "");
            var updates = ClientHelper.BuildClientList(feed, "UPDATE");

            Assert.Equal(new[] { "12_3", "12_4" }, all.Keys);
            Assert.Equal(new[] { 1, 2 }, all["12_3"].FeedDbtypes);
            Assert.Equal(0, all["12_3"].ClientID);
            Assert.Equal(new[] { "12_3" }, updates.Keys);
        }
    }
}
