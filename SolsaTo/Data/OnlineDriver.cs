/*
 * Describes one driver's reported position: identity, coordinates with three geohash strings, an
 * online flag, a numeric time stamp and a country.
 */
namespace SolsaTo.Data
{
    public class OnlineDriver
    {
        public string RiderId { get; set; }
        public string Email { get; set; }
        public string Geohash4 { get; set; }
        public string Geohash5 { get; set; }
        public string Geohash6 { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public bool Online { get; set; }
        public long Time { get; set; }
        public string Country { get; set; }
    }
}
