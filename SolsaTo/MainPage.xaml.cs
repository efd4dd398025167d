/*
 * Code-behind for the main map page: it builds the view model, draws stored pins on one map and
 * driver pins on a second, and keeps both in step with the view model and App.Config. The
 * constructor registers resume and background messenger handlers, sets the starting camera, then
 * starts the async Init, InitPins and a 300 ms dispatcher timer. That timer runs the countdown,
 * the periodic refresh through RefreshSurge and RefreshOnlineDrivers, the auto-theme check and
 * camera recentring. Vm_PropertyChanged then reacts to view-model changes by toggling the loading
 * spinner, uploading the location, rebuilding pin icons or redrawing driver pins.
 * App.Config.LastUpdateTime is the shared stamp that both the timer and the on-demand button
 * reset.
 */
using Acr.UserDialogs;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Maui.GoogleMaps;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using System.ComponentModel;
using System.Data;
using Position = Maui.GoogleMaps.Position;
using Timer = System.Timers.Timer;
using SolsaTo.Data;
using SolsaTo.DependencyServices;
using SolsaTo.Helpers;
using SolsaTo.Resx;
using SolsaTo.ViewModels;
using SolsaTo.Views;
using Microsoft.Maui.Animations;
using static Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page;

namespace SolsaTo;

public partial class MainPage : ContentPage
{
    #region Private Members
    /// <summary>
    /// Created once in the constructor and used as the page's BindingContext; its PropertyChanged
    /// events drive Vm_PropertyChanged.
    /// </summary>
    private MainViewModel vm;
    private bool loaded = false;
    private int debugTapCount = 0;
    private bool drivertab_loaded;
    /// <summary>
    /// Reset to 0 whenever the Drivers property changes, just before UpdateDriverPins runs.
    /// </summary>
    private int lastZoomValue;
    /// <summary>
    /// Throttles AutoThemeCheck to one run per minute; MinValue makes the next check run on the
    /// very next timer tick.
    /// </summary>
    private DateTime lastCheckTheme = DateTime.MinValue;

