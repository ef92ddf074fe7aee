/*
 * Extends the import model with postcode halves, a status code, feed identifiers, a published
 * flag, size bounds and five media collections keyed by string. PropertyImportModel.Equals looks
 * for this type's full name, which lets an instance of it be passed to a base instance's Equals.
 */
using System;
using System.Collections.Generic;
using Teldalin.Web.Model;

namespace DataLoader.Common.Model
{
    public class RMPropertyImportModel : PropertyImportModel
    {
        private int stid; // == statuscode
        private String pcode1 = ""; // as per DAL spec
        private String pcode2 = ""; // as per DAL spec

        /// <summary>
        /// Creates all five media dictionaries empty, so callers can add entries at once without
        /// null checks.
        /// </summary>
        public RMPropertyImportModel()
        {
            this.PropertyImages = new Dictionary<string, Media>();
            this.Floorplans = new Dictionary<string, Media>();
            this.SitePlans = new Dictionary<string, Media>();
            this.Documents = new Dictionary<string, Media>();
            this.VirtualTours = new Dictionary<string, Media>();
        }

        public String POSTCODE1
        {
            get { return pcode1; }
            set { pcode1 = value; }
        }

        public String POSTCODE2
        {
            get { return pcode2; }
            set { pcode2 = value; }
        }

        public int RMStatus
        {
            get { return stid; }
            set { stid = value; }
        }

        public int RightmoveID { get; set; }

        public bool Published { get; set; }

        public int TransTypeId { get; set; }

        public Dictionary<string, Media> PropertyImages { get; set; }
        public Dictionary<string, Media> Floorplans { get; set; }
        public Dictionary<string, Media> SitePlans { get; set; }
        public Dictionary<string, Media> Documents { get; set; }
        public Dictionary<string, Media> VirtualTours { get; set; }

        public decimal MinSize { get; set; }
        public decimal MaxSize { get; set; }

        /// <summary>
        /// Holds one media entry's Name and Caption, both starting as empty strings rather than
        /// null.
        /// </summary>
        public class Media
        {
            public Media()
            {
            }

            public string Name = "";
            public string Caption = "";
        }
    }
}
