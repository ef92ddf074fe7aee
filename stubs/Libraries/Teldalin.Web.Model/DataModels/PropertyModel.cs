// Stand-in for the outside library Teldalin.Web.Model: the plain listing model that the feed
// models extend. Strings start empty, lists empty, Address as an empty address.
using System;
using System.Collections.Generic;

namespace Teldalin.Web.Model.DataModels
{
    public class PropertyModel
    {
        public int PropID { get; set; }
        public int ClientID { get; set; }
        public int FirmID { get; set; }
        public short BranchID { get; set; }
        public int PropertyID { get; set; }
        public string SystemID { get; set; } = "";
        public byte DBType { get; set; }
        public AddressModel Address { get; set; } = new AddressModel();
        public string AgentLocation { get; set; } = "";
        public string DisplayAddress { get; set; } = "";
        public int Price { get; set; }
        public int PCMPrice { get; set; }
        public int PricePerAnnum { get; set; }
        public int PriceQuarterly { get; set; }
        public decimal? PricePerUnit { get; set; }
        public RentalFrequency? LetFrequency { get; set; }
        public string Status { get; set; } = "";
        public byte StatusValue { get; set; }
        public string Qualifier { get; set; } = "";
        public string CommercialRent { get; set; } = "";
        public string Premium { get; set; } = "";
        public string ServiceCharge { get; set; } = "";
        public string RatesValue { get; set; } = "";
        public string PropertyType { get; set; } = "";
        public string PropertyType2 { get; set; } = "";
        public short Bedrooms { get; set; }
        public short Receptions { get; set; }
        public byte Bathrooms { get; set; }
        public int MinMetricArea { get; set; }
        public int MetricArea { get; set; }
        public int MinImperialArea { get; set; }
        public int ImperialArea { get; set; }
        public string Description { get; set; } = "";
        public string Bullet1 { get; set; } = "";
        public string Bullet2 { get; set; } = "";
        public string Bullet3 { get; set; } = "";
        public string Bullet4 { get; set; } = "";
        public string Bullet5 { get; set; } = "";
        public string Bullet6 { get; set; } = "";
        public string Bullet7 { get; set; } = "";
        public string Bullet8 { get; set; } = "";
        public string Bullet9 { get; set; } = "";
        public string Bullet10 { get; set; } = "";
        public short Location { get; set; }
        public bool ShowPrice { get; set; }
        public int RMType { get; set; }
        public byte RMQualifier { get; set; }
        public byte EECurrent { get; set; }
        public byte EEPotential { get; set; }
        public byte EICurrent { get; set; }
        public byte EIPotential { get; set; }
        public RentalFurnished Furnished { get; set; }
        public string ImageFileName1 { get; set; } = "";
        public string DetailSheet { get; set; } = "";
        public string InetRef { get; set; } = "";
        public string SolexWebCode { get; set; } = "";
        public string Userfield1 { get; set; } = "";
        public int Userfield2 { get; set; }
        public int LetBond { get; set; }
        public RentalType LetType { get; set; }
        public string RentalFees { get; set; } = "";
        public string AvailableDate { get; set; } = "";
        public DateTime? SoldDate { get; set; }
        public DateTime? LeaseEnd { get; set; }
        public DateTime? Instructed { get; set; }
        public int? SoldPrice { get; set; }
        public bool? Garden { get; set; }
        public bool? Parking { get; set; }
        public string GroundRent { get; set; } = "";
        public string LonResCommission { get; set; } = "";
        public decimal? MinHectares { get; set; }
        public decimal? Hectares { get; set; }
        public decimal? MinAcres { get; set; }
        public decimal? Acres { get; set; }
        public AreaUnit? AreaUnit { get; set; }
        public decimal? LandArea { get; set; }
        public AreaUnit? LandAreaUnit { get; set; }
        public bool BusinessForSale { get; set; }
        public string CommClass1 { get; set; } = "";
        public string CommClass2 { get; set; } = "";
        public string CommClass3 { get; set; } = "";
        public string CommClass4 { get; set; } = "";
        public string CommClass5 { get; set; } = "";
        public string CommClass6 { get; set; } = "";
        public CommercialTransaction CommercialTransaction { get; set; }
        public bool? NewBuild { get; set; }
        public float? Longitude { get; set; }
        public float? Latitude { get; set; }
        public bool PermanentGeocode { get; set; }
        public StreetViewPov StreetView { get; set; }
        public List<RoomModel> RoomList { get; set; } = new List<RoomModel>();

        // Fields, not properties: they are converted in place through ref.
        public int Easting;
        public int Northing;
    }

    public class AddressModel
    {
        public string Address1 { get; set; } = "";
        public string Street { get; set; } = "";
        public string Locality { get; set; } = "";
        public string Town { get; set; } = "";
        public string County { get; set; } = "";
        public string Postcode { get; set; } = "";
    }
}
