using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Networking;
using Maui.GoogleMaps;
using SolsaTo.Resx;
using SolsaTo.Data;
using SolsaTo.Helpers;
using SolsaTo.Views;

namespace SolsaTo.ViewModels
{
    /// <summary>
    /// Defines a base view model with common properties and methods for view models and error handling.
    /// </summary>
    /// <remarks>BaseViewModel provides a foundation for implementing MVVM-based view models, including support for
    /// property change notification and common application-level operations. It maintains references to application
    /// configuration, location services, and user-specific data collections such as pins and groups. Derived classes
    /// should use this base to ensure consistent handling of shared state, error reporting, and data access throughout
    /// the application.</remarks>
    public class BaseViewModel : ObservableObject
    {
        public ObservableCollection<SavedPin> Pins
        {
            get
            {
                return App.Config.Pins;
            }
        }

        public ObservableCollection<PinGroup> Groups
        {
            get
            {
                return App.Config.Groups;
            }
        }

        // Call this after new Pin added or pin changed group
        public void RefreshGroup()
        {
            Groups.Clear();
            App.Config.ResetGroup();
        }

        #region ----- Error management -----
        /// <summary>
        /// async void, so callers cannot await it and it returns at the first await; the toast
        /// shows the message with the prefix glued on directly, so a prefix needs its own
        /// separator. The data argument is ignored.
        /// </summary>
        public async void ErrorHandling(Exception ex, string prefix = "", Dictionary<string, string> data = null)
        {
            try 
            { 
                await MessageBox.Toast(prefix + ex.Message, 3);
                Utils.TrackError(ex);
            }
            catch { }
        }

        /// <summary>
        /// Swallows any failure of the tracker itself, so calling this from a catch block never
        /// throws a second time; the data argument is ignored.
        /// </summary>
        public void SilentErrorHandling(Exception ex, Dictionary<string, string> data = null)
        {
            try
            {
                Utils.TrackError(ex);
            }
            catch { }
        }
        #endregion

        #region -------- Properties and utilities -------
        private string title = string.Empty;
        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        private bool locationGranted = false;
        public bool LocationGranted
        {
            get => locationGranted;
            set => SetProperty(ref locationGranted, value);
        }

        // App config
        public string UberUserName
        {
            get => App.Config.UserName;
            set
            {
                App.Config.UserName = value;
                OnPropertyChanged(nameof(UberUserName));
            }
        }

        /// <summary>
        /// Requests a new access token for the current user session asynchronously.
        /// </summary>
        /// <remarks>If the token request fails, an error message is shown and the configuration is left
        /// unchanged.</remarks>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public async Task GetNewUserToken()
        {
            UberApi api = new();
            UberToken token = await api.GetAccessToken();

            // Set result to config
            if (token != null)
            {
                // A failed request only shows the server message and returns, leaving the stored
                // tokens as they were; a null token also leaves them unchanged, with no message.
                if (token.http_success == false)
                {
                    await MessageBox.Toast(token.message, 3);
                    return;
                }
                App.Config.UserAccessToken = token.access_token;
                App.Config.UserRefreshToken = token.refresh_token;
                // The expiry is stored one day (86400 s) early so the token is renewed before the
                // server rejects it. For example, expires_in 2592000 (30 days) gives an expiry 29
                // days from now; an expires_in under 86400 gives a time already in the past.
                App.Config.UserAccessTokenExpiryTime = DateTime.Now.ToUniversalTime().AddSeconds(token.expires_in - 86400);
            }
        }

