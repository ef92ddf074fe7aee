// Stand-in for the outside library Teldalin.Web.Model: one row of the DbTypes table.
namespace Teldalin.Web.Model.DataModels
{
    public class DBTypeModel
    {
        public DBTypeModel(byte dbType, string category, int region, PropertySalesCategory salesCategory, string baseCurrency, bool postcodes)
        {
            DBType = dbType;
            Category = category;
            Region = region;
            SalesCategory = salesCategory;
            BaseCurrency = baseCurrency;
            Postcodes = postcodes;
        }

        public byte DBType { get; private set; }
        public string Category { get; private set; }
        public int Region { get; private set; }
        public PropertySalesCategory SalesCategory { get; private set; }
        public string BaseCurrency { get; private set; }
        public bool Postcodes { get; private set; }
    }
}
