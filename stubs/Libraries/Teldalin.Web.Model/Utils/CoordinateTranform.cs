// Stand-in for the outside library Teldalin.Web.Model: WGS84 degrees to British National Grid
// metres (OSGB36, EPSG:27700), handed on to ProjNET.
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace Teldalin.Web.Utils
{
    public class CoordinateTranform
    {
        private const string BritishNationalGrid =
            "PROJCS[\"OSGB 1936 / British National Grid\",GEOGCS[\"OSGB 1936\",DATUM[\"OSGB_1936\"," +
            "SPHEROID[\"Airy 1830\",6377563.396,299.3249646,AUTHORITY[\"EPSG\",\"7001\"]]," +
            "TOWGS84[446.448,-125.157,542.06,0.15,0.247,0.842,-20.489],AUTHORITY[\"EPSG\",\"6277\"]]," +
            "PRIMEM[\"Greenwich\",0,AUTHORITY[\"EPSG\",\"8901\"]],UNIT[\"degree\",0.0174532925199433," +
            "AUTHORITY[\"EPSG\",\"9122\"]],AUTHORITY[\"EPSG\",\"4277\"]],PROJECTION[\"Transverse_Mercator\"]," +
            "PARAMETER[\"latitude_of_origin\",49],PARAMETER[\"central_meridian\",-2]," +
            "PARAMETER[\"scale_factor\",0.9996012717],PARAMETER[\"false_easting\",400000]," +
            "PARAMETER[\"false_northing\",-100000],UNIT[\"metre\",1,AUTHORITY[\"EPSG\",\"9001\"]]," +
            "AXIS[\"Easting\",EAST],AXIS[\"Northing\",NORTH],AUTHORITY[\"EPSG\",\"27700\"]]";

        private static readonly ICoordinateTransformation Transformation =
            new CoordinateTransformationFactory().CreateFromCoordinateSystems(
                GeographicCoordinateSystem.WGS84,
                new CoordinateSystemFactory().CreateFromWkt(BritishNationalGrid));

        public void WGS84toOSBG36(double latitude, double longitude, ref int easting, ref int northing)
        {
            var point = Transformation.MathTransform.Transform(new[] { longitude, latitude });
            easting = (int)System.Math.Round(point[0]);
            northing = (int)System.Math.Round(point[1]);
        }
    }
}
