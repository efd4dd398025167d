/*
 * Turns a latitude and longitude into a LocationAddress using Android's Geocoder, keeping only the
 * first match. It returns null when the geocoder finds no address.
 */
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.Locations;

using Java.Util;
using SolsaTo.Data;
using SolsaTo.DependencyServices;

namespace SolsaTo.Droid.DependencyServices
{
    public class ReverseGeocode : IReverseGeocode
    {
        public async Task<LocationAddress> ReverseGeoCodeLatLonAsync(
               double lat, double lon)
        {
            var context = global::Android.App.Application.Context;
            var geo = new Geocoder(context);
            // Asks for at most one result.
            var addresses = await geo.GetFromLocationAsync(lat, lon, 1);

            if (addresses.Any())
            {
                var addressText = new LocationAddress();
                var addr = addresses[0];
                addressText.Name = addr.FeatureName;

                // MaxAddressLineIndex is -1 when the address has no lines, so Address1 stays unset
                // in that case.
                if (addr.MaxAddressLineIndex >= 0)
                {
                    addressText.Address1 = addr.GetAddressLine(0);
                }

                addressText.City = addr.Locality;
                addressText.Province = addr.AdminArea;
                addressText.ZipCode = addr.PostalCode;
                // This holds a country code such as "CA", not a country name.
                addressText.Country = addr.CountryCode;

                return addressText;
            }

            return null;
        }
    }
}
