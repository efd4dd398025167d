/*
 * Keeps the app's settings in platform Preferences, one key per property, and exposes them as
 * typed properties with defaults. Saved pins, price display options, request timestamps and
 * purchases are loaded from JSON strings once in the constructor and then live in memory. Callers
 * must call the matching Save method to write changes back. The constructor also makes sure there
 * is exactly one my-location pin and rebuilds pin groups from the pins' group names. IsDarkMode
 * picks the theme from a stored option, or from sunrise and sunset times cached on
 * App.RuntimeConfig.
 */
using System;
using System.Net.Mail;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using SolsaTo.Data;
using SolsaTo.Resx;

namespace SolsaTo
{
    /// <summary>
    /// Only the collections are per-instance state; every other property reads and writes
    /// Preferences on each access, so two instances share scalar settings but not collections.
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// Static read-only connection values shared by every instance and never changed at run
        /// time.
        /// </summary>
        internal static readonly string firebase_rtdb = "https://sample-app-default-rtdb.firebase.example/";
        internal static readonly string firebase_rtdb_secret = "YOUR_FIREBASE_RTDB_SECRET";
        internal static readonly string rtdb_online_drivers = "drivers";


        internal static readonly string fb_project_id = "YOUR_FIREBASE_PROJECT_ID";

        internal static readonly string jwtKey = "YOUR_JWT_KEY";
        internal static readonly string driver_api_secret = "YOUR_DRIVER_API_SECRET";


        /// <summary>
        /// url Scheme Callback
        /// </summary>
        internal static readonly string redirectUri = "surge://uber-callback";

        /// <summary>
        /// Uber
        /// </summary>
        internal static readonly string client_secret = "YOUR_CLIENT_SECRET";
        internal static readonly string client_id = "YOUR_CLIENT_ID";

        internal static readonly double map_zoom_level = 2; //initial zoom level for map view

        /// <summary>
        /// SavePins enforces only max_pins_allowed; the free-tier and always-refresh limits are not
        /// read anywhere in this class.
        /// </summary>
        internal static readonly int max_pins_allowed = 200;
        internal static readonly int max_pins_allowed_free = 4;
        internal static readonly int max_always_refresh_pins_allowed = 11;
        internal static readonly int max_always_refresh_pins_allowed_free = 2;

        /// <summary>
        /// InAppBilling
        /// </summary>
        internal static readonly string iap_payload = "SolsaTo";
        /// <summary>
        /// Store identifiers for the two subscription tiers.
        /// </summary>
        internal static readonly string product_monthly = "product.subscription.monthly";
        internal static readonly string product_quarterly = "product.subscription.quarterly";

        /// <summary>
        /// Static lock object created by the first constructor call and shared by all instances;
        /// SavePurchase locks on it.
        /// </summary>
        static object bag;


        /// <summary>
        /// With clearPins true, every stored preference is removed, including saved pins. Otherwise
        /// all preferences are removed and the in-memory pins are written back through SavePins, so
        /// pins survive while every other setting reverts to its default. If more than
        /// max_pins_allowed pins are held, SavePins refuses and the pins are lost as well.
        /// </summary>
        public void Clear(bool clearPins = false)
        {
            if (clearPins)
            {
                Preferences.Clear();
                return;
            }

            Preferences.Clear();

            SavePins();
        }

        /// <summary>
        /// ghost violation
        /// </summary>
        public bool OverwriteGhost
        {
            get { return Preferences.Get("OverwriteGhost", false); }
            set { Preferences.Set("OverwriteGhost", value); }
        }

        public string UserId
        {
            get { return Preferences.Get("UserId", string.Empty); }
            set { Preferences.Set("UserId", value); }
        }

        public string UserName
        {
            get { return Preferences.Get("UserName", string.Empty); }
            set { Preferences.Set("UserName", value); }
        }

        public string UserDisplayName
        {
            get { return Preferences.Get("UserDisplayName", string.Empty); }
            set { Preferences.Set("UserDisplayName", value); }
        }

        public string LanguageCode
        {
            get { return Preferences.Get("LanguageCode", string.Empty); }
            set { Preferences.Set("LanguageCode", value); }
        }

