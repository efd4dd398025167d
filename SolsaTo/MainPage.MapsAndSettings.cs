/*
 * Handles the settings controls and the two maps on the main page. Settings handlers write their
 * choices straight into App.Config, and a few of them apply the choice at once: the theme, the
 * language and the surge icons. The first map saves its zoom level and lets the user add, edit or
 * remove pins by long-pressing. The drivers map shows other drivers and reported road events. Its
 * pins are rebuilt in one of three zoom tiers, tracked in lastZoomValue, and event pins carry
 * their ReportingEvent in Tag so a tap can open the report.
 */
using System.Diagnostics;
using Syncfusion.Maui.TabView;
using System.Linq;
using System.Web;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui;
using Microsoft.Maui.Layouts;
using Maui.GoogleMaps;
using Microsoft.Maui.Graphics;
using SolsaTo.ViewModels;
using System.Threading;
using SolsaTo.DependencyServices;
using System.Text;
using Microsoft.Maui.Storage;
using CommunityToolkit.Maui.Core.Platform;
using Microsoft.Maui.Controls.Compatibility;
using Acr.UserDialogs;
using SolsaTo.Resx;
using Microsoft.Maui.ApplicationModel.Communication;
using SolsaTo.Data;
using SolsaTo.Helpers;
using SolsaTo.Views;
using static SolsaTo.Views.EditPinPopup;
using System.Collections.Generic;

namespace SolsaTo;

public partial class MainPage : ContentPage
{
    async void notificationFilterChecked(object sender, ToggledEventArgs e)
    {
        // Switch toggles that fire before the page is loaded, or while vm.InitPriceFilter is set,
        // are ignored so they are not saved as user choices.
        if (!loaded || vm.InitPriceFilter)
            return;

        if (App.InBackground)
            return;

        try
        {
            PriceDisplayOption filter = (sender as Microsoft.Maui.Controls.Switch).BindingContext as PriceDisplayOption;

            // An initial is only asked for when a filter is switched on and has none yet.
            // Switching off, or switching on with an initial already set, goes straight to saving.
            if (filter.IsCheckedNotification && filter.Initial.IsNullOrWhiteSpace())
            {
                string input = await MessageBox.Prompt(AppResources.EDIT_INITIAL_TITLE, AppResources.EDIT_INTIAL_TEXT, inputType: InputType.Name, maxLength: 1);
                // The prompt allows one character and repeats until that character is an English
                // letter. Cancelling or entering a digit such as "7" shows the error text and asks
                // again.
                while (input.IsNullOrWhiteSpace() || !input[0].IsEnglishLetter())
                {
                    input = await MessageBox.Prompt(AppResources.EDIT_INITIAL_TITLE, AppResources.EDIT_INITIAL_ERR_LETTER, inputType: InputType.Name, maxLength: 1);
                }
                filter.Initial = input;
            }

            // Saving runs for every accepted toggle, whether on or off.
            App.Config.SavePriceFilter();
        }
        catch (Exception ex)
        {
            vm.SilentErrorHandling(ex);
        }
    }

    private void LblInfoRadius_OnClicked(object sender, EventArgs e)
    {
        try
        {
            MessageBox.Show(AppResources.INFO_RADIUS, AppResources.SETTINGS_LBL_NOTIFICATION_RADIUS);
        }
        catch (Exception ex)
        {
            vm.SilentErrorHandling(ex);
        }
    }

    private void Slid_notification_threshold_ValueChanged(object sender, ValueChangedEventArgs e)
    {
        if (!loaded)
            return;

        // The slider value is rounded to one decimal before it is stored and shown, so 1.2678
        // becomes 1.3.
        App.Config.NotificationThreshold = Math.Round(e.NewValue, 1);
        surgeIcon.SetSurge(App.Config.NotificationThreshold);
    }

    private void Slid_notification_thresholdB_ValueChanged(object sender, ValueChangedEventArgs e)
    {
        if (!loaded)
            return;

        App.Config.NotificationThresholdB = Math.Round(e.NewValue, 1);
        surgeIconB.SetSurge(App.Config.NotificationThresholdB);
    }

