// Stand-in for Innovative.SolarCalculator: sunrise and sunset by the NOAA sunrise equation.
namespace Innovative.SolarCalculator
{
    public class SolarTimes
    {
        readonly DateTime date;
        readonly double latitude, longitude;

        public SolarTimes(DateTime forDate, double latitude, double longitude)
        {
            date = forDate.Date;
            this.latitude = latitude;
            this.longitude = longitude;
        }

        /// <summary>Local time of sunrise; for polar day or night, midnight of that date.</summary>
        public DateTime Sunrise => Event(true);

        public DateTime Sunset => Event(false);

        DateTime Event(bool rising)
        {
            double rad = Math.PI / 180;
            // Days since J2000 at noon of the date, shifted by the longitude (mean solar noon).
            var noonUtc = new DateTime(date.Year, date.Month, date.Day, 12, 0, 0, DateTimeKind.Utc);
            double n = Math.Round((noonUtc - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays);
            double jStar = n - longitude / 360;
            double m = (357.5291 + 0.98560028 * jStar) % 360;
            double c = 1.9148 * Math.Sin(m * rad) + 0.02 * Math.Sin(2 * m * rad) + 0.0003 * Math.Sin(3 * m * rad);
            double lambda = (m + c + 180 + 102.9372) % 360;
            double jTransit = jStar + 0.0053 * Math.Sin(m * rad) - 0.0069 * Math.Sin(2 * lambda * rad);
            double decl = Math.Asin(Math.Sin(lambda * rad) * Math.Sin(23.4397 * rad));
            double cosH = (Math.Sin(-0.833 * rad) - Math.Sin(latitude * rad) * Math.Sin(decl)) / (Math.Cos(latitude * rad) * Math.Cos(decl));
            if (cosH < -1 || cosH > 1) return date;
            double h = Math.Acos(cosH) / rad / 360;
            double j = rising ? jTransit - h : jTransit + h;
            return new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc).AddDays(j).ToLocalTime();
        }
    }
}
