/*
 * Checks the settings page end to end: each choice is made by tapping and answering a prompt or
 * setting a control, then read back from the stored preferences, App.Config and what the screen
 * shows. The theme test also looks at both maps and the status bar, the language test at a rebuilt
 * main page, and the background-job test at the services running after start.
 */
using DeviceStandIn;
using Newtonsoft.Json;
using SolsaTo.Data;
using SolsaTo.Views;

namespace SolsaTo.Tests;

public class SettingsTests
{
    [Fact]
    public void Update_interval_of_one_or_two_minutes_is_premium_only()
    {
        // A free user picking 1 minute gets the premium alert and keeps the default 3; 5 minutes
        // is stored and shown on the button; after a purchase 1 minute is accepted.
        using var h = new Harness();
        h.Phone.Tap("Settings");
        h.Phone.Tap("Update interval");
        h.Phone.Answer("1 minute");
        h.WaitShown("[alert]  | This is a premium feature.");
        Assert.Equal(3, App.Config.MyUpdateInterval);
        h.Phone.Tap("Update interval");
        h.Phone.Answer("5 minutes");
        Assert.Equal(5, h.Phone.Preferences.Get("UpdateInterval", 0));
        Assert.Contains("  button: Update interval: 5 minutes", h.Phone.Show());
        h.GivePremium();
        h.Phone.Tap("Update interval: 5 minutes");
        h.Phone.Answer("1 minute");
        Assert.Equal(1, App.Config.MyUpdateInterval);
    }

    [Fact]
    public void Thresholds_are_rounded_stored_and_shown_on_the_surge_icons_and_the_radius_is_stored()
    {
        using var h = new Harness();
        h.Phone.Tap("Settings");
        // Slider values are rounded to one decimal before storing, 1.87 to 1.9 and 2.64 to 2.6,
        // and the rounded values label the surge icon buttons.
        h.Phone.Set("slid_notification_threshold", "1.87");
        h.Phone.Set("slid_notification_thresholdB", "2.64");
        Assert.Equal(1.9, h.Phone.Preferences.Get("NotificationThreshold", 0.0));
        Assert.Equal(2.6, h.Phone.Preferences.Get("NotificationThresholdB", 0.0));
        var shown = h.Phone.Show();
        Assert.Contains("  button: 1.9x", shown);
        Assert.Contains("  button: 2.6x", shown);

        // The radius is stored as entered; tapping its label opens an alert explaining it.
        h.Phone.Set("Notification radius", "8");
        Assert.Equal(8.0, h.Phone.Preferences.Get("NotificationRadius", 0.0));
        h.Phone.Tap("Notification radius");
        h.WaitShown("[alert] Notification radius | Only pins within this distance");
    }

    [Fact]
    public void Theme_choice_styles_the_app_and_both_maps()
    {
        using var h = new Harness();
        h.Phone.Tap("Settings");
        // The harness stores ThemeOption 2, shown as Light; Dark stores 1, sets the app theme,
        // styles both maps and switches the status bar to LightContent.
        h.Phone.Tap("Theme: Light");
        h.Phone.Answer("Dark");
        Assert.Equal(1, h.Phone.Preferences.Get("ThemeOption", -1));
        Assert.Equal(AppTheme.Dark, Harness.Ui(() => Application.Current.UserAppTheme));
        Assert.NotNull(h.Map("map").MapStyle);
        Assert.NotNull(h.Map("mapDrivers").MapStyle);
        Assert.Contains("[status bar] style LightContent", Screen.Lines);

        // Automatic follows the sunrise and sunset in RuntimeConfig: light with no map style by
        // day, dark otherwise.
        h.Phone.Tap("Theme: Dark");
        h.Phone.Answer("Automatic");
        var now = DateTime.Now;
        bool day = now > App.RuntimeConfig.Sunrise && now < App.RuntimeConfig.Sunset;
        Assert.Equal(day ? AppTheme.Light : AppTheme.Dark, Harness.Ui(() => Application.Current.UserAppTheme));
        Assert.Equal(day, h.Map("map").MapStyle == null);
    }

    [Fact]
    public void Language_choice_rebuilds_the_page_in_that_language()
    {
        try
        {
            // Picking a language stores its code and replaces the main page with a new one
            // labelled in that language; the second pick is made through the Chinese labels.
            using var h = new Harness();
            var before = h.Main;
            h.Phone.Tap("Settings");
            h.Phone.Tap("Language");
            h.Phone.Answer("简体中文");
            h.Phone.WaitFor(() => h.Phone.Top is MainPage m && m != before, what: "new main page");
            Assert.Equal("zh-Hans", h.Phone.Preferences.Get("LanguageCode", ""));
            var shown = h.Phone.Show();
            Assert.True(shown.Contains("  button: 地图"), string.Join("\n", shown));
            Assert.Contains("  button: 设定", shown);
            h.Phone.Tap("设定");
            h.Phone.Tap("语言");
            h.Phone.Answer("繁體中文");
            h.Phone.WaitFor(() => h.Phone.Show().Contains("  button: 地圖"), what: "traditional Chinese");
        }
        finally
        {
            // The language choice changes the default and UI-thread cultures, so both are set back
            // to English even when an assertion fails, or later tests would read translated
            // labels.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new System.Globalization.CultureInfo("en");
            UiThread.Current.Invoke(() => System.Threading.Thread.CurrentThread.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en"));
        }
    }

    [Fact]
    public void Background_job_off_is_stored_and_the_service_is_then_not_started()
    {
        using (var h = new Harness())
        {
            // The harness stops all services before booting, so a running service here was started
            // by the app.
            Assert.NotEmpty(Android.App.Application.Context.RunningServices);
            h.Phone.Tap("Settings");
            h.Phone.Tap("Background job");
            h.Phone.Answer("Off");
            Assert.True(h.Phone.Preferences.Get("DisableBackgroundJob", false));
            // Asking the system for background location stops at the permission check here.
            h.Phone.Tap("Location settings");
            Assert.DoesNotContain(Screen.Lines, l => l.Contains("Background location is already allowed"));
        }
        // With DisableBackgroundJob stored before start, the app starts no service.
        using (var h = new Harness(prefs: p => p.Preferences.Set("DisableBackgroundJob", true)))
            Assert.Empty(Android.App.Application.Context.RunningServices);
    }
}
