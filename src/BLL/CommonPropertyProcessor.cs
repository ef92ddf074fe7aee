/*
 * Static helpers that normalise one imported property record in place. SetRentalPrices takes the
 * price in the record's let frequency and derives weekly, per-month, quarterly and annual figures.
 * ForceZeroBasedIndex shifts one-based file numbering to zero-based and moves room file references
 * with it. PopulatePropertyAddress looks the postcode up and fills a blank street or town.
 * ReMapFrenchDepartments turns a code string into an integer through a fixed table. The methods
 * share no state and can be called in any order.
 */
using System;
using System.Collections.Generic;
using DataLoader.Common.Model;
using GmgPsg.PostcodeDb;
using Telderix.Applications.Common;
using Teldalin.Web.Model.DataModels;
using Teldalin.Web.Model;

namespace DataLoader.Common.BLL
{
    public static class CommonPropertyProcessor
    {
        /// <summary>
        /// Decorates rental prices
        /// </summary>
        /// <param name="prop"></param>
        public static void SetRentalPrices(PropertyImportModel prop)
        {
            // The input price is captured before any field is written, because the monthly,
            // quarterly and annual branches overwrite prop.Price; every derived figure comes from
            // this copy.
            int price = prop.Price;
            // All results use integer arithmetic and truncate, with multiplication done before
            // division. A weekly 100 gives per-month 5200/12 = 433, annual 5200 and quarterly
            // 1300. A frequency not listed leaves every price field unchanged.
            switch (prop.LetFrequency)
            {
                case RentalFrequency.WeeklyRent:
                    prop.Price = price;
                    prop.PCMPrice = price * 52 / 12;
                    prop.PricePerAnnum = price * 52;
                    prop.PriceQuarterly = price * 52 / 4;
                    break;
                case RentalFrequency.MonthlyRent:
                    prop.PCMPrice = price;
                    // Price becomes the weekly figure. A monthly 1000 gives weekly 12000/52 = 230
                    // (230.77 truncated), annual 12000 and quarterly 3000.
                    prop.Price = price * 12 / 52;
                    prop.PricePerAnnum = price * 12;
                    prop.PriceQuarterly = price * 12 / 4;
                    break;
                // A quarterly 1300 gives per-month 5200/12 = 433, weekly 5200/52 = 100 and annual
                // 5200.
                case RentalFrequency.QuarterlyRent:
                    prop.PCMPrice = price * 4 / 12;
                    prop.Price = price * 4 / 52;
                    prop.PricePerAnnum = price * 4;
                    prop.PriceQuarterly = price;
                    break;
                // Only division happens here, so each figure loses its remainder. An annual 5000
                // gives per-month 416, weekly 96 and quarterly 1250.
                case RentalFrequency.AnnualRent:
                    prop.PCMPrice =  price / 12;
                    prop.Price = price / 52;
                    prop.PricePerAnnum = price;
                    prop.PriceQuarterly = price / 4;
                    break;
            }

        }

        /// <summary>
        /// zero based index forced
        /// </summary>
        /// <param name="prop"></param>
        public static bool ForceZeroBasedIndex(PropertyImportModel prop)
        {
            bool updated = false;
            // Only the first file is checked. If its index is 1, every file is decremented by one
            // whatever its own value. An empty list, or a first index other than 1, leaves
            // everything untouched.
            if (prop.FileList.Count > 0 && prop.FileList[0].Index == 1)
            {
                updated = true;
                foreach (InternalFileModel file in prop.FileList)
                    file.Index -= 1;
            }
            if (updated)
            {
                // Room file references use the same numbering, so they shift only when the files
                // did. Rooms with a null reference keep null.
                foreach (RoomModel room in prop.RoomList)
                {
                    if (room.FileRef != null)
                        room.FileRef = room.FileRef - 1;
                }
            }
            // Returns true when indexes were shifted: files 1,2,3 become 0,1,2, and a room
            // reference of 2 becomes 1.
            return updated;
        }