        /// <summary>
        /// Refreshes the user's access token asynchronously and updates the application configuration with the new
        /// token information.
        /// </summary>
        /// <remarks>If the token refresh fails, the user will be logged out. This method should be
        /// awaited to ensure the access token is up to date before making authenticated requests.</remarks>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public async Task RefreshUserToken()
        {
            try
            {
                UberApi api = new();
                UberToken token = await api.RefreshAccessToken();

                // Set result to config
                if (token != null)
                {
                    if (token.http_success == false)
                    {
                        await MessageBox.Toast(token.message, 3);
                        // Passing false keeps saved pins and skips token revocation, since the
                        // refresh token has just been rejected.
                        Logout(false);
                    }
                    else
                    {
                        App.Config.UserAccessToken = token.access_token;
                        App.Config.UserRefreshToken = token.refresh_token;
                        App.Config.UserAccessTokenExpiryTime = DateTime.Now.ToUniversalTime().AddSeconds(token.expires_in - 86400);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorHandling(ex);
            }
        }

        /// <summary>
        /// Retrieves the current user's profile information asynchronously and updates the application
        /// configuration with the user's email and ID if available.
        /// </summary>
        /// <remarks>This method performs an asynchronous operation to obtain profile data from the
        /// configured user API. No action is taken if the API returns a null profile. Configuration properties such
        /// as UserName and UserId are updated only when valid profile data is received.</remarks>
        public async void RefreshProfile()
        {
            try
            {
                // Ghost sessions never query the profile; every failure is swallowed, so the
                // stored name and id stay as they were.
                if (App.RuntimeConfig.IsGhost) return;
                UberApi api = new();
                UberProfile profile = await api.GetProfile();
                if (profile != null)
                {
                    UberUserName = profile.email;
                    App.Config.UserId = profile.rider_id;
                }
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Logs out the current user, clears session data and stored credentials, and navigates to the login page.
        /// </summary>
        /// <remarks>If the clearPins parameter is set to <see langword="true"/>, any saved pins are also
        /// removed from the user's session. This method clears relevant authentication cookies and configuration
        /// values before returning to the login view.</remarks>
        /// <param name="clearPins">A value indicating whether to clear saved pins as part of the logout process. If <see langword="true"/>, all
        /// saved pins are removed; otherwise, pins are retained.</param>
        public async void Logout(bool clearPins = false)
        {
            try {
                // Revoke Token
                if (clearPins)
                {
                    UberApi api = new();
                    await api.RevokeToken();
                }

                // Clear config and cookies
                App.Config.Clear(clearPins);
                DependencyService
                    .Get<DependencyServices.IClearCookies>()
                    .ClearAllCookies();
                // Runs after the cookies are cleared so the reset config and the new login page
                // start with no old session.
                App.ResetConfig();

                // Change page
                Application.Current.MainPage = new LoginPage();
            }
            catch (Exception ex) { SilentErrorHandling(ex); }
        }
        #endregion

        #region --------- Location -------
        /// <summary>
        /// Checks and requests location and notification permissions required by the application, and prompts the user
        /// if network access is unavailable.
        /// </summary>
        /// <remarks>If location or notification permissions are denied, the corresponding feature may be
        /// unavailable. If the device has no internet connection, a message is displayed to inform the user. This method
        /// does not guarantee that all requested permissions are granted; callers should check the application state
        /// after execution if required by the feature being accessed.</remarks>
        public async Task CheckPermissions()
        {
            try
            {
                PermissionStatus status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
                if (status != PermissionStatus.Granted)
                {
                    // Only asks when not already granted, so a user who already granted access
                    // sees no prompt.
                    status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                }

                if (status == PermissionStatus.Granted)
                {
                    LocationGranted = true;
                }
                else
                {
                    LocationGranted = false;
                }

                // Check notification
                bool res = await Plugin.LocalNotification.LocalNotificationCenter.Current.AreNotificationsEnabled();
                if (!res)
                {
                    await Plugin.LocalNotification.LocalNotificationCenter.Current.RequestNotificationPermission();
                }


                // Check Internet
                if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
                {
                    // Only warns; later network calls still run and fail on their own.
                    await Application.Current.MainPage.DisplayAlert("", AppResources.NEEDINTERNET, AppResources.TEXT_OK);
                }
            }
            catch (Exception ex)
            {
                SilentErrorHandling(ex);
            }
        }

        // Get my current position
        public async Task<Position> GetMyPosition(int timeout = 5)
        {
            try
            {
                GeolocationRequest req = new GeolocationRequest(GeolocationAccuracy.High, TimeSpan.FromSeconds(timeout));
                Location l = await Geolocation.Default.GetLocationAsync(req);

                // The static backup is shared by every view model, so a fix taken on one page
                // serves the fallbacks on the others.
                _lastLocation = l;
                App.Config.LastLat = l.Latitude;
                App.Config.LastLon = l.Longitude;
                return new Position(l.Latitude, l.Longitude);
            }
            catch (Exception ex) {
                SilentErrorHandling(ex);
                // With no earlier fix this returns (0, 0), which callers must treat as "unknown"
                // and not as a real place.
                if (_lastLocation == null)
                    return new Position(0, 0);
                else
                    return new Position(_lastLocation.Latitude, _lastLocation.Longitude);
            }
        }

        // Get last known location
        public Position GetLastKnownPosition()
        {
            // try without permission grant
            if (_lastLocation == null)
            {
                // From config
                if (App.Config.LastLon != 0 && App.Config.LastLat != 0)
                {
                    return new Position(App.Config.LastLat, App.Config.LastLon);
                }
                return new Position(0, 0); // fallback
            }
            else
            {
                return new Position(_lastLocation.Latitude, _lastLocation.Longitude);
            }
        }

        // Get as Location class
        public Location GetLastKnownLocation()
        {
            if (_lastLocation == null)
            {
                // From config
                if (App.Config.LastLon != 0 && App.Config.LastLat != 0)
                {
                    return new Location(App.Config.LastLat, App.Config.LastLon);
                }
                return new Location(0, 0); // fallback
            }
            else
            {
                return _lastLocation;
            }
        }
        private static Location _lastLocation = null;

        /// <summary>
        /// Tracks this instance's own call to StartListeningForegroundAsync, so Stop only calls the
        /// platform when this instance started it.
        /// </summary>
        private bool locListening = false;  // Backup and for stopping
        public bool AddPin(Pin pin, string group)
        {
            try
            {
                // The cap is checked before the add, so once the count reaches max_pins_allowed no
                // further pin is saved; the toast is not awaited.
                if (Pins.Count >= AppConfig.max_pins_allowed)
                {
                    MessageBox.Toast(AppResources.PURCHASE_MSG_EXCEED_SAVE, 3);
                    return false;
                }
                SavedPin savedPin = SavedPin.FromGooglePin(pin);
                savedPin.Group = group;
                App.Config.Pins.Add(savedPin);
                App.Config.SavePins();
                // Groups are rebuilt after each add because the new pin may name a group that did
                // not exist yet.
                RefreshGroup(); // Refresh group
                return true;
            }
            catch (Exception ex)
            {
                ErrorHandling(ex);
                return false;
            }
        }

        #region ------ Location Listening -------
        private Location lastLocation;

        public void SetupLocationListener()
        {
            // Each call adds one more handler, so calling it twice uploads every fix twice.
            Microsoft.Maui.Devices.Sensors.Geolocation.LocationChanged += Geolocation_LocationChanged;
        }

        /// <summary>
        /// Begins listening for location updates at high accuracy while the app is in the foreground.
        /// </summary>
        /// <remarks>If listening cannot be started, for example because of missing permissions or unavailable
        /// location services, the error is handled silently and will not be thrown to the caller.</remarks>
        public async void StartLocationListening()
        {
            try
            {
                await Geolocation.StartListeningForegroundAsync(new GeolocationListeningRequest(GeolocationAccuracy.High));
                locListening = true;
            }
            catch (Exception ex)
            {
                SilentErrorHandling(ex);
            }
        }

        public void StopLocationListening()
        {
            try
            {
                if (locListening)
                {
                    Geolocation.StopListeningForeground();
                    locListening = false;
                }
            }
            catch (Exception ex)
            {
                SilentErrorHandling(ex);
            }
        }

        /// <summary>
        /// Uploads the specified location to the server if certain conditions are met, such as significant movement,
        /// elapsed time since the last upload, or changes in the driver's online status.
        /// </summary>
        /// <remarks>The method determines whether to upload based on distance and time thresholds, as
        /// well as the driver's online/offline state. If the driver is no longer online, an Offline API call is made
        /// instead of uploading the location. Upload results are not returned.</remarks>
        /// <param name="location">The location data to be uploaded. Must not be null.</param>
        /// <returns>A task that represents the asynchronous upload operation.</returns>
        private DateTime lastUploadTime = DateTime.MinValue;
        /// <summary>
        /// The distance and time rules both have to pass; a change in the active state overrides
        /// them. Going offline sends only the Offline call, and the state is still recorded so it
        /// is sent once. Without a user id nothing is uploaded.
        /// </summary>
        public async Task UploadLocation(Location location)
        {
            if (App.Config.UserId.IsNullOrEmpty()) return;

            // Criteria for upload:
            // 1. moved more than 100 meters since last upload, or
            // 2. elapsed more than 30 seconds since last upload, or
            // 3. user active status changed
            bool exec = true;
            bool offlineSent = false;
            if (lastLocation != null)
            {
                double distance = Location.CalculateDistance(lastLocation, location, DistanceUnits.Kilometers);
                // 0.1 km is the 100 m movement threshold; the first call has no previous location,
                // so only the time rule applies.
                if (distance < 0.1) // less than 100 meters
                {
                    exec = false;
                }
            }

            // Limit that too frequent upload
            if (exec)
            {
                double elapsed = (DateTime.Now - lastUploadTime).TotalSeconds;
                if (elapsed < 30)
                {
                    exec = false;
                }
            }

            // Check if active status changed
            if (lastOnlineState.HasValue)
            {
                if (lastOnlineState.Value != App.Config.IsActive)
                {
                    // Active status changed, allow upload
                    exec = true;
                    if (!App.Config.IsActive)
                    {
                        // Pass the last location stamp data
                        await new DriverAPI().Offline(App.Config.UserId);
                        exec = false;
                        offlineSent = true;
                    }
                }
                else
                {
                    // No change in active status, no need to upload unless other conditions met
                    if (!App.Config.IsActive) exec = false;
                }
            }

            // Upload data
            if (exec)
            {
                await UploadDriverLocation(location);
            }
            else if (!offlineSent)
            {
                // Nothing was sent, so the last location, state and time are kept; the next
                // movement is measured from the last upload.
                return;
            }


            lastLocation = location;
            lastOnlineState = App.Config.IsActive;  // Store last active state for comparison
            lastUploadTime = DateTime.Now;
        }

        private async void Geolocation_LocationChanged(object sender, GeolocationLocationChangedEventArgs e)
        {
            try
            {
                await UploadLocation(e.Location);

                // Store last location for backup
                _lastLocation = e.Location;
            }
            catch (Exception ex) 
            {
                SilentErrorHandling(ex);
            }

        }

        private bool? lastOnlineState = null;
        private string currentCountry = null;
        
        private async Task UploadDriverLocation(Location location)
        {
            // Get country
            if (currentCountry.IsNullOrEmpty())
            {
                var placemarks = await Geocoding.Default.GetPlacemarksAsync(location.Latitude, location.Longitude);
                var placemark = placemarks?.FirstOrDefault();
                if (placemark != null) currentCountry = placemark.CountryCode;
            }

            // Pass the last location stamp data
            OnlineDriver od = new OnlineDriver()
            {
                Country = currentCountry,
                RiderId = App.Config.UserId ?? App.Config.UserName,
                Email = App.Config.UserName,
                Latitude = location.Latitude,
                Longitude = location.Longitude,
                Online = App.Config.IsActive,
                Time = DateTime.Now.ToUTC()
            };
            await new DriverAPI().UpdateLocation(od);
        }

        /// <summary>
        /// Sends every saved pin to the server as an online driver with a fixed "HK" country, using
        /// the pin name as the id and the email.
        /// </summary>
        public async void UploadDebugData()
        {
            DriverAPI api = new DriverAPI();
            foreach (SavedPin pin in App.Config.Pins)
            {
                OnlineDriver od = new OnlineDriver()
                {
                    Country = "HK",
                    RiderId = pin.Name,
                    Email = pin.Name,
                    Latitude = pin.Latitude,
                    Longitude = pin.Longitude,
                    Online = true,
                    Time = DateTime.Now.ToUTC()
                };
                await api.UpdateLocation(od);
            }
        }
        #endregion
        #endregion

        #region --------- Driver Map ----------

        DateTime lastOnlineRefresh = DateTime.MinValue;
        public DateTime LastOnlineRefreshTime
        {
            get => lastOnlineRefresh;
            set => SetProperty(ref lastOnlineRefresh, value);
        }

        public ObservableCollection<OnlineDriver> Drivers
        {
            get => drivers;

        }

        private ObservableCollection<OnlineDriver> drivers;

        public bool IsDriversTabActive
        {
            get => driversActive;
            set => SetProperty(ref driversActive, value);
        }

        private bool driversActive = false;

        public async void RefreshOnlineDrivers()
        {
            try
            {
                // Stop if drivers tab not active
                if (!IsDriversTabActive) return;

                IsBusy = true;
                // Get last known location silently
                Location location;
                // While listening, the cached fix is kept current by the listener, which avoids a
                // new GPS request; this may be the (0, 0) fallback.
                if (locListening)
                {
                    // Use cached location if listening to location changes
                    location = GetLastKnownLocation();
                }
                else
                {
                    // This refreshes the static cache, or leaves it unchanged if the request
                    // fails; the cached value is then read back.
                    await GetMyPosition();
                    location = GetLastKnownLocation();
                }
                DriverPOI pois = await new DriverAPI().GetDriverPOIAsync(location.Latitude, location.Longitude);
                // The backing fields are replaced wholesale, so bound lists get new collections
                // and not per-item changes.
                drivers = pois.Drivers;
                events = pois.Events;
                OnPropertyChanged(nameof(Drivers));
                OnPropertyChanged(nameof(Events));
                // Update total
                TotalOnlineDrivers = drivers.Count;
                LastOnlineRefreshTime = DateTime.Now; // Just for diagnostic
            }
            catch (Exception ex)
            {
                ErrorHandling(ex);
            }
            finally
            {
                // Cleared in finally, so the busy indicator also goes off after an error or an
                // early return.
                IsBusy = false;
            }
        }

        public int TotalOnlineDrivers
        {
            get => totalOnline;
            set => SetProperty(ref totalOnline, value);
        }

        private int totalOnline = 0;

        public ObservableCollection<ReportingEvent> Events
        {
            get => events;
        }

        private ObservableCollection<ReportingEvent> events;

        private bool isBusy;
        public bool IsBusy
        {
            get => isBusy;
            set => SetProperty(ref isBusy, value);
        }

        #endregion
    }
}
