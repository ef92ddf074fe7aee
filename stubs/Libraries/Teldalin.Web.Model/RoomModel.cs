// Stand-in for the outside library Teldalin.Web.Model: one room of a listing.
namespace Teldalin.Web.Model
{
    public class RoomModel
    {
        public RoomModel()
        {
        }

        public RoomModel(int id, int index, int propId, string description, string name, string imperialSize,
            string metricSize, string dimensions, int? fileRef, byte type)
        {
            ID = id;
            Index = index;
            PropID = propId;
            Description = description;
            Name = name;
            ImperialSize = imperialSize;
            MetricSize = metricSize;
            Dimensions = dimensions;
            FileRef = fileRef;
            Type = type;
        }

        public int ID { get; set; }
        public int Index { get; set; }
        public int PropID { get; set; }
        public string Name { get; set; } = "";
        public string ImperialSize { get; set; } = "";
        public string MetricSize { get; set; } = "";
        public string Dimensions { get; set; } = "";
        public string Description { get; set; } = "";
        public int? FileRef { get; set; }
        public byte Type { get; set; }

        /// <summary>
        /// Compares the columns that an update of a room writes.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as RoomModel;
            return other != null && Index == other.Index && PropID == other.PropID && Name == other.Name
                && ImperialSize == other.ImperialSize && MetricSize == other.MetricSize
                && Dimensions == other.Dimensions && Description == other.Description
                && FileRef == other.FileRef && Type == other.Type;
        }

        public override int GetHashCode()
        {
            return Index ^ PropID;
        }
    }
}
