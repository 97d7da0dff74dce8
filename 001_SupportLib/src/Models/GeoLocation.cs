/*
 * Optional coordinates, address text and radius, each of which may be absent.
 */
namespace SupportLib.Models
{
    public class GeoLocation
    {
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public string Address { get; set; }
        public int? Radius { get; set; }
    }
}
