/*
 * Shared helpers: great-circle distance between coordinates, local notifications, reverse
 * geocoding with an in-memory address cache, and entry points for error and event tracking.
 */
using Acr.UserDialogs;
using Android;
using Maui.GoogleMaps;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.LocalNotification;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using SolsaTo.ViewModels;
using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;
using SolsaTo.Data;
using SolsaTo.Views;
using SolsaTo.Resx;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace SolsaTo.Helpers
{
    public class Utils
    {
        /// <summary>
        /// Uses the spherical law of cosines in statute miles (60 nautical miles per degree times
        /// 1.1515). Unit K converts to kilometres, N to nautical miles, and any other character
        /// keeps miles. For example, one degree of longitude on the equator gives about 69.09 miles
        /// or 111.2 km.
        /// </summary>
        public static double Distance(double lat1, double lon1, double lat2, double lon2, char unit)
        {
            double theta = lon1 - lon2;
            double dist = Math.Sin(deg2rad(lat1)) * Math.Sin(deg2rad(lat2)) + Math.Cos(deg2rad(lat1)) * Math.Cos(deg2rad(lat2)) * Math.Cos(deg2rad(theta));
            // Rounding can push the cosine just past 1 for identical points; capped at 1, Acos gives
            // zero there rather than NaN.
            dist = Math.Acos(Math.Min(dist, 1));
            dist = rad2deg(dist);
            dist = dist * 60 * 1.1515;
            if (unit == 'K')
            {
                dist = dist * 1.609344;
            }
            else if (unit == 'N')
            {
                dist = dist * 0.8684;
            }
            return (dist);
        }

        private static double deg2rad(double deg)
        {
            return (deg * Math.PI / 180.0);
        }

        private static double rad2deg(double rad)
        {
            return (rad / Math.PI * 180.0);
        }

        public static void SendPush(string title, string message)
        {
            // The id is the number of seconds since the start of the current year, so one day in
            // gives 86400. A year of about 31.6 million seconds fits in an int.
            SendPush((int)(DateTime.Now.Subtract(new DateTime(DateTime.Now.Year, 1, 1)).TotalSeconds), title, message);
        }

        /// <summary>
        /// As an async void method, callers cannot await the notification, and exceptions from Show
        /// do not reach them.
        /// </summary>
        public static async void SendPush(int notificationId, string title, string message)
        {
            var notification = new NotificationRequest
            {
                NotificationId = notificationId,
                Title = title,
                Description = message
            };
            await LocalNotificationCenter.Current.Show(notification);
        }

        public static void TrackError(Exception ex)
        {
        }

        public static void TrackEvent(string eventType, string eventName, IDictionary<string, string> data = null)
        {
        }

        public static async Task<string> ReverseGeocodeLocationAsync(double lat, double lon)
        {
            try
            {
                // The key is the default string form of both coordinates, such as "1.5,2", so only
                // exactly repeated positions hit the cache.
                var key = $"{lat},{lon}";
                if (App.RuntimeConfig.Addresses.ContainsKey(key))
                {
                    return App.RuntimeConfig.Addresses[key];
                }

                var geocoder = new Geocoder();

                var geopositions = await geocoder.GetAddressesForPositionAsync(new Maui.GoogleMaps.Position(lat, lon));
                // Only the first address is used. When none is found, nothing is cached, so the
                // position is geocoded again next time.
                var result = geopositions.FirstOrDefault();
                if (!result.IsNullOrEmpty())
                {
                    App.RuntimeConfig.Addresses.Add(key, result);
                }


                return result;
            }
            catch (Exception exc)
            {
                Utils.TrackError(exc);
                // Any failure, including one in the geocoder, returns an empty string rather than
                // throwing.
                return string.Empty;
            }
        }
    }
}