        public bool HasLogOn
        {
            get { return Preferences.Get("HasLogOn", false); }
            set { Preferences.Set("HasLogOn", value); }
        }

        /// <summary>
        /// 0 follows daylight, 1 forces dark and 2 forces light; IsDarkMode treats any other value
        /// as light.
        /// </summary>
        public int ThemeOption
        {
            get { return Preferences.Get("ThemeOption", 0); }
            set { Preferences.Set("ThemeOption", value); }
        }

        public string LastTheme
        {
            get { return Preferences.Get("LastTheme", string.Empty); }
            set
            {
                Preferences.Set("LastTheme", value);
            }
        }

        /// <summary>
        /// Returns true when the dark theme should be used at the given coordinates, according to
        /// ThemeOption.
        /// </summary>
        public bool IsDarkMode(double lat, double lon)
        {
            switch(ThemeOption)
            {
                // Automatic mode computes sunrise and sunset once per calendar day and caches them
                // on App.RuntimeConfig. Later calls on the same day skip the solar calculation and
                // ignore any change in coordinates.
                case 0:
                    var sunrise = new DateTime();
                    var sunset = new DateTime();
                    var cachedToday = false;
                    DateTime now = DateTime.Now;

                    if (App.RuntimeConfig.Sunrise != null && App.RuntimeConfig.Sunset != null)
                    {
                        // The cache counts as current only if the cached sunrise falls on today's
                        // local date.
                        var today = App.RuntimeConfig.Sunrise.Value.Date;
                        if (today.Equals(now.Date))
                        {
                            cachedToday = true;
                        }
                    }

                    if (!cachedToday)
                    {
                        // Times are computed for the date only, and the result replaces both
                        // cached values.
                        Innovative.SolarCalculator.SolarTimes times = new Innovative.SolarCalculator.SolarTimes(now.Date, lat, lon);
                        sunrise = times.Sunrise;
                        sunset = times.Sunset;

                        App.RuntimeConfig.Sunrise = sunrise;
                        App.RuntimeConfig.Sunset = sunset;
                    }
                    else
                    {
                        sunrise = App.RuntimeConfig.Sunrise.Value;
                        sunset = App.RuntimeConfig.Sunset.Value;
                    }

                    // Strictly between sunrise and sunset means light. With sunrise 06:30 and
                    // sunset 19:45, 12:00 gives light and 21:00 gives dark; the exact sunrise or
                    // sunset instant counts as dark.
                    if (now > sunrise && now < sunset)
                    {
                        return false;
                    }

                    return true;

                case 1:
                    return true;
                case 2:
                    return false;
                default:
                    return false;
            }
        }

        public int FirstHintCount
        {
            get { return Preferences.Get("FirstHintCount", 0); }
            set { Preferences.Set("FirstHintCount", value); }
        }

        public bool IsActive {
            get { return Preferences.Get("IsActive", false); }
            set { Preferences.Set("IsActive", value); }
        }

        public DateTime LastUpdateTime
        {
            get
            {
                // Stored as a long through the ToUTC extension. 0 means never set and yields
                // DateTime.MinValue; otherwise the value goes back through FromUTC and is returned
                // in local time.
                var updateTimeLL = Preferences.Get("LastUpdateTimeUtc", 0L);
                if (updateTimeLL == 0) return DateTime.MinValue;
                return updateTimeLL.FromUTC().ToLocalTime();
            }
            set { Preferences.Set("LastUpdateTimeUtc", value.ToUTC()); }
        }

        public int MyUpdateInterval
        {
            // The default of 3 applies until a value is stored; the key is UpdateInterval, not the
            // property name.
            get { return Preferences.Get("UpdateInterval", 3); }
            set { Preferences.Set("UpdateInterval", value); }
        }

        public double NotificationRadius
        {
            get
            {
                // The cap of 15 applies only on read: storing 20 keeps 20 in Preferences, but this
                // getter returns 15. With nothing stored it returns 5.
                var radiusKM = Preferences.Get("NotificationRadius", 5.0);
                if (radiusKM > 15.0) radiusKM = 15.0;
                return radiusKM;
            }
            set { Preferences.Set("NotificationRadius", value); }
        }