        /// <summary>
        /// Any exception raised here is logged and not rethrown, so one bad address does not stop
        /// the caller. That includes Trim on a null postcode or a failed lookup.
        /// </summary>
        public static void PopulatePropertyAddress(PropertyImportModel aProperty, string postcodeDbConnectionString)
        {
            try
            {
                // A postcode of only whitespace skips the lookup, but the untrimmed postcode is
                // the value passed to the lookup.
                if (!string.IsNullOrEmpty(aProperty.Address.Postcode.Trim()))
                {
                    AddressDetails details;
                    // A database connection is opened for each call and disposed before the result
                    // is examined.
                    using (GmgPsg.PostcodeDb.PostcodeDb pcDB = new GmgPsg.PostcodeDb.PostcodeDb(postcodeDbConnectionString))
                    {
                        details = pcDB.GetAddressFromPostcode(aProperty.Address.Postcode);
                    }

                    // A non-empty ErrorMessage means the lookup failed. The address is then left
                    // as it was and a warning is logged.
                    if (string.IsNullOrEmpty(details.ErrorMessage))
                    {
                        if (!string.IsNullOrEmpty(details.Street))
                        {
                            // IndexOf is case-sensitive and searches for the upper-cased street,
                            // so it matches only capitals in Address1. For "12 HIGH STREET" with
                            // street "High Street", "HIGH STREET" is found at 3 and removed,
                            // leaving "12 ". Only the first occurrence is removed.
                            int ix = aProperty.Address.Address1.IndexOf(details.Street.ToUpper());
                            if (ix > -1)
                                aProperty.Address.Address1 = aProperty.Address.Address1.Remove(ix, details.Street.Length);

                            // Existing street and town values are kept; the lookup only fills
                            // blanks.
                            if (string.IsNullOrEmpty(aProperty.Address.Street))
                                aProperty.Address.Street = details.Street;
                        }

                        if (!string.IsNullOrEmpty(details.Town) && string.IsNullOrEmpty(aProperty.Address.Town))
                            aProperty.Address.Town = details.Town;
                    }
                    else
                    {
                        TraceIt.Singleton.LogWarn("Address lookup failed for postcode {0}. {1}", aProperty.Address.Postcode, details.ErrorMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceIt.Singleton.LogError("We had a problem processing postcode {0}. Description: {1}", aProperty.Address.Postcode, ex);
            }

        }

        /// <summary>
        /// "2A" gives 20 and "2B" gives 0. Other text is parsed, and text that does not parse gives
        /// 0 because TryParse sets result to 0 on failure. A parsed value listed below is replaced
        /// by its paired number: "01" parses to 1 and becomes 71. Values not listed, such as 2 or
        /// 6, are returned as parsed. The pairs are one-way, since 71 becomes 32 rather than 1.
        /// </summary>
        public static int ReMapFrenchDepartments(string value)
        {
            // http://fr.wikipedia.org/wiki/Cat%C3%A9gorie:Num%C3%A9ro_de_d%C3%A9partement_fran%C3%A7ais
            int result;
            if (value == "2A")
                result = 20;
            else if (value == "2B")
                result = 0;
            else
            {
                int.TryParse(value, out result);
                // re-map the french departments
                switch (result)
                {
                    case 1:
                        result = 71;
                        break;
                    case 3:
                        result = 22;
                        break;
                    case 4:
                        result = 14;
                        break;
                    case 5:
                        result = 72;
                        break;
                    case 7:
                        result = 79;
                        break;
                    case 8:
                        result = 9;
                        break;
                    case 9:
                        result = 76;
                        break;
                    case 10:
                        result = 64;
                        break;
                    case 11:
                        result = 1;
                        break;
                    case 12:
                        result = 83;
                        break;
                    case 14:
                        result = 4;
                        break;
                    case 15:
                        result = 47;
                        break;
                    case 16:
                        result = 5;
                        break;
                    case 17:
                        result = 50;
                        break;
                    case 18:
                        result = 56;
                        break;
                    case 19:
                        result = 35;
                        break;
                    case 21:
                        result = 62;
                        break;
                    case 22:
                        result = 3;
                        break;
                    case 23:
                        result = 66;
                        break;
                    case 24:
                        result = 8;
                        break;
                    case 25:
                        result = 81;
                        break;
                    case 26:
                        result = 34;
                        break;
                    case 27:
                        result = 84;
                        break;
                    case 28:
                        result = 69;
                        break;
                    case 29:
                        result = 87;
                        break;
                    case 30:
                        result = 10;
                        break;
                    case 31:
                        result = 53;
                        break;
                    case 32:
                        result = 11;
                        break;
                    case 33:
                        result = 31;
                        break;
                    case 34:
                        result = 12;
                        break;
                    case 35:
                        result = 19;
                        break;
                    case 36:
                        result = 40;
                        break;
                    case 37:
                        result = 44;
                        break;
                    case 40:
                        result = 36;
                        break;
                    case 44:
                        result = 37;
                        break;
                    case 47:
                        result = 15;
                        break;
                    case 50:
                        result = 16;
                        break;
                    case 53:
                        result = 17;
                        break;
                    case 56:
                        result = 18;
                        break;
                    case 62:
                        result = 21;
                        break;
                    case 64:
                        result = 30;
                        break;
                    case 66:
                        result = 23;
                        break;
                    case 69:
                        result = 28;
                        break;
                    case 71:
                        result = 32;
                        break;
                    case 72:
                        result = 33;
                        break;
                    case 76:
                        result = 24;
                        break;
                    case 79:
                        result = 7;
                        break;
                    case 81:
                        result = 25;
                        break;
                    case 83:
                        result = 26;
                        break;
                    case 84:
                        result = 27;
                        break;
                    case 87:
                        result = 29;
                        break;
                    // 95 ends up as 20, the same value that "2A" returns.
                    case 95:
                        result = 20;
                        break;
                }
            }
            // Always a plain integer; 0 covers both "2B" and unparseable input, so callers cannot
            // tell the two apart.
            return result;
        }
    }
}
