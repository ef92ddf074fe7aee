/*
 * Adds import-only data to the inherited property model: feed identifiers, options for updating
 * files and rooms, and imperial and metric size text for up to eight bedrooms, six receptions and
 * a kitchen. PopulateRooms turns the non-empty size pairs into RoomModel entries on the inherited
 * RoomList, numbering only the rooms it adds. Equals compares two records field by field and stops
 * at the first difference. It compares most values exactly, dates to the minute or to the day, and
 * coordinates as rounded strings. The key-field helpers check and format the identifiers that
 * locate a property.
 */
using System;
using System.Collections.Generic;
using Teldalin.Web.Model;
using Teldalin.Web.Model.DataModels;

namespace DataLoader.Common.Model
{
    public class PropertyImportModel : PropertyModel
    {
        public enum Files
        {
            All = 0,
            OnlyTours = 1,
            None = 2
        }

        public enum Rooms
        {
            All = 0,
            None = 1
        }

        /// <summary>
        /// new Files() and new Rooms() give the zero member of each enum, so both update options
        /// start as All until a caller sets them.
        /// </summary>
        private Files updateFiles = new Files();
        private Rooms updateRooms = new Rooms();

        /// <summary>
        /// Action, FeedPropertyID and Currency start as empty strings rather than null; of the
        /// three, only FeedPropertyID takes part in Equals.
        /// </summary>
        private string pAction = "";
        private string propIdOrg = "";
        private string pCurrency = "";
        /// <summary>
        /// FileList starts as an empty list; its setter replaces the instance, so a caller can also
        /// set it to null.
        /// </summary>
        private List<ExternalFileModel> files = new List<ExternalFileModel>();

        public List<ExternalFileModel> FileList
        {
            get { return files; }
            set { files = value; }
        }

        public string Action
        {
            get { return pAction; }
            set { pAction = value; }
        }

        public string FeedPropertyID
        {
            get { return propIdOrg; }
            set { propIdOrg = value; }
        }

        public String Currency
        {
            get { return pCurrency; }
            set { pCurrency = value; }
        }

        public Files UpdateFiles
        {
            get { return updateFiles; }
            set { updateFiles = value; }
        }

        public Rooms UpdateRooms
        {
            get { return updateRooms; }
            set { updateRooms = value; }
        }

        public string SolexPropertyCode { get; set; }    

        /// <summary>
        /// Each ...Imp string pairs with the ...Met property of the same room below, and
        /// PopulateRooms reads them as one pair per room. None of these size strings are compared
        /// in Equals.
        /// </summary>
        public string Bed1Imp { get; set; }
        public string Bed2Imp { get; set; }
        public string Bed3Imp { get; set; }
        public string Bed4Imp { get; set; }
        public string Bed5Imp { get; set; }
        public string Bed6Imp { get; set; }
        public string Bed7Imp { get; set; }
        public string Bed8Imp { get; set; }
        public string Rec1Imp { get; set; }
        public string Rec2Imp { get; set; }
        public string Rec3Imp { get; set; }
        public string Rec4Imp { get; set; }
        public string Rec5Imp { get; set; }
        public string Rec6Imp { get; set; }
        public string KitchImp { get; set; }

        public string Bed1Met { get; set; }
        public string Bed2Met { get; set; }
        public string Bed3Met { get; set; }
        public string Bed4Met { get; set; }
        public string Bed5Met { get; set; }
        public string Bed6Met { get; set; }
        public string Bed7Met { get; set; }
        public string Bed8Met { get; set; }
        public string Rec1Met { get; set; }
        public string Rec2Met { get; set; }
        public string Rec3Met { get; set; }
        public string Rec4Met { get; set; }
        public string Rec5Met { get; set; }
        public string Rec6Met { get; set; }
        public string KitchMet { get; set; }

        /// <summary>
        /// AvailDate is compared in Equals by calendar date only, and Class is compared as text;
        /// Software has no part in Equals.
        /// </summary>
        public DateTime? AvailDate = null;        
        public string Class = "";
        public byte Software = 1;

        /// <summary>
        /// PropLocn2 and PropLocn3 are compared in Equals; PortalExclusionList and Exclusive are
        /// not.
        /// </summary>
        public Guid[] PortalExclusionList { get; set; }
        public int PropLocn2;
        public int PropLocn3;
        public bool Exclusive;              