    private async void BtnSysSettings_Clicked(object sender, EventArgs e)
    {
        try
        {
            // Only the LocationAlways permission is checked here. Foreground-only location still
            // counts as not granted.
            var status = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
            if (status != PermissionStatus.Granted)
            {
                // The system permission request is made only after the user accepts the
                // explanation. Either way the method returns without showing the confirmation
                // message.
                var r = await DisplayAlert("", AppResources.BACKGROUND_LOCATION_DECLARE, AppResources.TEXT_OK, AppResources.TEXT_CANCEL);
                if (r)
                {
                    await Permissions.RequestAsync<Permissions.LocationAlways>();
                }
                return;
            }
            else
            {
                MessageBox.Show(AppResources.BACKGROUND_LOCATION_SET, "");
            }
        }
        catch (Exception ex)
        {
            vm.SilentErrorHandling(ex);
        }
    }

    private void btnBackground_off_Clicked(object sender, EventArgs e)
    {
        // Each of the two actions sets DisableBackgroundJob directly. Cancelling leaves the
        // setting unchanged.
        ActionSheetConfig sheetConfig = new ActionSheetConfig().SetUseBottomSheet(false);
        sheetConfig.Add(AppResources.SETTINGS_BTN_BACKGROUND_ON, () =>
        {
            App.Config.DisableBackgroundJob = false;
        });
        sheetConfig.Add(AppResources.SETTINGS_BTN_BACKGROUND_OFF, () =>
        {
            App.Config.DisableBackgroundJob = true;
        });
        sheetConfig.SetCancel(AppResources.TEXT_CANCEL);
        UserDialogs.Instance.ActionSheet(sheetConfig);
    }

    private void BtnTheme_Clicked(object sender, EventArgs e)
    {
        // ThemeOption values are 0 for automatic, 1 for dark and 2 for light. Each action stores
        // the value, applies it and then relabels the button.
        ActionSheetConfig sheetConfig = new ActionSheetConfig().SetTitle(AppResources.SETTINGS_THEME).SetUseBottomSheet(false);
        sheetConfig.Add(AppResources.SETTINGS_THEME_OPT_AUTO, () =>
        {
            App.Config.ThemeOption = 0;
            ApplyTheme();
            btnTheme.Text = $"{AppResources.SETTINGS_THEME}: {AppResources.SETTINGS_THEME_OPT_AUTO}";
        });
        sheetConfig.Add(AppResources.SETTINGS_THEME_OPT_LIGHT, () =>
        {
            App.Config.ThemeOption = 2;
            ApplyTheme();
            btnTheme.Text = $"{AppResources.SETTINGS_THEME}: {AppResources.SETTINGS_THEME_OPT_LIGHT}";
        });
        sheetConfig.Add(AppResources.SETTINGS_THEME_OPT_DARK, () =>
        {
            App.Config.ThemeOption = 1;
            ApplyTheme();
            btnTheme.Text = $"{AppResources.SETTINGS_THEME}: {AppResources.SETTINGS_THEME_OPT_DARK}";
        });
        sheetConfig.SetCancel(AppResources.TEXT_CANCEL);
        UserDialogs.Instance.ActionSheet(sheetConfig);
    }