        public double ZoomLevel
        {
            // The key ZoomLevel2 differs from the property name; renaming it would send users'
            // stored zoom back to the 12.98 default.
            get { return Preferences.Get("ZoomLevel2", 12.98); }
            set { Preferences.Set("ZoomLevel2", value); }
        }

        public double DriverMapZoomLevel
        {
            get { return Preferences.Get("DriverMapZoomLevel", 12.98); }
            set { Preferences.Set("DriverMapZoomLevel", value); }
        }

        public string AccessToken
        {
            get { return Preferences.Get("AccessToken", string.Empty); }
            set
            {
                Preferences.Set("AccessToken", value);
            }
        }

        public string UserAccessToken
        {
            get { return Preferences.Get("UserAccessToken", string.Empty); }
            set
            {
                Preferences.Set("UserAccessToken", value);
            }
        }

        public DateTime UserAccessTokenExpiryTime
        {
            // Stored directly as a DateTime; MinValue means no expiry time has been saved.
            get { return Preferences.Get("UserAccessTokenExpiryTime", DateTime.MinValue); }
            set
            {
                Preferences.Set("UserAccessTokenExpiryTime", value);
            }
        }

        public string UserRefreshToken
        {
            get { return Preferences.Get("UserRefreshToken", string.Empty); }
            set
            {
                Preferences.Set("UserRefreshToken", value);
            }
        }

        public double LastLat
        {
            // Both coordinates default to 0.0 when nothing is stored.
            get { return Preferences.Get("LastLat", 0.0); }
            set { Preferences.Set("LastLat", value); }
        }

        public double LastLon
        {
            get { return Preferences.Get("LastLon", 0.0); }
            set { Preferences.Set("LastLon", value); }
        }

        #region GROUP PINS

        /// <summary>
        /// Group list rebuilt from saved pins by ResetGroup; it is held only in memory and has no
        /// preference key of its own.
        /// </summary>
        ObservableCollection<PinGroup> groups;
        public ObservableCollection<PinGroup> Groups
        {
            get { return groups; }
        }

        /// <summary>
        /// Pins loaded in the constructor; changes reach Preferences only when SavePins runs.
        /// </summary>
        ObservableCollection<SavedPin> savedPins;
        public ObservableCollection<SavedPin> Pins
        {
            get { return savedPins; }
        }