        /// <summary>
        /// Checks each room in a fixed order (bedrooms 1 to 8, receptions 1 to 6, then the kitchen)
        /// and adds a room when either of its two size strings is non-empty. Example: if only
        /// Bed1Imp, Bed3Met and KitchImp are set, "Bedroom 1" gets index 1, "Bedroom 3" gets index
        /// 2 and "Kitchen" gets index 3.
        /// </summary>
        public void PopulateRooms()
        {
            // The index goes up only when a room is added, so indexes stay consecutive from 1 even
            // when rooms in the middle have no sizes.
            int index = 1;
            if (!string.IsNullOrEmpty(this.Bed1Imp) || !string.IsNullOrEmpty(this.Bed1Met))
            {
                this.PopulateRoom("Bedroom 1", index++, Bed1Imp, Bed1Met);
            }
            if (!string.IsNullOrEmpty(this.Bed2Imp) || !string.IsNullOrEmpty(this.Bed2Met))
            {
                this.PopulateRoom("Bedroom 2", index++, Bed2Imp, Bed2Met);
            }
            if (!string.IsNullOrEmpty(this.Bed3Imp) || !string.IsNullOrEmpty(this.Bed3Met))
            {
                this.PopulateRoom("Bedroom 3", index++, Bed3Imp, Bed3Met);
            }
            if (!string.IsNullOrEmpty(this.Bed4Imp) || !string.IsNullOrEmpty(this.Bed4Met))
            {
                this.PopulateRoom("Bedroom 4", index++, Bed4Imp, Bed4Met);
            }
            if (!string.IsNullOrEmpty(this.Bed5Imp) || !string.IsNullOrEmpty(this.Bed5Met))
            {
                this.PopulateRoom("Bedroom 5", index++, Bed5Imp, Bed5Met);
            }
            if (!string.IsNullOrEmpty(this.Bed6Imp) || !string.IsNullOrEmpty(this.Bed6Met))
            {
                this.PopulateRoom("Bedroom 6", index++, Bed6Imp, Bed6Met);
            }
            if (!string.IsNullOrEmpty(this.Bed7Imp) || !string.IsNullOrEmpty(this.Bed7Met))
            {
                this.PopulateRoom("Bedroom 7", index++, Bed7Imp, Bed7Met);
            }
            if (!string.IsNullOrEmpty(this.Bed8Imp) || !string.IsNullOrEmpty(this.Bed8Met))
            {
                this.PopulateRoom("Bedroom 8", index++, Bed8Imp, Bed8Met);
            }
            if (!string.IsNullOrEmpty(this.Rec1Imp) || !string.IsNullOrEmpty(this.Rec1Met))
            {
                this.PopulateRoom("Reception 1", index++, Rec1Imp, Rec1Met);
            }
            if (!string.IsNullOrEmpty(this.Rec2Imp) || !string.IsNullOrEmpty(this.Rec2Met))
            {
                this.PopulateRoom("Reception 2", index++, Rec2Imp, Rec2Met);
            }
            if (!string.IsNullOrEmpty(this.Rec3Imp) || !string.IsNullOrEmpty(this.Rec3Met))
            {
                this.PopulateRoom("Reception 3", index++, Rec3Imp, Rec3Met);
            }
            if (!string.IsNullOrEmpty(this.Rec4Imp) || !string.IsNullOrEmpty(this.Rec4Met))
            {
                this.PopulateRoom("Reception 4", index++, Rec4Imp, Rec4Met);
            }
            if (!string.IsNullOrEmpty(this.Rec5Imp) || !string.IsNullOrEmpty(this.Rec5Met))
            {
                this.PopulateRoom("Reception 5", index++, Rec5Imp, Rec5Met);
            }
            if (!string.IsNullOrEmpty(this.Rec6Imp) || !string.IsNullOrEmpty(this.Rec6Met))
            {
                this.PopulateRoom("Reception 6", index++, Rec6Imp, Rec6Met);
            }
            if (!string.IsNullOrEmpty(this.KitchImp) || !string.IsNullOrEmpty(this.KitchMet))
            {
                this.PopulateRoom("Kitchen", index++, KitchImp, KitchMet);
            }           
        }

        /// <summary>
        /// Builds one RoomModel with the given name and index and adds it to the inherited
        /// RoomList. Type is always set to 0 here.
        /// </summary>
        private void PopulateRoom(string roomName, int roomIndex, string impSize, string metSize)
        {
            // Repeats the caller's emptiness test, so a direct call with both sizes null or empty
            // adds nothing.
            if (!string.IsNullOrEmpty(impSize) || !string.IsNullOrEmpty(metSize))
            {
                var room = new RoomModel();

                room.Index = roomIndex;
                // PropID is copied when the room is built, so it must be set on this model before
                // PopulateRooms runs for the rooms to carry it.
                room.PropID = this.PropID;
                // A null size becomes an empty string, so a room with only a metric size still has
                // a non-null ImperialSize, and the reverse.
                room.ImperialSize = impSize ?? "";
                room.MetricSize = metSize ?? "";
                room.Name = roomName;
                room.Type = 0;

                // RoomList is not cleared here, so calling PopulateRooms again adds each room a
                // second time.
                this.RoomList.Add(room);
            }
        }