    #endregion
    #region Constructor
    public MainPage()
    {
        // Enables the iOS safe area before the XAML content is built.
        On<Microsoft.Maui.Controls.PlatformConfiguration.iOS>().SetUseSafeArea(true);
        InitializeComponent();
        // The item templates are assigned in code after InitializeComponent, because the list
        // controls exist only once it has run.
        lstGroups.ItemTemplate = CreateGroupTemplate();
        lstBasePrice.ItemTemplate = LoadDataTemplate();

        vm = new MainViewModel();
        // Languages are loaded into the view model before it becomes the binding context, so
        // bindings see them on first evaluation.
        vm.InitLanguages();

        // The field starts at MaxValue, so the timer never recentres until this is set; the first
        // recentre comes 30 seconds after construction and later ones come every 10 seconds.
        this.nextCenterTime = DateTime.Now.AddSeconds(30);
        vm.PropertyChanged += Vm_PropertyChanged;
        this.BindingContext = vm;

        // Runs on resume: it rechecks permissions and theme and starts a fresh interval timer,
        // because the timer callback returns false and stops once the app is in the background.
        // Exceptions are swallowed.
        WeakReferenceMessenger.Default.Register<ResumeMessage>(this, async (_, _) =>
        {
            try
            {
                await vm.CheckPermissions();
                ApplyTheme();
                InitIntervalTimer();
                vm.RefreshUI();
            }
            catch (Exception) { }
        });
        // Background location updates are uploaded only when both coordinates are present; the
        // nullable values are cast to double for the Location constructor.
        WeakReferenceMessenger.Default.Register<BackgroundMessage>(this, async (_, args) =>
        {
            try
            {
                if (args.Lat != null && args.Long != null)
                    await vm.UploadLocation(new Microsoft.Maui.Devices.Sensors.Location((double)args.Lat, (double)args.Long));
            }
            catch (Exception) { }
        });

        try
        {
            //Init map
            var pos = vm.GetLastKnownPosition();
            // A position of exactly 0,0 counts as unknown; the maps then keep their default camera
            // until Init animates to the real position.
            if (pos.Latitude != 0 && pos.Longitude != 0)
            {
                this.map.InitialCameraUpdate = CameraUpdateFactory.NewCameraPosition(new CameraPosition(pos, App.Config.ZoomLevel));
                this.mapDrivers.InitialCameraUpdate = CameraUpdateFactory.NewCameraPosition(new CameraPosition(pos, App.Config.DriverMapZoomLevel));
            }

            // Init is async void, so the constructor does not wait for it; pins and the timer are
            // set up while the permission check and position lookup are still running.
            Init();
            InitPins();
            InitIntervalTimer();

            InitMisc();
        }
        catch (Exception ex)
        {
            vm.SilentErrorHandling(ex);
        }
    }
    #endregion
    #region Event Handlers
    /// <summary>
    /// Each time the page appears it restarts location tracking when permission is granted and then
    /// gates the session. Without a logon it swaps in the login page; an expired token logs out; a
    /// token within five days of expiry is refreshed. For example, 3 days left with a refresh token
    /// leads to a refresh, -1 day logs out, and 10 days does nothing.
    /// </summary>
    protected override async void OnAppearing()
    {
        try
        {
            base.OnAppearing();
            this.loaded = true;
            if (vm.LocationGranted)
            {
                vm.StartLocationListening();
                this.map.MyLocationEnabled = true;
                this.mapDrivers.MyLocationEnabled = true;
            }

            // Ghost mode skips every logon and token check and hides the token button and email
            // label instead.
            if (!App.RuntimeConfig.IsGhost)
            {
                if (!App.Config.HasLogOn)
                {
                    // Replacing the root page and returning here also skips the license and
                    // driver-API refresh below.
                    Application.Current.MainPage = new LoginPage();
                    return;
                }
                else
                {
                    // The expiry time is compared against UTC now, so the stored expiry has to be
                    // in UTC as well.
                    var time_diff = App.Config.UserAccessTokenExpiryTime - DateTime.Now.ToUniversalTime();
                    if (time_diff.TotalDays < 0)
                    {
                        vm.Logout(false);
                        return;
                    }
                    else if (time_diff.TotalDays <= 5 && !App.Config.UserRefreshToken.IsNullOrEmpty())
                    {
                        await vm.RefreshUserToken();
                        vm.RefreshProfile();
                    }
                }
            }
            else
            {
                this.btnRefreshToken.IsVisible = false;
                this.lblEmail.IsVisible = false;
            }

            // Reached only with a valid session or in ghost mode.
            vm.RefreshLicenseInfo();
            vm.RefreshDriverApiUrl();
        }
        catch (Exception ex)
        {
            vm.ErrorHandling(ex);
        }
    }
    /// <summary>
    /// The theme is reapplied on every navigation back to this page.
    /// </summary>
    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        try
        {
            base.OnNavigatedTo(args);
            this.ApplyTheme();
        }
        catch (Exception ex)
        {
            vm.SilentErrorHandling(ex);
        }
    }
    /// <summary>
    /// Listening stops whenever the page is hidden; OnAppearing starts it again when permission is
    /// granted.
    /// </summary>
    protected override void OnDisappearing()
    {
        try
        {
            base.OnDisappearing();
            vm.StopLocationListening();
        }
        catch (Exception ex)
        {
            vm.SilentErrorHandling(ex);
        }
    }
    /// <summary>
    /// Checks permissions, finds the current position and moves the main map there after a 500 ms
    /// delay. It then shows the first-run hint, refreshes a profile that is missing a name or id,
    /// and sets up the location listener. Errors are logged silently.
    /// </summary>
    private async void Init()
    {
        try
        {
            await vm.CheckPermissions();
            var p = await vm.GetMyPosition();

            // The my-location button is shown only when location permission was granted.
            this.map.UiSettings.MyLocationButtonEnabled = vm.LocationGranted;
            this.mapDrivers.UiSettings.MyLocationButtonEnabled = vm.LocationGranted;

            await Task.Delay(500);
            await this.map.AnimateCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition(p, App.Config.ZoomLevel)));

            // The hint is shown while the counter is 0 to 4, so at most five times across
            // launches, and each time it is shown for the value 10 passed to Toast.
            if (App.Config.FirstHintCount < 5)
            {
                if (DeviceInfo.Platform == DevicePlatform.iOS)
                {
                    await MessageBox.Toast(AppResources.MSG_INIT_HINTS_IOS, 10);
                }
                else
                {
                    await MessageBox.Toast(AppResources.MSG_INIT_HINTS_ANDROID, 10);
                }
                App.Config.FirstHintCount += 1;
            }

            if (App.Config.UserName.IsNullOrEmpty() || App.Config.UserId.IsNullOrEmpty())
            {
                vm.RefreshProfile();
            }

            if (vm.LocationGranted)
            {
                vm.SetupLocationListener();
            }
        }
        catch (Exception ex)
        {
            vm.SilentErrorHandling(ex);
        }
    }
    /// <summary>
    /// Adds every stored pin except the my-location entry to the main map; that pin is added or
    /// moved later by the AllPinsUpdated handler.
    /// </summary>
    private void InitPins()
    {
        foreach (var pin in App.Config.Pins)
        {
            if (!pin.IsMyLocation())
            {
                Pin p = pin.ToGooglePin();
                this.map.Pins.Add(p);
            }
        }
    }

    private void InitMisc()
    {
        try
        {
            // Validating the price filter is posted to the main thread rather than run inline.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                App.Config.ValidatePriceFilter();
            });

            slid_notification_threshold.Value = App.Config.NotificationThreshold;
            slid_notification_thresholdB.Value = App.Config.NotificationThresholdB;
            surgeIcon.SetSurge(App.Config.NotificationThreshold);
            surgeIconB.SetSurge(App.Config.NotificationThresholdB);
            lblVersion.Text = $"v{DependencyService.Get<IAppVersion>().GetVersion()}";

            // ThemeOption 0 means auto, 1 dark and 2 light; any other value leaves the button text
            // as the XAML set it.
            switch (App.Config.ThemeOption)
            {
                case 0:
                    btnTheme.Text = $"{AppResources.SETTINGS_THEME}: {AppResources.SETTINGS_THEME_OPT_AUTO}";
                    break;
                case 1:
                    btnTheme.Text = $"{AppResources.SETTINGS_THEME}: {AppResources.SETTINGS_THEME_OPT_DARK}";
                    break;
                case 2:
                    btnTheme.Text = $"{AppResources.SETTINGS_THEME}: {AppResources.SETTINGS_THEME_OPT_LIGHT}";
                    break;
            }
        }
        catch (Exception ex)
        {
            vm.SilentErrorHandling(ex);
        }
    }
    /// <summary>
    /// Starts a 300 ms dispatcher timer. Each tick updates the countdown while active, checks the
    /// auto theme and recentres the main map when nextCenterTime has passed. Returning false once
    /// the app is in the background stops the timer; the exception path returns true, so an error
    /// does not stop it.
    /// </summary>
    private void InitIntervalTimer()
    {
        try
        {
            base.Dispatcher.StartTimer(new TimeSpan(0, 0, 0, 0, 300), () =>
            {
                try
                {
                    if (vm.IsActive)
                    {
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            UpdateIntervalLabel();
                        });
                    }

                    AutoThemeCheck();

                    if (this.nextCenterTime < DateTime.Now)
                    {
                        var p = vm.GetLastKnownPosition();
                        if (p.Latitude != 0 && p.Longitude != 0)
                        {
                            this.map.AnimateCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition(new Position(p.Latitude, p.Longitude), App.Config.ZoomLevel)));
                        }
                        // After the first recentre, which comes 30 seconds after construction, the
                        // camera follows the last known position every 10 seconds.
                        this.nextCenterTime = DateTime.Now.AddSeconds(10);
                    }

                    return !App.InBackground;
                }
                catch (Exception ex)
                {
                    vm.SilentErrorHandling(ex);
                }

                return true;
            });
        }
        catch (Exception ex)
        {
            vm.SilentErrorHandling(ex);
        }
    }
    /// <summary>
    /// Only in auto theme mode, at most once per minute: it works out dark or light from the last
    /// known position and calls ApplyTheme when that differs from App.Config.LastTheme. A LastTheme
    /// that matches neither "dark" nor "light" always reloads.
    /// </summary>
    private void AutoThemeCheck()
    {
        try
        {
            if (App.InBackground) return;

            if (App.Config.ThemeOption == 0)
            {
                if ((DateTime.Now - lastCheckTheme).TotalMinutes <= 1)
                    return;

                lastCheckTheme = DateTime.Now;
                var p = vm.GetLastKnownPosition();
                if (p.Latitude == 0 && p.Longitude == 0)
                {
                    // With no position the throttle stamp is cleared, so the next 300 ms tick
                    // tries again instead of waiting a minute.
                    lastCheckTheme = DateTime.MinValue;
                    return;
                }

                try
                {
                    var isDark = App.Config.IsDarkMode(p.Latitude, p.Longitude);

                    bool reload = true;
                    if (isDark && App.Config.LastTheme.SafeEquals("dark", true))
                        reload = false;
                    else if (!isDark && App.Config.LastTheme.SafeEquals("light", true))
                        reload = false;
                    else
                        reload = true;

                    if (reload)
                        ApplyTheme();
                }
                catch (Exception ex)
                {
                    vm.SilentErrorHandling(ex);
                }
            }
        }
        catch (Exception ex)
        {
            vm.SilentErrorHandling(ex);
        }
    }
    /// <summary>
    /// MaxValue keeps the timer from recentring until the constructor schedules the first recentre.
    /// </summary>
    private DateTime nextCenterTime = DateTime.MaxValue;
    /// <summary>
    /// Guards the countdown label and progress bar updates in UpdateIntervalLabel.
    /// </summary>
    private object intLock = new object();
    /// <summary>
    /// Runs on each timer tick. Once more than MyUpdateInterval minutes have passed since
    /// LastUpdateTime it starts a refresh; otherwise it shows the time remaining and a progress
    /// value that falls from 1 toward 0.
    /// </summary>
    private void UpdateIntervalLabel()
    {
        try
        {
            if (vm.IsActive && !App.InBackground)
            {
                var last_update_time = App.Config.LastUpdateTime;
                var diff = DateTime.Now - last_update_time;
                if (diff.TotalMinutes > App.Config.MyUpdateInterval)
                {
                    if (!App.InBackground)
                    {
                        //Check if surge loading
                        if (vm.IsLoadingSurge) vm.CancelRefresh();

                        // The stamp is set before the background work starts, so the next 300 ms
                        // tick sees a fresh interval and does not start a second refresh.
                        App.Config.LastUpdateTime = DateTime.Now;
                        var cancel = new CancellationTokenSource();
                        // The background task is neither awaited nor kept; the new
                        // CancellationTokenSource is handed to RefreshSurge.
                        Task.Factory.StartNew(async () =>
                        {
                            var p = await vm.GetMyPosition();
                            vm.RefreshSurge(p.Latitude, p.Longitude, App.Config.NotificationRadius, cancel);
                            vm.RefreshOnlineDrivers();
                        });
                    }
                }
                else
                {
                    lock (intLock)
                    {
                        var text = string.Empty;
                        // Remaining time equals the interval minus the elapsed time. With a
                        // 5-minute interval and 3m20s elapsed, 1m40s remains, which gives the
                        // minute-and-second text and a progress of 100/300, about 0.33. With 3m
                        // elapsed, 2m0s remains, which gives the minutes-only text. With 45 s
                        // remaining it gives the seconds-only text with 45.
                        diff = new TimeSpan(0, App.Config.MyUpdateInterval, 0) - diff;
                        if (diff.Seconds < 1 && diff.Minutes > 0) text = string.Format(AppResources.TEXT_UPDATE_INTERVAL_MIN_ONLY, diff.Minutes);
                        else if (diff.Minutes < 1) text = string.Format(AppResources.TEXT_UPDATE_INTERVAL_SEC_ONLY, (int)diff.TotalSeconds);
                        else text = string.Format(AppResources.TEXT_UPDATE_INTERVAL_MIN_SEC, diff.Minutes, diff.Seconds);

                        lblInterval.Text = string.Format(AppResources.TEXT_UPDATE_INTERVAL, text);
                        intervalBar.Progress = diff.TotalSeconds / (App.Config.MyUpdateInterval * 60);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            vm.SilentErrorHandling(ex);
        }
    }

    private object pinLock = new object();
    /// <summary>
    /// Reacts to view-model changes by property name. The spinner and pin work is posted to the
    /// main thread, while the IsActive and Drivers cases run on the calling thread.
    /// </summary>
    private async void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == null) return;
        switch (e.PropertyName)
        {
            // The spinner is looked up first so that only one is ever added to loadingPanel; it is
            // removed entirely when loading ends.
            case "IsLoadingSurge":
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        if (vm.IsLoadingSurge)
                        {
                            var loadingView = this.loadingPanel.Children.FirstOrDefault(x => x is ActivityIndicator) as ActivityIndicator;
                            if (loadingView == null)
                            {
                                loadingView = new ActivityIndicator() { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.CenterAndExpand };
                                this.loadingPanel.Children.Add(loadingView);
                            }

                            loadingView.IsVisible = true;
                            loadingView.IsRunning = true;
                        }
                        else
                        {
                            var loadingView = this.loadingPanel.Children.FirstOrDefault(x => x is ActivityIndicator) as ActivityIndicator;
                            if (loadingView != null)
                            {
                                loadingView.IsVisible = false;
                                loadingView.IsRunning = false;
                                this.loadingPanel.Children.Remove(loadingView);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        vm.SilentErrorHandling(ex);
                    }
                });
                break;

            // Each change of IsActive uploads the last known location.
            case "IsActive":
                try
                {
                    var loc = vm.GetLastKnownLocation();
                    await vm.UploadLocation(loc);
                }
                catch (Exception ex)
                {
                    vm.SilentErrorHandling(ex);
                }
                break;

            // Rebuilds the main map's pins under pinLock. It moves or adds the my-location pin,
            // re-validates the price filter when no entry is checked for the map or for
            // notifications, and then picks an icon for each pin from its matching App.Config pin.
            case "AllPinsUpdated":
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        lock (pinLock)
                        {
                            // The my-location pin is found by either of two fixed labels, ignoring
                            // case.
                            var mypin = this.map.Pins.FirstOrDefault(x => x.Label.SafeEquals("我的位置", true) || x.Label.SafeEquals("My Location", true));
                            var myloc = vm.Pins.FirstOrDefault(x => x.IsMyLocation());
                            if (myloc != null)
                            {
                                // When the my-location result carries an invalid OAuth credentials
                                // error, the user is logged out, and the return ends this refresh.
                                if (myloc.FullSurge.SafeContains("Invalid OAuth", true) && myloc.FullSurge.SafeContains("credentials provided", true))
                                {
                                    vm.Logout(false);
                                    return;
                                }

                                if (mypin != null)
                                {
                                    mypin.Position = new Position(myloc.Latitude, myloc.Longitude);
                                    mypin.Address = myloc.FullSurge;
                                }
                                else
                                {
                                    var p = myloc.ToGooglePin();
                                    p.Address = myloc.FullSurge;
                                    this.map.Pins.Add(p);
                                }
                            }

                            var filters = vm.PriceFilter.Where(x => x.IsCheckedMap);
                            var notifys = vm.PriceFilter.Where(x => x.IsCheckedNotification);
                            // InitPriceFilter is true only for the 500 ms around validation.
                            if (filters.Count() == 0 || notifys.Count() == 0)
                            {
                                MainThread.BeginInvokeOnMainThread(async () =>
                                {
                                    try
                                    {
                                        vm.InitPriceFilter = true;
                                        App.Config.ValidatePriceFilter();
                                        await Task.Delay(500);
                                        vm.InitPriceFilter = false;
                                    }
                                    catch (Exception) { }
                                });
                            }

                            foreach (var pin in this.map.Pins)
                            {
                                try
                                {
                                    // Matching uses the name ignoring case plus exact coordinate
                                    // equality, so a map pin whose position differs in any way
                                    // finds no data and keeps its current icon.
                                    var data = App.Config.Pins.FirstOrDefault(x => x.Name.SafeEquals(pin.Label, true) && x.Latitude == pin.Position.Latitude && x.Longitude == pin.Position.Longitude);
                                    if (data != null)
                                    {
                                        pin.Address = data.FullSurge;
                                        // A pin within 0.3 km (the 'K' unit) of my location gets a
                                        // view built under the fixed key "hiddenPinView". A pin
                                        // marked out of range or without prices gets a red default
                                        // marker. Any other pin gets a price view, and a null
                                        // bitmap from either view also falls back to red.
                                        if (!data.IsMyLocation() && myloc != null && Utils.Distance(myloc.Latitude, myloc.Longitude, data.Latitude, data.Longitude, 'K') < 0.3)
                                        {
                                            //Mask 距離 300m 附近的 Marker
                                            var icon = BitmapDescriptorFactory.FromView(() =>
                                            {
                                                var pinView = new BindingPinView(null, false, true);
                                                return pinView;
                                            }, "hiddenPinView");
                                            if (icon != null)
                                                pin.Icon = icon;
                                            else
                                                pin.Icon = BitmapDescriptorFactory.DefaultMarker(Colors.Red);
                                        }
                                        else if (pin.Address.Equals(AppResources.UPDATE_OUTOFRANGE) || data.Prices == null)
                                        {
                                            pin.Icon = BitmapDescriptorFactory.DefaultMarker(Colors.Red);
                                        }
                                        else
                                        {
                                            var ll = vm.GetLastKnownPosition();
                                            var isDark = App.Config.IsDarkMode(ll.Latitude, ll.Longitude);

                                            var pinView = new BindingPinView(data.Prices, isDark);
                                            // The key combines the rendered display text and the
                                            // dark flag, so pins with identical content and theme
                                            // share one key.
                                            var key = $"disp={pinView.Display};isDark={isDark}";
                                            var icon = BitmapDescriptorFactory.FromView(() => pinView, key);
                                            if (icon != null)
                                                pin.Icon = icon;
                                            else
                                                pin.Icon = BitmapDescriptorFactory.DefaultMarker(Colors.Red);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    vm.SilentErrorHandling(ex);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        vm.ErrorHandling(ex, "pin refresh:");
                    }
                });
                break;

            case "Drivers":
                try {
                    // Clearing lastZoomValue before redrawing forces UpdateDriverPins to treat the
                    // zoom as changed.
                    lastZoomValue = 0;
                    UpdateDriverPins();
                }
                catch(Exception ex)
                {
                    vm.SilentErrorHandling(ex);
                }
                break;
        }
    }
    /// <summary>
    /// Users who are not premium get the buy-or-restore dialog instead. Otherwise any running
    /// refresh is cancelled and a new one runs at once for the current position.
    /// </summary>
    private async void btnOnDemand_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (!App.Config.IsPremium)
            {
                await BuyOrRestoreDialog();
                return;
            }

            if (vm.IsLoadingSurge) vm.CancelRefresh();

            var p = await vm.GetMyPosition();
            var cancel = new CancellationTokenSource();
            await Task.Factory.StartNew(() =>
            {
                vm.RefreshSurge(p.Latitude, p.Longitude, App.Config.NotificationRadius, cancel);
                vm.RefreshOnlineDrivers();
            });

            // The stamp is set after the awaited background call returns, which restarts the
            // countdown shown by UpdateIntervalLabel.
            App.Config.LastUpdateTime = DateTime.Now;
        }
        catch (Exception ex)
        {
            vm.ErrorHandling(ex);
        }
    }
    #endregion
}
