/*
 * Checks what the main page's map and interval timer do once the app runs: pausing and resuming,
 * drawing saved pins with their surge icons, and refreshing surge for pins near the driver. Each
 * test writes the server's surge table with Harness.Surge and the base prices with BasePrices
 * before calling Active, so the refresh that follows has fares to divide. Pins and labels are read
 * through Harness.Ui because they belong to the UI thread.
 */
using DeviceStandIn;
using Newtonsoft.Json;
using SolsaTo.Data;

namespace SolsaTo.Tests;

public class MapTests
{
    // About 1 km north of the driver: in range, but not masked as "at my position".
    const double PinLat = 22.3090, PinLon = 114.1700;

    /// <summary>Online, with the last refresh an hour ago: the interval timer refreshes at its next tick.</summary>
    static void Active() => Harness.Ui(() =>
    {
        App.Config.LastUpdateTime = DateTime.Now.AddHours(-1);
        App.Config.IsActive = true;
    });

    [Fact]
    public void Sleep_saves_requests_and_resume_restarts_the_timer_and_checks_the_purchase()
    {
        // IsActive with a refresh stamped just now means the countdown starts without an immediate
        // refresh.
        using var h = new Harness(prefs: p =>
        {
            p.Preferences.Set("IsActive", true);
            p.Preferences.Set("LastUpdateTimeUtc", DateTime.Now.ToUTC());
        });
        var label = Harness.Ui(() => (Microsoft.Maui.Controls.Label)h.Main.FindByName("lblInterval"));
        h.Phone.WaitFor(() => label.Text?.StartsWith("Next update in") == true, what: "countdown");
        Harness.Ui(() => App.Config.AddRequest());

        // Sleep must have saved the one request counted by AddRequest; after that, blanking the
        // label and settling 700 ms leaves it blank, which shows the countdown no longer updates
        // it while asleep.
        h.Phone.Sleep();
        Assert.Single(JsonConvert.DeserializeObject<List<DateTime>>(h.Phone.Preferences.Get("RequestTimeStamps", "")));
        h.Phone.Settle(700);
        Harness.Ui(() => label.Text = "");
        h.Phone.Settle(700);
        Assert.Equal("", Harness.Ui(() => label.Text));

        // The purchase exists only on the phone and the last premium check is two days old, so
        // resuming must restart the countdown, ask the licence server again, lose premium and
        // stamp a new check time.
        h.GivePremium();
        Harness.Ui(() => App.Config.LastPremiumCheckTime = DateTime.Now.AddDays(-2));
        h.Phone.Resume();
        h.Phone.WaitFor(() => label.Text?.StartsWith("Next update in") == true, what: "countdown after resume");
        h.Phone.WaitFor(() => !App.Config.IsPremium, what: "purchase re-checked with the licence server");
        Assert.True(App.Config.LastPremiumCheckTime > DateTime.Now.AddMinutes(-1));
    }

    [Fact]
    public void Saved_pins_show_on_the_map_with_surge_icons_and_my_location_follows_the_gps()
    {
        using var h = new Harness(prefs: p =>
        {
            Harness.SavedPins(p, new SavedPin { Name = "My Location" }, new SavedPin { Name = "Harbour", Latitude = PinLat, Longitude = PinLon });
        });
        h.BasePrices();
        // The surge place sits on Harbour with a 0.5 km radius; the driver is about 1 km south
        // (0.009° of latitude), outside it.
        Harness.Surge((PinLat, PinLon, 1.5m));
        var map = h.Map("map");
        // Before any refresh only Harbour is drawn; the My Location pin appears after a refresh,
        // placed at the GPS fix.
        Assert.Equal(new[] { "Harbour" }, Harness.Ui(() => map.Pins.Select(p => p.Label).ToArray()));
        Active();

        h.Phone.WaitFor(() => map.Pins.Any(p => p.Label == "My Location"), what: "my location pin");
        var me = Harness.Ui(() => map.Pins.First(p => p.Label == "My Location"));
        Assert.Equal((Harness.Lat, Harness.Lon), (me.Position.Latitude, me.Position.Longitude));
        h.Phone.WaitFor(() => map.Pins.First(p => p.Label == "Harbour").Icon?.View is BindingPinView, what: "surge icon");
        var icon = (BindingPinView)Harness.Ui(() => map.Pins.First(p => p.Label == "Harbour").Icon.View);
        // Each checked fare type shows its Initial and multiplier on its own line: X from UberX
        // and B from Black, both at 1.5 here.
        Assert.Equal("X1.5\nB1.5", icon.Display);
    }

    [Fact]
    public void The_interval_timer_refreshes_surge_of_pins_in_range_and_adds_new_fare_types()
    {
        using var h = new Harness(prefs: p =>
        {
            // Airport is about 26 km west of the driver (0.252° of longitude at this latitude), so
            // it must be reported out of range while Harbour gets its surge.
            Harness.SavedPins(p, new SavedPin { Name = "My Location" }, new SavedPin { Name = "Harbour", Latitude = PinLat, Longitude = PinLon },
                new SavedPin { Name = "Airport", Latitude = 22.308, Longitude = 113.918 });
        });
        h.BasePrices();
        Harness.Surge((PinLat, PinLon, 1.5m));
        Active();
        var harbour = Harness.Ui(() => App.Config.Pins.First(p => p.Name == "Harbour"));
        h.Phone.WaitFor(() => harbour.HighestSurge > 0, what: "surge at Harbour");
        Assert.Equal(1.5, harbour.HighestSurge);
        Assert.StartsWith("UberX:1.5; Black:1.5", harbour.FullSurge);
        // The title adds the fare type with the highest surge and its value, UberX at 1.5.
        Assert.Equal("Harbour [UberX 1.5]", harbour.Title);
        Assert.Equal("Out of range", Harness.Ui(() => App.Config.Pins.First(p => p.Name == "Airport").FullSurge));
        // The fares returned by the refresh carry three types beyond the two with base prices, and
        // the new ones are added checked for the list and for notifications.
        h.Phone.WaitFor(() => App.Config.PriceFilter.Count == 5, what: "new fare types");
        Assert.Contains(App.Config.PriceFilter, f => f.Name == "UberXL" && f.IsChecked && f.IsCheckedNotification);
        var label = Harness.Ui(() => (Microsoft.Maui.Controls.Label)h.Main.FindByName("lblInterval"));
        h.Phone.WaitFor(() => label.Text?.StartsWith("Next update in 2 min") == true, what: "countdown");

        // A failed position fix gives (0,0): my location keeps its last place and still gets fares.
        var me = App.Config.Pins[0];
        // RefreshSurge is called directly; with (0,0) My Location keeps the harness GPS fix and,
        // being outside the surge circle, gets a highest surge of 1.
        new Helpers.SurgeUpdater().RefreshSurge(0, 0);
        Assert.Equal((Harness.Lat, Harness.Lon), (me.Latitude, me.Longitude));
        Assert.Equal(1, me.HighestSurge);
    }
}
