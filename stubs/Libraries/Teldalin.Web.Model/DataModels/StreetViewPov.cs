// Stand-in for the outside library Teldalin.Web.Model: a street view point of view and a position.
namespace Teldalin.Web.Model.DataModels
{
    public class StreetViewPov
    {
        public LatLng LatLng { get; set; }
        public decimal Heading { get; set; }
        public decimal Pitch { get; set; }
        public int Zoom { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as StreetViewPov;
            return other != null && Equals(LatLng, other.LatLng) && Heading == other.Heading
                && Pitch == other.Pitch && Zoom == other.Zoom;
        }

        public override int GetHashCode()
        {
            return Heading.GetHashCode() ^ Pitch.GetHashCode() ^ Zoom;
        }
    }

    public class LatLng
    {
        public decimal Lat { get; set; }
        public decimal Lng { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as LatLng;
            return other != null && Lat == other.Lat && Lng == other.Lng;
        }

        public override int GetHashCode()
        {
            return Lat.GetHashCode() ^ Lng.GetHashCode();
        }
    }
}
