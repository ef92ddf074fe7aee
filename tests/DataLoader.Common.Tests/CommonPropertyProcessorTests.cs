/*
 * Unit tests, with no database, for static helpers of CommonPropertyProcessor: rental price
 * derivation, the shift of one-based media indexes to zero-based, and the French department remap.
 */
using System.Collections.Generic;
using DataLoader.Common.BLL;
using DataLoader.Common.Model;
using Teldalin.Web.Model;
using Teldalin.Web.Model.DataModels;
using Xunit;

namespace DataLoader.Common.Tests
{
    public class CommonPropertyProcessorTests
    {
        /// <summary>
        /// The expected values agree through the annual figure. Weekly 100 gives 5200 a year, 1300
        /// a quarter and 433 a month (5200/12 = 433.3). Monthly 1000 gives 12000 a year and 230 a
        /// week, since 12000/52 = 230.8 is cut down, not rounded. Price itself ends as the weekly
        /// figure.
        /// </summary>
        [Theory]
        [InlineData(RentalFrequency.WeeklyRent, 100, 100, 433, 5200, 1300)]
        [InlineData(RentalFrequency.MonthlyRent, 1000, 230, 1000, 12000, 3000)]
        [InlineData(RentalFrequency.QuarterlyRent, 3000, 230, 1000, 12000, 3000)]
        [InlineData(RentalFrequency.AnnualRent, 5200, 100, 433, 5200, 1300)]
        public void SetRentalPrices_DerivesEveryPeriodFromTheFeedFrequency(RentalFrequency frequency, int price,
            int weekly, int monthly, int annual, int quarterly)
        {
            var prop = new PropertyImportModel { Price = price, LetFrequency = frequency };

            CommonPropertyProcessor.SetRentalPrices(prop);

            Assert.Equal(new[] { weekly, monthly, annual, quarterly },
                new[] { prop.Price, prop.PCMPrice, prop.PricePerAnnum, prop.PriceQuarterly });
        }

        /// <summary>
        /// With LetFrequency left at its default, the price stays as it is and no monthly figure is
        /// set.
        /// </summary>
        [Fact]
        public void SetRentalPrices_LeavesSalesPricesAlone()
        {
            var prop = new PropertyImportModel { Price = 250000 };

            CommonPropertyProcessor.SetRentalPrices(prop);

            Assert.Equal(250000, prop.Price);
            Assert.Equal(0, prop.PCMPrice);
        }

        /// <summary>
        /// The first call turns indexes 1 and 2 into 0 and 1, shifts FileRef 2 to 1 and leaves a
        /// null FileRef null. Once the list starts at 0, a second call returns false and changes
        /// nothing.
        /// </summary>
        [Fact]
        public void ForceZeroBasedIndex_ShiftsFilesAndRoomFileRefsOnlyWhenOneBased()
        {
            var prop = new PropertyImportModel
            {
                FileList = new List<ExternalFileModel> { new ExternalFileModel { Index = 1 }, new ExternalFileModel { Index = 2 } },
                RoomList = new List<RoomModel> { new RoomModel { FileRef = 2 }, new RoomModel() }
            };

            Assert.True(CommonPropertyProcessor.ForceZeroBasedIndex(prop));
            Assert.Equal(new[] { 0, 1 }, prop.FileList.ConvertAll(f => f.Index));
            Assert.Equal(1, prop.RoomList[0].FileRef);
            Assert.Null(prop.RoomList[1].FileRef);

            Assert.False(CommonPropertyProcessor.ForceZeroBasedIndex(prop));
            Assert.Equal(0, prop.FileList[0].Index);
        }

        /// <summary>
        /// 2A and 95 both give 20, 13 keeps its number, and 2B or text that is not a number gives
        /// 0.
        /// </summary>
        [Theory]
        [InlineData("2A", 20)]
        [InlineData("2B", 0)]
        [InlineData("01", 71)]
        [InlineData("95", 20)]
        [InlineData("13", 13)]
        [InlineData("nord", 0)]
        public void ReMapFrenchDepartments_MapsFeedNumbersToOurs(string value, int expected)
        {
            Assert.Equal(expected, CommonPropertyProcessor.ReMapFrenchDepartments(value));
        }
    }
}
