/*
 * Checks PropertyImportModel on its own, without a database: how PopulateRooms turns the fixed
 * room size fields into a numbered room list, which fields Equals compares, and how the key fields
 * are validated and printed. Listing() builds one base listing with a time-of-day availability
 * date and a postcode, and each case changes a single field of a fresh copy of it.
 */
using System;
using System.Linq;
using DataLoader.Common.Model;
using Teldalin.Web.Model.DataModels;
using Xunit;

namespace DataLoader.Common.Tests
{
    public class PropertyImportModelTests
    {
        private static PropertyImportModel Listing()
        {
            // AvailDate carries 09:00 so that the Equals tests can move only the time or only the
            // day.
            var prop = new PropertyImportModel { PropID = 5, FirmID = 1, BranchID = 2, PropertyID = 3, SystemID = "a", Price = 1000, AvailDate = new DateTime(2026, 5, 1, 9, 0, 0) };
            prop.Address.Postcode = "AB1 2CD";
            return prop;
        }

        [Fact]
        public void PopulateRooms_NumbersOnlyRoomsWithASizeInFixedOrder()
        {
            // Bedroom 2 has no size and Rec2Imp is empty, so neither becomes a room, and Bedroom 3
            // has a metric size only.
            var prop = new PropertyImportModel { PropID = 9, Bed1Imp = "10'x12'", Bed3Met = "3m x 4m", KitchImp = "8'x9'", Rec2Imp = "" };

            prop.PopulateRooms();

            Assert.Equal(new[] { "Bedroom 1", "Bedroom 3", "Kitchen" }, prop.RoomList.Select(r => r.Name));
            // Indexes run 1, 2, 3 over the rooms that are kept, with no gap where Bedroom 2 is
            // missing.
            Assert.Equal(new[] { 1, 2, 3 }, prop.RoomList.Select(r => r.Index));
            Assert.Equal("", prop.RoomList[1].ImperialSize);
            Assert.Equal("3m x 4m", prop.RoomList[1].MetricSize);
            Assert.All(prop.RoomList, r => Assert.Equal(9, r.PropID));
        }

        [Fact]
        public void Equals_IgnoresTimeOfAvailDateButNotItsDayOrOtherFields()
        {
            var stored = Listing();

            var sameDay = Listing();
            // Moving the time from 09:00 to 14:00 keeps the same day, so the listings still
            // compare equal.
            sameDay.AvailDate = sameDay.AvailDate.Value.AddHours(5);
            Assert.True(stored.Equals(sameDay));

            var nextDay = Listing();
            nextDay.AvailDate = nextDay.AvailDate.Value.AddDays(1);
            Assert.False(stored.Equals(nextDay));

            var noDate = Listing();
            // A missing date never equals a set one, even though the time of day is ignored.
            noDate.AvailDate = null;
            Assert.False(stored.Equals(noDate));

            var newPrice = Listing();
            newPrice.Price = 1100;
            Assert.False(stored.Equals(newPrice));

            var moved = Listing();
            moved.Address.Postcode = "ZZ9 9ZZ";
            Assert.False(stored.Equals(moved));
        }

        [Fact]
        public void Equals_ComparesCoordinatesOnlyForAPermanentGeocode()
        {
            var stored = Listing();
            stored.Longitude = -0.1f;
            stored.Latitude = 51.5f;
            var feed = Listing();
            feed.Longitude = -0.2f;
            feed.Latitude = 51.5f;

            // The longitudes differ by 0.1, and the listings only stop comparing equal once the
            // compared listing has PermanentGeocode set.
            Assert.True(stored.Equals(feed));
            feed.PermanentGeocode = true;
            Assert.False(stored.Equals(feed));
        }

        [Fact]
        public void Equals_AcceptsTheRmSubclassButNoOtherType()
        {
            var rm = new RMPropertyImportModel { PropID = 5, FirmID = 1, BranchID = 2, PropertyID = 3, SystemID = "a", Price = 1000, AvailDate = new DateTime(2026, 5, 1) };
            rm.Address.Postcode = "AB1 2CD";

            // The RM listing's date is at midnight, so this also confirms that only the day of the
            // two AvailDate values is compared.
            Assert.True(Listing().Equals(rm));
            Assert.False(Listing().Equals(new PropertyModel()));
            Assert.False(Listing().Equals(null));
        }

        [Fact]
        public void AllKeyFieldsAreValid_NeedsPositiveKeysAndOneLetterSystemId()
        {
            Assert.True(Listing().AllKeyFieldsAreValid());

            var longSystem = Listing();
            longSystem.SystemID = "ab";
            Assert.False(longSystem.AllKeyFieldsAreValid());

            var noFirm = Listing();
            noFirm.FirmID = 0;
            Assert.False(noFirm.AllKeyFieldsAreValid());
        }

        [Fact]
        public void KeyFieldsToString_ShowsTheKeysAndANullSystemId()
        {
            var prop = Listing();
            // The lower-case system id prints upper-cased; the property id label has no colon and
            // the text ends in a space.
            Assert.Equal("FirmId: 1 BranchId: 2 PropertyId 3 SystemId: A ", prop.KeyFieldsToString());

            prop.SystemID = null;
            Assert.EndsWith("SystemId: null ", prop.KeyFieldsToString());
        }
    }
}
