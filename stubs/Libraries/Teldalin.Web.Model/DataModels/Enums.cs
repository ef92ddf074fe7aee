// Stand-in for the outside library Teldalin.Web.Model: the enums the listing models use. Only the
// members that the callers name are listed; the others are stored and read as their numbers.
namespace Teldalin.Web.Model.DataModels
{
    public enum ExternalFileType
    {
        EstateAgentImage,
        FloorPlan,
        DetailSheet,
        Vtour,
        EpcFile,
        HipsFile,
        Virtual360
    }

    public enum RentalFrequency
    {
        WeeklyRent,
        MonthlyRent,
        QuarterlyRent,
        AnnualRent
    }

    public enum RentalFurnished
    {
    }

    public enum RentalType
    {
    }

    public enum AreaUnit
    {
    }

    public enum PropertySalesCategory
    {
    }

    public enum CommercialTransaction
    {
    }
}