        /// <summary>
        /// Returns false for null. It also returns false when obj's runtime type differs from this
        /// one, unless obj's full type name is exactly that of the RM subclass.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            //RM subclass allowed to be compared child class
            if (obj.GetType().ToString() != "DataLoader.Common.Model.RMPropertyImportModel" && this.GetType() != obj.GetType())
            {
                return false;
            }

            // A PropertyImportModel compared against an RMPropertyImportModel passes the type
            // check above, but the reverse call fails it, because only the argument's type name is
            // tested. The name match is on the full namespace-qualified string, so moving or
            // renaming the subclass changes which comparisons pass.
            PropertyImportModel propTest = (PropertyImportModel)obj;

            // Each check below returns false at the first field that differs; the method returns
            // true only if none of them do.
            if (propTest.PropID != PropID)
            {
                return false;
            }

            // Both objects need a non-null Address, since its members are read with no null check.
            if (propTest.Address.Address1 != Address.Address1)
            {
                return false;
            }
            if (propTest.Address.Street != Address.Street)
            {
                return false;
            }
            if (propTest.Address.Locality != Address.Locality)
            {
                return false;
            }
            if (propTest.Address.Town != Address.Town)
            {
                return false;
            }
            if (propTest.Address.County != Address.County)
            {
                return false;
            }
            if (propTest.Address.Postcode != Address.Postcode)
            {
                return false;
            }