    private void ApplyTheme()
    {
        // Applies App.Config.ThemeOption to the app theme, to the styles of both maps and to the
        // status bar colours. The status bar calls are wrapped so that any exception they throw
        // cannot stop the theme change.
        switch (App.Config.ThemeOption)
        {
            case 0:
                DateTime sunrise;
                DateTime sunset;

                // Sunrise and sunset are cached in App.RuntimeConfig. They are recomputed when
                // either value is missing or when the cached sunrise falls on a day other than
                // today, so they are calculated at most once per day while cached.
                bool setSunInfo = true;
                var now = DateTime.Now;
                if (App.RuntimeConfig.Sunrise != null)
                {
                    if (App.RuntimeConfig.Sunset != null)
                    {
                        if (App.RuntimeConfig.Sunrise.Value.Date.Equals(now.Date))
                        {
                            setSunInfo = false;
                        }
                    }
                }

                if (setSunInfo)
                {
                    var lastpos = vm.GetLastKnownPosition();
                    // Solar times come from the last known position. For example, with a sunset of
                    // 18:30 and a current time of 20:00, the check below picks the dark theme.
                    Innovative.SolarCalculator.SolarTimes solarTimes = new Innovative.SolarCalculator.SolarTimes(now.Date, lastpos.Latitude, lastpos.Longitude);
                    sunrise = solarTimes.Sunrise;
                    sunset = solarTimes.Sunset;
                    App.RuntimeConfig.Sunrise = sunrise;
                    App.RuntimeConfig.Sunset = sunset;
                }
                else
                {
                    sunrise = App.RuntimeConfig.Sunrise.Value;
                    sunset = App.RuntimeConfig.Sunset.Value;
                }

                // Both comparisons are strict, so the exact instants of sunrise and sunset count
                // as night.
                if (now > sunrise && now < sunset)
                {
                    Microsoft.Maui.Controls.Application.Current.UserAppTheme = Microsoft.Maui.ApplicationModel.AppTheme.Light;
                    MapStyleHelper.Reset(map);
                    MapStyleHelper.Reset(mapDrivers);

                    try
                    {
                        StatusBar.SetColor(Microsoft.Maui.Graphics.Colors.White);
                        StatusBar.SetStyle(StatusBarStyle.DarkContent); //write dark text
                    }
                    catch (Exception xe)
                    { }
                }
                else
                {
                    Microsoft.Maui.Controls.Application.Current.UserAppTheme = Microsoft.Maui.ApplicationModel.AppTheme.Dark;
                    MapStyleHelper.SetDarkMode(map);
                    MapStyleHelper.SetDarkMode(mapDrivers);

                    try
                    {
                        StatusBar.SetColor(Microsoft.Maui.Graphics.Colors.Black);
                        StatusBar.SetStyle(StatusBarStyle.LightContent); //write white text
                    }
                    catch (Exception xe)
                    { }
                }

                break;
            case 1:
                Microsoft.Maui.Controls.Application.Current.UserAppTheme = Microsoft.Maui.ApplicationModel.AppTheme.Dark;
                MapStyleHelper.SetDarkMode(map);
                MapStyleHelper.SetDarkMode(mapDrivers);

                try
                {
                    StatusBar.SetColor(Microsoft.Maui.Graphics.Colors.Black);
                    StatusBar.SetStyle(StatusBarStyle.LightContent); //write white text
                }
                catch (Exception xe)
                { }

                break;
            case 2:
                Microsoft.Maui.Controls.Application.Current.UserAppTheme = Microsoft.Maui.ApplicationModel.AppTheme.Light;
                MapStyleHelper.Reset(map);
                MapStyleHelper.Reset(mapDrivers);
                try
                {
                    StatusBar.SetColor(Microsoft.Maui.Graphics.Colors.White);
                    StatusBar.SetStyle(StatusBarStyle.DarkContent); //write dark text
                }
                catch (Exception xe)
                { }
                break;
        }
    }

    private void BtnLang_Clicked(object sender, EventArgs e)
    {
        try
        {
            // Each language action stores the culture code and calls App.ApplyLanguage. The button
            // label is built after that call, so it reads the resource strings once the new code
            // is in effect, and the UI reset runs last.
            ActionSheetConfig sheetConfig = new ActionSheetConfig().SetTitle(AppResources.SETTINGS_LANG).SetUseBottomSheet(false);
            sheetConfig.Add(AppResources.SETTINGS_LANG_OPT_ENGLISH, () =>
            {
                App.Config.LanguageCode = "en";
                App.ApplyLanguage();
                btnLang.Text = $"{AppResources.SETTINGS_LANG}: {AppResources.SETTINGS_LANG_OPT_ENGLISH}";
                App.ResetUILanguage();
            });
            sheetConfig.Add(AppResources.SETTINGS_LANG_OPT_CN, () =>
            {
                App.Config.LanguageCode = "zh-Hans";
                App.ApplyLanguage();
                btnLang.Text = $"{AppResources.SETTINGS_LANG}: {AppResources.SETTINGS_LANG_OPT_CN}";
                App.ResetUILanguage();
            });
            sheetConfig.Add(AppResources.SETTINGS_LANG_OPT_ZH, () =>
            {
                App.Config.LanguageCode = "zh-Hant";
                App.ApplyLanguage();
                btnLang.Text = $"{AppResources.SETTINGS_LANG}: {AppResources.SETTINGS_LANG_OPT_ZH}";
                App.ResetUILanguage();
            });
            sheetConfig.SetCancel(AppResources.TEXT_CANCEL);
            UserDialogs.Instance.ActionSheet(sheetConfig);
        }
        catch (Exception x)
        {
            vm.ErrorHandling(x, "");
        }
    }

