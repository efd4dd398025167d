/*
 * Drives the running app through a Harness to check rules that span the view model, the saved
 * configuration and the server: when the driver's location is sent, how the free limit on
 * always-refreshed pins holds when a whole group is switched on, and when an ageing or rejected
 * access token leads to a refresh or a sign-out. Each test builds its own Harness in a using
 * block, so its disposal stops services and timers before the next test boots the app again.
 */
using DeviceStandIn;
using Microsoft.Maui.Devices.Sensors;
using Newtonsoft.Json;
using SolsaTo.Data;
using SolsaTo.ViewModels;
using SolsaTo.Views;

namespace SolsaTo.Tests;

/// <summary>Rules and error paths that need the running app.</summary>
public class FlowRuleTests
{
    [Fact]
    public void Location_is_uploaded_after_100_m_and_30_s_and_at_once_when_going_offline()
    {
        using var h = new Harness();
        var vm = Harness.Ui(() => new MainViewModel());
        // Upload runs UploadLocation on the UI thread and waits for its task; Uploaded reads the
        // latitude the server last stored for the signed-in rider.
        void Upload(double lat) => Harness.Ui(() => vm.UploadLocation(new Location(lat, Harness.Lon))).Wait();
        double Uploaded() => (double)Harness.Server.Drivers[Harness.Server.RiderId]["Latitude"];

        Harness.Ui(() => App.Config.IsActive = true);
        Upload(22.30);
        Assert.Equal(22.30, Uploaded());
        Upload(22.302);                      // 220 m on, but within 30 s
        Upload(22.3004);                     // 40 m
        // 0.002° of latitude is about 220 m and 0.0004° about 44 m, so neither replaces the first
        // upload: one comes too soon, the other is both too soon and too short.
        Assert.Equal(22.30, Uploaded());
        Assert.True((bool)Harness.Server.Drivers[Harness.Server.RiderId]["Online"]);

        // Going offline is sent even though 0.0001° (about 11 m) is far under 100 m; the server
        // record turns Online false while its latitude stays at 22.30.
        Harness.Ui(() => App.Config.IsActive = false);
        Upload(22.3001);
        Assert.False((bool)Harness.Server.Drivers[Harness.Server.RiderId]["Online"]);
        Assert.Equal(22.30, Uploaded());

        // With the server cleared and an empty UserId, an upload while online must leave the
        // drivers table empty.
        Harness.Server.Reset();
        Harness.Ui(() => { App.Config.UserId = ""; App.Config.IsActive = true; });
        Upload(22.5);
        Assert.Empty(Harness.Server.Drivers);
    }

    [Fact]
    public void A_group_switch_past_the_free_limit_stays_within_the_limit_and_shows_off()
    {
        // Only Harbour and Pier are in group Work; switching the group on must refuse Pier, keep
        // at most two always-refreshed pins and turn the group switch back off.
        using var h = new Harness(prefs: p => Harness.SavedPins(p, new SavedPin { Name = "My Location" },
            new SavedPin { Name = "Harbour", Latitude = 22.33, Longitude = 114.19, Group = "Work" }, new SavedPin { Name = "Pier", Latitude = 22.35, Longitude = 114.2, Group = "Work" }));
        h.Phone.Tap("List");
        h.Phone.SetRowSwitch("Work", true);
        h.WaitShown("You have reached the number of pins that can always refresh.");
        var stored = h.Stored();
        Assert.False(stored.Single(p => p.Name == "Pier").AlwaysRefresh);
        Assert.True(stored.Count(p => p.AlwaysRefresh) <= 2);
        Assert.False(App.Config.Groups.Single().IsChecked);
    }

    [Fact]
    public void A_rejected_access_token_in_a_surge_refresh_logs_the_driver_out()
    {
        // The server does not accept this token, so the surge refresh that the hour-old
        // LastUpdateTime starts must end on the login page with HasLogOn false.
        using var h = new Harness(prefs: p => p.Preferences.Set("UserAccessToken", "revoked"));
        Harness.Ui(() =>
        {
            App.Config.LastUpdateTime = DateTime.Now.AddHours(-1);
            App.Config.IsActive = true;
        });
        h.Phone.WaitFor(() => h.Phone.Top is LoginPage, what: "logged out");
        Assert.False(App.Config.HasLogOn);
    }

    [Fact]
    public void A_token_near_expiry_is_refreshed_and_an_expired_one_logs_out()
    {
        // A token three days from expiry is replaced by one lasting over 28 days and the main page
        // stays; one that expired a day ago sends the app to the login page.
        using (var h = new Harness(prefs: p => p.Preferences.Set("UserAccessTokenExpiryTime", DateTime.UtcNow.AddDays(3))))
        {
            h.Phone.WaitFor(() => App.Config.UserAccessTokenExpiryTime > DateTime.UtcNow.AddDays(28), what: "token refreshed");
            Assert.IsType<MainPage>(h.Phone.Top);
        }
        using (var h = new Harness(prefs: p => p.Preferences.Set("UserAccessTokenExpiryTime", DateTime.UtcNow.AddDays(-1))))
            h.Phone.WaitFor(() => h.Phone.Top is LoginPage, what: "logged out");
    }
}