            if (propTest.AgentLocation != AgentLocation)
            {
                return false;
            }
            if (propTest.Price != Price)
            {
                return false;
            }
            if (propTest.PCMPrice != PCMPrice)
            {
                return false;
            }
            if (propTest.Status != Status)
            {
                return false;
            }
            if (propTest.StatusValue != StatusValue)
            {
                return false;
            }
            if (propTest.Qualifier != Qualifier)
            {
                return false;
            }
            if (propTest.CommercialRent != CommercialRent)
            {
                return false;
            }
            if (propTest.Premium != Premium)
            {
                return false;
            }
            if (propTest.ServiceCharge != ServiceCharge)
            {
                return false;
            }
            if (propTest.RatesValue != RatesValue)
            {
                return false;
            }
            if (propTest.PropertyType != PropertyType)
            {
                return false;
            }
            if (propTest.PropertyType2 != this.PropertyType2)
            {
                return false;
            }
            if (propTest.Bedrooms != Bedrooms)
            {
                return false;
            }
            if (propTest.Receptions != Receptions)
            {
                return false;
            }
            if (propTest.MinMetricArea != MinMetricArea)
            {
                return false;
            }
            if (propTest.MetricArea != MetricArea)
            {
                return false;
            }
            if (propTest.ImperialArea != ImperialArea)
            {
                return false;
            }
            if (propTest.MinImperialArea != MinImperialArea)
            {
                return false;
            }
            if (propTest.Description != Description)
            {
                return false;
            }
            if (propTest.Bullet1 != this.Bullet1)
            {
                return false;
            }
            if (propTest.Bullet2 != this.Bullet2)
            {
                return false;
            }
            if (propTest.Bullet3 != this.Bullet3)
            {
                return false;
            }
            if (propTest.Bullet4 != this.Bullet4)
            {
                return false;
            }
            if (propTest.Bullet5 != this.Bullet5)
            {
                return false;
            }
            if (propTest.Bullet6 != this.Bullet6)
            {
                return false;
            }
            if (propTest.Bullet7 != this.Bullet7)
            {
                return false;
            }
            if (propTest.Bullet8 != this.Bullet8)
            {
                return false;
            }
            if (propTest.Bullet9 != this.Bullet9)
            {
                return false;
            }
            if (propTest.Bullet10 != this.Bullet10)
            {
                return false;
            }
            if (propTest.Location != Location)
            {
                return false;
            }
            if (propTest.PropLocn2 != PropLocn2)
            {
                return false;
            }
            if (propTest.PropLocn3 != PropLocn3)
            {
                return false;
            }
            if (propTest.ShowPrice != ShowPrice)
            {
                return false;
            }
            if (propTest.RMType != RMType)
            {
                return false;
            }
            if (propTest.RMQualifier != RMQualifier)
            {
                return false;
            }
            if (propTest.EEPotential != EEPotential)
            {
                return false;
            }
            if (propTest.EECurrent != EECurrent)
            {
                return false;
            }
            if (propTest.EIPotential != EIPotential)
            {
                return false;
            }
            if (propTest.EICurrent != EICurrent)
            {
                return false;
            }
            if (propTest.Furnished != Furnished)
            {
                return false;
            }
            if (propTest.ImageFileName1 != ImageFileName1)
            {
                return false;
            }
            if (propTest.Class != Class)
            {
                return false;
            }
            if (propTest.DetailSheet != DetailSheet)
            {
                return false;
            }
            if (propTest.FeedPropertyID != FeedPropertyID)
            {
                return false;
            }
            if (propTest.DisplayAddress != DisplayAddress)
            {
                return false;
            }
            if (propTest.Bathrooms != this.Bathrooms)
            {
                return false;
            }
            if (propTest.Userfield1 != this.Userfield1)
            {
                return false;
            }
            if (propTest.Userfield2 != this.Userfield2)
            {
                return false;
            }
            if (propTest.InetRef != InetRef)
            {
                return false;
            }
            if (propTest.LetBond != this.LetBond)
            {
                return false;
            }
            if (propTest.LetType != this.LetType)
            {
                return false;
            }
            if (propTest.SoldDate != this.SoldDate)
            {
                return false;
            }
            if (propTest.LeaseEnd != this.LeaseEnd)
            {
                return false;
            }
            // Instructed values that differ only in seconds or milliseconds count as equal.
            if (!IsSmallDateTimeEqual(propTest.Instructed, this.Instructed))
            {
                return false;
            }
            if (propTest.SoldPrice != this.SoldPrice)
            {
                return false;
            }
            if (propTest.Garden != this.Garden)
            {
                return false;
            }
            if (propTest.Parking != this.Parking)
            {
                return false;
            }
            if (propTest.GroundRent != this.GroundRent)
            {
                return false;
            }
            if (propTest.LonResCommission != this.LonResCommission)
            {
                return false;
            }
            if (propTest.DBType != DBType)
            {
                return false;
            }
            // These three checks treat two null AvailDates as equal and one null as unequal. When
            // both are set, only the date part is compared, so two times on the same day match.
            if (propTest.AvailDate.HasValue && !this.AvailDate.HasValue)
            {
                return false;
            }
            if (!propTest.AvailDate.HasValue && this.AvailDate.HasValue)
            {
                return false;
            }
            if (propTest.AvailDate.HasValue && this.AvailDate.HasValue)
            {
                if (propTest.AvailDate.Value.Date != this.AvailDate.Value.Date)
                {
                    return false;
                }
            }
            if (propTest.Hectares != this.Hectares)
            {
                return false;
            }
            if (propTest.MinHectares != this.MinHectares)
            {
                return false;
            }
            if (propTest.MinAcres != this.MinAcres)
            {
                return false;
            }
            if (propTest.Acres != this.Acres)
            {
                return false;
            }
            if (propTest.AreaUnit != this.AreaUnit)
            {
                return false;
            }
            if (propTest.BusinessForSale != this.BusinessForSale)
            {
                return false;
            }
            if (propTest.CommClass1 != this.CommClass1)
            {
                return false;
            }
            if (propTest.CommClass2 != this.CommClass2)
            {
                return false;
            }
            if (propTest.CommClass3 != this.CommClass3)
            {
                return false;
            }
            if (propTest.CommClass4 != this.CommClass4)
            {
                return false;
            }
            if (propTest.CommClass5 != this.CommClass5)
            {
                return false;
            }
            if (propTest.CommClass6 != this.CommClass6)
            {
                return false;
            }
            if (propTest.PricePerAnnum != this.PricePerAnnum)
            {
                return false;
            }
            if (propTest.PriceQuarterly != this.PriceQuarterly)
            {
                return false;
            }
            if (propTest.CommercialTransaction != this.CommercialTransaction)
            {
                return false;
            }
            if (propTest.PricePerUnit != this.PricePerUnit)
            {
                return false;
            }
            if (propTest.LetFrequency != this.LetFrequency)
            {
                return false;
            }
            if (propTest.RentalFees != this.RentalFees)
            {
                return false;
            }