    private async void email_click(object sender, EventArgs e)
    {
        try
        {
            // Contacting support requires a base price to have been entered; otherwise only a
            // message is shown.
            if (!vm.HasBasePriceInputted())
            {
                MessageBox.Show(AppResources.SETTINGS_BASEPRICE_CONTACT, "");
                return;
            }

            var r = await DisplayAlert(AppResources.Settings_ContactSupport_Btn, AppResources.CONTACT_POPUP, AppResources.TEXT_OK, AppResources.TEXT_CANCEL);
            if (r)
            {
                IAppVersion version = DependencyService.Get<IAppVersion>();
                // Builds a mailto URI whose subject carries the device model, the OS version
                // string, and the app version with its build number in brackets.
                await Launcher.OpenAsync(new Uri($"mailto:support@mail.example?subject=SolsaTo support, {DeviceInfo.Model} - {DeviceInfo.VersionString}, app version: {version.GetVersion()}[{version.GetBuild()}]"));
            }
        }
        catch (Exception ex)
        {
            vm.ErrorHandling(ex, "");
        }
    }

    async void debugclick(object sender, EventArgs e)
    {
        try
        {
            // Only every third tap does anything: taps 3, 6 and 9 pass the modulo check, and taps
            // 1, 2, 4 and 5 return early.
            debugTapCount++;
            if (debugTapCount % 3 != 0)
                return;

            ThreadPool.GetMaxThreads(out int maxWorker, out int maxIo);
            ThreadPool.GetMinThreads(out int minWorker, out int minIo);
            ThreadPool.GetAvailableThreads(out int freeWorker, out int freeIo);
            // Shows the thread pool limits and the threads currently available, for worker and I/O
            // threads.
            MessageBox.Show($"Max1:{maxWorker}, Max2:{maxIo}, Min1:{minWorker},Min2:{minIo}, A1:{freeWorker},A2:{freeIo}", "");


            PurchaseHelper ph = new PurchaseHelper();
            var result = await ph.RestorePurchase(false);
            // The premium check time is updated as soon as the restore call returns, whether or
            // not any purchase was found.
            App.Config.LastPremiumCheckTime = DateTime.Now;
            if (result == null)
            {
                MessageBox.Show("no purchase is found", "");
                return;
            }
            else
            {
                try
                {
                    if (result == null || result.Count == 0)
                    {
                        MessageBox.Show("no purchase is found", "");
                        return;
                    }
                    else
                    {
                        // Each non-null receipt is shown in its own message with its renewal flag,
                        // state, UTC transaction date and product id, followed by a final "ok".
                        foreach (var receipt in result)
                        {
                            if (receipt != null)
                            {
                                StringBuilder sb = new StringBuilder();
                                sb.AppendFormat("AutoRenewing: {0}\n,", receipt.AutoRenewing);
                                sb.AppendFormat("State: {0}\n,", receipt.State);
                                sb.AppendFormat("TransactionDateUtc: {0}\n,", receipt.TransactionDateUtc);
                                sb.AppendFormat("ProductId: {0},", receipt.ProductId);

                                MessageBox.Show(sb.ToString(), "");
                            }
                        }
                        MessageBox.Show("ok", "");
                    }
                }
                catch (Exception receiptEx)
                {
                    // Receipt errors are shown as the full exception text instead of going through
                    // the view model's error handling.
                    MessageBox.Show(receiptEx.ToString(), "");
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "");
        }
    }

    private void map_CameraIdled(object sender, Maui.GoogleMaps.CameraIdledEventArgs e)
    {
        // Zoom changes are not saved while the app is in the background.
        if (App.InBackground)
            return;

        if (App.Config.ZoomLevel != map.CameraPosition.Zoom)
        {
            App.Config.ZoomLevel = map.CameraPosition.Zoom;
        }
    }

    private void map_CameraMoveStarted(object sender, CameraMoveStartedEventArgs e)
    {
        // Only moves made by a user gesture change nextCenterTime. They set it to the largest
        // DateTime, which the current time never reaches. Programmatic camera moves leave it as it
        // is.
        if (e.IsGesture)
        {
            nextCenterTime = DateTime.MaxValue;
        }
    }

    private async void map_MyLocationButtonClicked(object sender, MyLocationButtonClickedEventArgs e)
    {
        // Marking the click handled means the page moves the camera itself, at the saved zoom
        // level, instead of relying on the map's default handling.
        e.Handled = true;
        // The position starts at (0,0) so that the finally block can tell whether a fix was
        // obtained. If the lookup fails, the position stays at zero and the camera does not move.
        Position position = new Position(0, 0);
        try
        {
            position = await vm.GetMyPosition(5);
            // After a successful fix, nextCenterTime is set ten seconds ahead.
            nextCenterTime = DateTime.Now.AddSeconds(10);
        }
        catch (Exception ex)
        {
            vm.ErrorHandling(ex, "unable to get location");
        }
        finally
        {
            if (position.Latitude != 0 && position.Longitude != 0)
            {
                await this.map.AnimateCamera(CameraUpdateFactory.NewCameraPosition(
                    new CameraPosition(position, App.Config.ZoomLevel)));
            }
        }
    }

    private async void map_MapLongClicked(object sender, MapLongClickedEventArgs e)
    {
        try
        {
            // The first pin within 0.4 of the pressed point is opened for editing. The method then
            // returns whatever the popup result, so a long-press near an existing pin never
            // creates a new one.
            foreach (var pin in this.map.Pins)
            {
                var d = Utils.Distance(e.Point.Latitude, e.Point.Longitude, pin.Position.Latitude, pin.Position.Longitude, 'K');
                if (d < 0.4) //400米
                {
                    EditPinResult editResult = await EditPinPopup.EditPin(pin);
                    if (editResult != null && editResult.IsOk)
                    {
                        if (editResult.Mode == EditMode.Delete)
                        {
                            // A pin is removed from the collection being enumerated only just
                            // before the return, so the loop does not go on over the changed
                            // collection.
                            this.map.Pins.Remove(pin);
                        }
                    }
                    return;
                }
            }
            // New pins are blocked behind the purchase prompt whenever vm.ShowPurchase() returns
            // true. Editing existing pins is not affected.
            if (vm.ShowPurchase())
            {
                PurchasePage.ShowPurchase();
                return;
            }

            EditPinResult newResult = await EditPinPopup.NewPin(e.Point);
            if (newResult == null || !newResult.IsOk)
            {
                return;
            }
            this.map.Pins.Add(newResult.Pin);
        }
        catch (Exception ex)
        {
            vm.SilentErrorHandling(ex);
        }
    }

    private void tab_SelectionChanged(object sender, TabSelectionChangedEventArgs e)
    {
        try
        {
            // Tab index 2 is treated as the drivers tab. Any other index clears
            // vm.IsDriversTabActive.
            if (e.NewIndex == 2)
            {
                vm.IsDriversTabActive = true;
                driver_tab_showing();
            }
            else
            {
                vm.IsDriversTabActive = false;
            }
        }
        catch (Exception ex)
        {
            vm.SilentErrorHandling(ex);
        }
    }

    private void driver_tab_showing()
    {
        //load location
        if (!drivertab_loaded)
        {
            drivertab_loaded = true;

            var pos = vm.GetLastKnownPosition();
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    // The camera move waits 500 ms. Any exception from the delayed animation is
                    // swallowed so it cannot reach the main thread.
                    await Task.Delay(500);
                    await mapDrivers.AnimateCamera(CameraUpdateFactory.NewCameraPosition(
                       new CameraPosition(pos, App.Config.DriverMapZoomLevel)));
                }
                catch (Exception ex) { }
            });
            vm.RefreshOnlineDrivers();
        }
    }

    void UpdateEventPins()
    {
        // Adds one pin per event without clearing first. Callers clear the pins beforehand, and
        // events are re-added after the driver pins in every tier.
        foreach (var evt in vm.Events)
        {
            // An anchor of (0.5, 1) puts the bottom centre of the icon on the event's position.
            Pin pin = new Pin
            {
                Type = PinType.Generic,
                Position = new Position(evt.Latitude, evt.Longitude),
                Anchor = new Point(0.5, 1),
            };

            // Only four type strings get a label and an icon. Any other type still gets a pin, but
            // with no label and the default marker.
            switch (evt.Type)
            {
                case "Roadblock":
                    pin.Label = AppResources.DRIVERS_ALERT_TYPE_RB;
                    pin.Icon = BitmapDescriptorFactory.FromBundle("police64");
                    break;
                case "Construction":
                    pin.Label = AppResources.DRIVERS_ALERT_TYPE_RW;
                    pin.Icon = BitmapDescriptorFactory.FromBundle("roadwork64");
                    break;
                case "Ticket":
                    pin.Label = AppResources.DRIVERS_ALERT_TYPE_TICKET;
                    pin.Icon = BitmapDescriptorFactory.FromBundle("ticket64");
                    break;
                case "Accident":
                    pin.Label = AppResources.DRIVERS_ALERT_TYPE_ACCT;
                    pin.Icon = BitmapDescriptorFactory.FromBundle("accident64");
                    break;
            }
            // The Tag carries the event so that mapDrivers_PinClicked can open it later.
            pin.Tag = evt;

            mapDrivers.Pins.Add(pin);
        }
    }

    private async void btnLoadDrivers_Clicked(object sender, EventArgs e)
    {
        try
        {
            // Non-premium users get the buy or restore dialog. Premium users must also be active
            // before a refresh is allowed.
            if (!App.Config.IsPremium)
            {
                await BuyOrRestoreDialog();
                return;
            }

            if (!vm.IsActive)
            {
                MessageBox.Show(AppResources.DRIVER_BTN_REFRESH_NOT_ONLINE, "");
                return;
            }

            vm.RefreshOnlineDrivers();
        }
        catch (Exception ex)
        {
            vm.ErrorHandling(ex, "");
        }
    }

    void UpdateDriverPins()
    {
        // There are three zoom tiers. Below 12, tier 3 clusters drivers by 5-character geohash.
        // From 12 up to below 14, tier 1 clusters them by 6-character geohash. At 14 and above,
        // tier 2 shows one car pin per driver. Pins are rebuilt only when the tier differs from
        // lastZoomValue.
        if (mapDrivers.CameraPosition.Zoom < 12)
        {
            if (lastZoomValue != 3)
            {
                UpdateDriverPinsByZooms(12);
                lastZoomValue = 3;
                UpdateEventPins();
            }
            return;
        }

        if (mapDrivers.CameraPosition.Zoom < 14)
        {
            if (lastZoomValue != 1)
            {
                // Passing 12 as the threshold at zoom levels from 12 up to below 14 makes
                // UpdateDriverPinsByZooms pick the finer 6-character geohash. For example, at zoom
                // 13.2 the zoom is not below 12, so Geohash6 is used.
                UpdateDriverPinsByZooms(12);
                lastZoomValue = 1;
                UpdateEventPins();
            }
            return;
        }

        if (lastZoomValue != 2)
        {
            mapDrivers.Pins.Clear();
            foreach (var d in vm.Drivers)
            {
                // Individual driver pins use the driver's Email as the label and have no Tag, so
                // tapping them does nothing in mapDrivers_PinClicked.
                Pin pin = new Pin
                {
                    Type = PinType.Place,
                    Label = d.Email,
                    Icon = BitmapDescriptorFactory.FromBundle("car32"),
                    Position = new Position(d.Latitude, d.Longitude)
                };
                mapDrivers.Pins.Add(pin);
            }
            lastZoomValue = 2;
            UpdateEventPins();
        }
    }

    /// <summary>
    /// Clears the drivers map and adds one cluster pin per distinct geohash. A null geohash is
    /// skipped.
    /// </summary>
    void UpdateDriverPinsByZooms(double smallestZoom)
    {
        mapDrivers.Pins.Clear();
        List<string> geoHash;
        if (mapDrivers.CameraPosition.Zoom < smallestZoom)
        {
            geoHash = vm.Drivers.Select(x => x.Geohash5).Distinct().ToList();
        }
        else
        {
            geoHash = vm.Drivers.Select(x => x.Geohash6).Distinct().ToList();
        }

        var hasher = new Geohash.Geohasher();
        foreach (var geo in geoHash)
        {
            if (geo != null)
            {
                var box = hasher.GetBoundingBox(geo);

                // The cluster pin sits at the midpoint of the geohash bounding box. For example, a
                // box spanning latitudes 22.28 to 22.30 gives a centre latitude of 22.29.
                var centerLat = (box.MinLat + box.MaxLat) / 2;
                var centerLng = (box.MinLng + box.MaxLng) / 2;

                int n;
                if (mapDrivers.CameraPosition.Zoom < smallestZoom)
                {
                    // The count uses the same geohash length as the grouping above, so n is the
                    // number of drivers in that cell.
                    n = vm.Drivers.Where(x => x.Geohash5.SafeEquals(geo)).Count();
                }
                else
                {
                    n = vm.Drivers.Where(x => x.Geohash6.SafeEquals(geo)).Count();
                }

                var view = new BindingPinView();
                view.SetNumberOfCars(n);

                // The icon is rendered from a view that shows the car count n.
                BitmapDescriptor bitmap = BitmapDescriptorFactory.FromView(() => view);

                Pin pin = new Pin
                {
                    Type = PinType.Generic,
                    Icon = bitmap,
                    Label = "",
                    Position = new Position(centerLat, centerLng)
                };
                mapDrivers.Pins.Add(pin);
            }
        }
    }

    private void mapDrivers_CameraIdled(object sender, CameraIdledEventArgs e)
    {
        // The drivers map zoom is saved on every idle, separately from the first map's zoom.
        if (App.Config.DriverMapZoomLevel != mapDrivers.CameraPosition.Zoom)
        {
            App.Config.DriverMapZoomLevel = mapDrivers.CameraPosition.Zoom;
        }

        try
        {
            // Pins are rebuilt only once a driver list exists, and only if the zoom tier has
            // changed.
            if (vm.Drivers != null)
            {
                UpdateDriverPins();
            }
        }
        catch (Exception ex)
        {
            vm.SilentErrorHandling(ex);
        }
    }

    private async void Button_Clicked(object sender, EventArgs e)
    {
        var updater = new SurgeUpdater();
        // Runs the surge alert check once, at the current position.
        var p = await vm.GetMyPosition(5);
        updater.CheckAlertAndPush(p.Latitude, p.Longitude);
    }

    private async void mapDrivers_MapLongClicked(object sender, MapLongClickedEventArgs e)
    {
        try
        {
            var p = await vm.GetMyPosition(5);
            // A report placed by long-press must lie within 1 of the user's own position as
            // measured by Utils.Distance with 'K'. For example, a point 1.3 away only shows the
            // too-far toast.
            var d = Utils.Distance(e.Point.Latitude, e.Point.Longitude, p.Latitude, p.Longitude, 'K');
            if (d > 1) //1километр
            {
                await MessageBox.Toast(AppResources.DRIVERS_MSG_TOOFAR, 3);
                return;
            }

            // After a successful report the drivers are refreshed so the map can pick up the
            // change. A failed or cancelled report changes nothing.
            var success = await ReportPage.ReportAlert(e.Point.Latitude, e.Point.Longitude);
            if (success)
            {
                vm.RefreshOnlineDrivers();
            }
        }
        catch (Exception ex)
        {
            vm.ErrorHandling(ex, "");
        }
    }

    private async void btnReport_Clicked(object sender, EventArgs e)
    {
        try
        {
            var p = await vm.GetMyPosition(5);

            // Reports an alert at the user's current position instead of at a chosen map point.
            var success = await ReportPage.ReportAlert(p.Latitude, p.Longitude);
            if (success)
            {
                vm.RefreshOnlineDrivers();
            }
        }
        catch (Exception ex)
        {
            vm.ErrorHandling(ex, "");
        }
    }

    private async void mapDrivers_PinClicked(object sender, PinClickedEventArgs e)
    {
        try
        {
            // Only pins whose Tag is a ReportingEvent open a view. Cluster pins and car pins have
            // no Tag and are ignored.
            if (e.Pin.Tag != null)
            {
                if (e.Pin.Tag is ReportingEvent)
                {
                    await ReportPage.ViewAlert(e.Pin.Tag as ReportingEvent);
                }
            }
        }
        catch (Exception ex)
        {
            vm.ErrorHandling(ex, "");
        }
    }
}