        /// <summary>
        /// Writes the pin collection as JSON under SavedPins and returns whether it was stored. An
        /// empty collection removes the key instead of saving an empty array. Holding 201 pins, for
        /// example, shows a toast and returns false without writing, so the previously stored set
        /// stays in Preferences. Serialization or storage errors are toasted and also return false.
        /// </summary>
        public bool SavePins()
        {
            try
            {
                lock (savedPins)
                {
                    if (savedPins == null || savedPins.Count == 0)
                    {
                        if (Preferences.ContainsKey("SavedPins"))
                            Preferences.Remove("SavedPins");
                    }
                    else
                    {
                        if (savedPins.Count > max_pins_allowed)
                        {
                            MessageBox.Toast(AppResources.MSG_EXCEED_MAX_PINS, 3);
                            return false; // cancel the operation
                        }

                        var str = JsonConvert.SerializeObject(savedPins);
                        Preferences.Set("SavedPins", str);
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                MessageBox.Toast(e.Message, 3);
                return false;
            }
        }

        #endregion

        #region FILTER

        ObservableCollection<PriceDisplayOption> pricefilter;

        public AppConfig()
        {
            // Lazily creates the shared purchase lock; every later instance reuses the first one.
            if (bag == null)
                bag = new object();

            #region saved pins

            savedPins = new ObservableCollection<SavedPin>();

            lock (savedPins)
            {
                // groups
                groups = new ObservableCollection<PinGroup>();

                var pins = Preferences.Get("SavedPins", string.Empty);

                // First run: seeds the list with a my-location pin at 0,0 so one is always
                // present.
                if (pins.IsNullOrEmpty())
                {
                    var myLocation = new SavedPin()
                    {
                        Name = AppResources.TEXT_MY_LOCATION,
                        Latitude = 0.0,
                        Longitude = 0.0,
                        Address = AppResources.TEXT_MY_LOCATION,                        
                    };
                    savedPins.Insert(0, myLocation);
                }
                else
                {
                    // Replaces the empty collection created above with the stored one; JSON null
                    // falls back to an empty collection.
                    savedPins = JsonConvert.DeserializeObject<ObservableCollection<SavedPin>>(pins);

                    if (savedPins == null)
                        savedPins = new ObservableCollection<SavedPin>();

                    var myLocation = savedPins.FirstOrDefault(x => x.IsMyLocation());
                    // A stored list without a my-location pin gets one inserted at index 0.
                    if (myLocation == null)
                    {
                        myLocation = new SavedPin()
                        {
                            Name = AppResources.TEXT_MY_LOCATION,
                            Latitude = 0.0,
                            Longitude = 0.0,
                            Address = AppResources.TEXT_MY_LOCATION,
                        };

                        savedPins.Insert(0, myLocation);
                    }

                    // remove duplicates if got
                    var pinDupes = savedPins.Where(x => x.IsMyLocation());
                    // Keeps only the first my-location pin by removing the last match until one
                    // remains; matches at indexes 0, 5 and 9 lose 9 first, then 5.
                    while (pinDupes.Count() > 1)
                    {
                        savedPins.Remove(pinDupes.Last());
                        pinDupes = savedPins.Where(x => x.IsMyLocation());
                    }

                }

                // Runs after the pin list is final, so groups reflect the loaded pins.
                ResetGroup();
            }

            #endregion

            // Price options: an absent key or JSON null leaves an empty collection.
            pricefilter = new ObservableCollection<PriceDisplayOption>();

            lock (pricefilter)
            {
                var filterstr = Preferences.Get("PriceFilter", string.Empty);
                if (!filterstr.IsNullOrEmpty())
                {
                    pricefilter = JsonConvert.DeserializeObject<ObservableCollection<PriceDisplayOption>>(filterstr);
                }

                if (pricefilter == null)
                    pricefilter = new ObservableCollection<PriceDisplayOption>();
            }

            // Request timestamps and purchases follow the same pattern, so PriceFilter,
            // RequestTimeStamps and PurchaseBag are non-null once construction finishes.
            string req = Preferences.Get("RequestTimeStamps", string.Empty);
            if (!req.IsNullOrEmpty())
            {
                requestTimestamps = JsonConvert.DeserializeObject<List<DateTime>>(req);
            }

            if (requestTimestamps == null)
                requestTimestamps = new List<DateTime>();

            req = Preferences.Get("PurchaseItems", string.Empty);
            if (!req.IsNullOrEmpty())
            {
                purchases = JsonConvert.DeserializeObject<List<PurchasedItem>>(req);
            }
            if (purchases == null)
                purchases = new List<PurchasedItem>();
        }

        /// <summary>
        /// Adds a PinGroup for each pin group name that has no matching group yet. Existing groups
        /// are never removed here.
        /// </summary>
        public void ResetGroup()
        {
            foreach (var item in savedPins)
            {
                // Pins with a blank group name belong to no group and are skipped.
                if (item.Group.IsNullOrWhiteSpace()) continue;

                var grp = Groups.FirstOrDefault(x => x.Name.SafeEquals(item.Group, true));

                if (grp == null)
                {
                    Groups.Add(new PinGroup() { Name = item.Group });
                }
            }

            // A group is unchecked when at least one of its pins lacks AlwaysRefresh, and checked
            // when all its pins have it or it has none. For example, a group with one
            // always-refresh pin and one normal pin ends up unchecked.
            foreach (var gr in Groups)
            {
                var pinMarkers = savedPins.Where(x => x.Group.SafeEquals(gr.Name, true) && !x.AlwaysRefresh);
                if (pinMarkers != null && pinMarkers.Count() > 0)
                {
                    gr.IsChecked = false;
                }
                else
                {
                    gr.IsChecked = true;
                }
            }

            Groups.Sort(false);
        }

        #region FILTER

        public ObservableCollection<PriceDisplayOption> PriceFilter
        {
            get { return pricefilter; }
        }

        /// <summary>
        /// When options exist, makes sure at least one is enabled for the map and at least one for
        /// notifications. For each side with nothing enabled, the first option matched by each of
        /// the two name markers is enabled and given initial X or B, unless some option already
        /// uses that initial. If neither name matches, nothing is enabled. Exceptions are swallowed
        /// and nothing is persisted here; call SavePriceFilter afterwards.
        /// </summary>
        public void ValidatePriceFilter()
        {
            try
            {
                if (PriceFilter.Count == 0)
                    return;

                var checkedMapFilter = PriceFilter.Where(x => x.IsCheckedMap);
                if (checkedMapFilter == null || checkedMapFilter.Count() == 0)
                {
                    PriceDisplayOption setTrue = PriceFilter.FirstOrDefault(x => x.Name.SafeContains("UberX", true));
                    if (setTrue != null)
                    {
                        setTrue.IsCheckedMap = true;

                        if (App.Config.PriceFilter.FirstOrDefault(x => x.Initial.SafeEquals("X", true)) == null)
                            setTrue.Initial = "X";
                    }

                    setTrue = PriceFilter.FirstOrDefault(x => x.Name.SafeContains("Black", true));
                    if (setTrue != null)
                    {
                        setTrue.IsCheckedMap = true;

                        if (App.Config.PriceFilter.FirstOrDefault(x => x.Initial.SafeEquals("B", true)) == null)
                            setTrue.Initial = "B";
                    }
                }


                var checkedNotiFilter = PriceFilter.FirstOrDefault(x => x.IsCheckedNotification);
                if (checkedNotiFilter == null)
                {
                    PriceDisplayOption setTrue = PriceFilter.FirstOrDefault(x => x.Name.SafeContains("UberX", true));
                    if (setTrue != null)
                    {
                        setTrue.IsCheckedNotification = true;

                        if (App.Config.PriceFilter.FirstOrDefault(x => x.Initial.SafeEquals("X", true)) == null)
                            setTrue.Initial = "X";
                    }

                    setTrue = PriceFilter.FirstOrDefault(x => x.Name.SafeContains("Black", true));
                    if (setTrue != null)
                    {
                        setTrue.IsCheckedNotification = true;

                        if (App.Config.PriceFilter.FirstOrDefault(x => x.Initial.SafeEquals("B", true)) == null)
                            setTrue.Initial = "B";
                    }
                }

            }
            catch (Exception) { }
        }

        /// <summary>
        /// Empties the in-memory list and deletes the stored key at once, whereas other filter
        /// changes need SavePriceFilter to persist.
        /// </summary>
        public void ClearPriceFilter()
        {
            pricefilter.Clear();

            Preferences.Remove("PriceFilter");
        }

        public void SavePriceFilter()
        {
            try
            {
                // An empty list removes the key rather than storing an empty array; errors are
                // ignored, so a failed save leaves the previous stored value.
                if (pricefilter == null || pricefilter.Count == 0)
                {
                    if (Preferences.ContainsKey("PriceFilter"))
                        Preferences.Remove("PriceFilter");
                }
                else
                {
                    var str = JsonConvert.SerializeObject(pricefilter);
                    Preferences.Set("PriceFilter", str);
                }
            }
            catch (Exception) { }
        }

        public double NotificationThreshold
        {
            // Both thresholds default to 1.2 and are stored under separate keys.
            get { return Preferences.Get("NotificationThreshold", 1.2); }
            set { Preferences.Set("NotificationThreshold", value); }
        }

        public double NotificationThresholdB
        {
            get { return Preferences.Get("NotificationThresholdB", 1.2); }
            set { Preferences.Set("NotificationThresholdB", value); }
        }

        #endregion

        #region requests

        private List<DateTime> requestTimestamps;

        public List<DateTime> RequestTimeStamps
        {
            get { return requestTimestamps; }
        }

        /// <summary>
        /// Records the current UTC time in memory only; SaveRequestCount must run afterwards to
        /// persist the list.
        /// </summary>
        public void AddRequest()
        {
            try
            {
                lock (requestTimestamps)
                {
                    requestTimestamps.Add(DateTime.Now.ToUniversalTime());
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Rewrites the whole list under RequestTimeStamps on each call; nothing here trims old
        /// entries.
        /// </summary>
        public void SaveRequestCount()
        {
            try
            {
                lock (requestTimestamps)
                {
                    var str = JsonConvert.SerializeObject(requestTimestamps);
                    Preferences.Set("RequestTimeStamps", str);
                }
            }
            catch (Exception) { }
        }
        #endregion

        #endregion

        public bool DisableBackgroundJob
        {
            get { return Preferences.Get("DisableBackgroundJob", false); }
            set { Preferences.Set("DisableBackgroundJob", value); }
        }
        public string DriverApiBaseUrl
        {
            // Each base address returns its built-in default until a value is stored, after which
            // the stored value is returned as is, even an empty string.
            get { return Preferences.Get("DriverApiBaseUrl", "https://www.sample-host.example/DriverApi"); }
            set { Preferences.Set("DriverApiBaseUrl", value); }
        }

        public string UberLoginBaseUrl
        {
            get { return Preferences.Get("UberLoginBaseUrl", "https://login.uber.com"); }
            set { Preferences.Set("UberLoginBaseUrl", value); }
        }

        public string UberApiBaseUrl
        {
            get { return Preferences.Get("UberApiBaseUrl", "https://api.uber.com"); }
            set { Preferences.Set("UberApiBaseUrl", value); }
        }

        public DateTime DriverApiBaseUrlLastCheckTime
        {
            // Stored as a DateTime; MinValue means no check has been recorded.
            get { return Preferences.Get("DriverApiBaseUrlLastCheckTime", DateTime.MinValue); }
            set { Preferences.Set("DriverApiBaseUrlLastCheckTime", value); }
        }

        #region PURCHASES

        /// <summary>
        /// True when any purchased item reports IsValid; an empty bag, or one holding only invalid
        /// items, means non-premium. Reads under a lock on the list itself.
        /// </summary>
        public bool IsPremium
        {
            get
            {
                #region Comments
                // BEWARE:
                // since these value are handled by lazy loading, 
                // DO NOT check for Backup List.Count Zero as a NULL status.
                // its totally valid to have no items in purchase list -> non premium user
                #endregion

                lock (PurchaseBag)
                {
                    if (PurchaseBag.Count == 0) return false;

                    var exist = PurchaseBag.FirstOrDefault(x => x.IsValid());

                    if (exist == null) return false;

                    return true;
                }
            }
        }

        public DateTime LastPremiumCheckTime
        {
            get
            {
                // Same long encoding as LastUpdateTime, under its own key.
                var val = Preferences.Get("LastPremiumCheckTimeUTC", 0L);
                if (val == 0) return DateTime.MinValue;
                return val.FromUTC().ToLocalTime();
            }
            set { Preferences.Set("LastPremiumCheckTimeUTC", value.ToUTC()); }
        }

        /// <summary>
        /// Filled by the constructor from PurchaseItems; change it through PurchaseBag and persist
        /// it with SavePurchase.
        /// </summary>
        private List<PurchasedItem> purchases = null;

        public List<PurchasedItem> PurchaseBag
        {
            get { return purchases; }
        }

        public void SavePurchase()
        {
            try
            {
                // Locks the shared static object, then writes the list as JSON or removes the key
                // when the list is empty; any error is ignored.
                lock (bag)
                {
                    if (purchases == null || purchases.Count == 0)
                    {
                        if (Preferences.ContainsKey("PurchaseItems"))
                            Preferences.Remove("PurchaseItems");
                    }
                    else
                    {
                        var str = JsonConvert.SerializeObject(purchases);
                        Preferences.Set("PurchaseItems", str);
                    }
                }
            }
            catch (Exception) { }
        }
        #endregion
    }
}