            // Coordinates are compared only when the other object has PermanentGeocode set and
            // this object has a Longitude; otherwise differences in Longitude and Latitude are
            // ignored. Latitude is compared under the same condition, without a separate check on
            // this object's Latitude.
            if (propTest.PermanentGeocode && this.Longitude.HasValue)
            {
                if (!IsFloatRoughlyEqual(propTest.Longitude, this.Longitude, 6)
                    || !IsFloatRoughlyEqual(propTest.Latitude, this.Latitude, 6))
                {
                    return false;
                }
            }
            
            // A StreetView on the other object must equal this object's StreetView through its own
            // Equals. When the other object's StreetView is null, neither check runs, so this
            // object may have a StreetView and still pass.
            if (propTest.StreetView != null && !propTest.StreetView.Equals(this.StreetView))
            {
                return false;
            }
            if (this.StreetView != null && propTest.StreetView != null && !this.StreetView.Equals(propTest.StreetView))
            {
                return false;
            }
            if (propTest.LandArea != this.LandArea)
            {
                return false;
            }
            if (propTest.LandAreaUnit != this.LandAreaUnit)
            {
                return false;
            }
            if (propTest.NewBuild != this.NewBuild)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Compares two nullable floats as text after rounding to the given places and cutting each
        /// string just before index dot + places. That keeps places - 1 decimal digits. Example
        /// with 6: 51.5074123 rounds to 51.507412, the dot is at index 2, and the first 8
        /// characters "51.50741" are compared.
        /// </summary>
        private bool IsFloatRoughlyEqual(float? val1, float? val2, int places)
        {
            if (val1.HasValue != val2.HasValue)
                return false;

            // After the check above, both values are either set or both null. Two nulls count as
            // equal.
            if (!val1.HasValue || !val2.HasValue)
                return true;

            // ToString uses the current culture. If that culture does not write '.' as the decimal
            // separator, IndexOf finds nothing, no cut is made, and the full rounded strings are
            // compared.
            string val1Str = Math.Round(val1.Value, places).ToString();
            int val1Dot = val1Str.IndexOf('.');
            if (val1Dot >= 0)
                val1Str = val1Str.Substring(0, Math.Min(val1Str.Length, val1Dot + places));

            string val2Str = Math.Round(val2.Value, places).ToString();
            int val2Dot = val2Str.IndexOf('.');
            if (val2Dot >= 0)
                val2Str = val2Str.Substring(0, Math.Min(val2Str.Length, val2Dot + places));
            return val1Str.Equals(val2Str);
        }

        /// <summary>
        /// Compares two nullable DateTimes to the minute. Two nulls are equal, a single null is
        /// unequal, and otherwise seconds and milliseconds are dropped before comparing.
        /// </summary>
        public bool IsSmallDateTimeEqual(DateTime? a, DateTime? b)
        {
            DateTime firstDt;
            DateTime secondDt;
            if (a == null && b == null)
                return true;

            if (a == null != (b == null))
                return false;

            // Seconds are truncated, not rounded. For example, 10:15:59 and 10:15:02 are equal,
            // but 10:15:59 and 10:16:00 are not.
            firstDt = new DateTime(a.Value.Year, a.Value.Month, a.Value.Day, a.Value.Hour, a.Value.Minute, 0);
            secondDt = new DateTime(b.Value.Year, b.Value.Month, b.Value.Day, b.Value.Hour, b.Value.Minute, 0);
            return firstDt == secondDt;
        }

        /// <summary>
        /// A key is valid only when FirmID, BranchID and PropertyID are all above zero and SystemID
        /// is exactly one character long.
        /// </summary>
        public bool AllKeyFieldsAreValid()
        {
            bool isValid = false;
            // IsNullOrEmpty is tested before Length, and && stops at the first false test, so a
            // null SystemID returns false instead of throwing.
            if (FirmID > 0 && BranchID > 0 && !String.IsNullOrEmpty(SystemID) && SystemID.Length == 1 && PropertyID > 0)
            {
                isValid = true;
            }
            return isValid;
        }

        /// <summary>
        /// Formats the key fields for logging, with SystemID in upper case or the text "null" when
        /// it is null. Example: FirmID 3, BranchID 7, PropertyID 120 and SystemID "r" give "FirmId:
        /// 3 BranchId: 7 PropertyId 120 SystemId: R " with a trailing space.
        /// </summary>
        public string KeyFieldsToString()
        {
            var res = string.Format("FirmId: {0} BranchId: {1} PropertyId {2} SystemId: {3} ", 
                FirmID,BranchID, PropertyID, SystemID != null ? SystemID.ToUpper() : "null");
            return res;
        }

    }
}
