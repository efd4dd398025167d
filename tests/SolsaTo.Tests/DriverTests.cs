/*
 * Tests of the drivers' map and road events, running the app against the test server, which keeps
 * online drivers and reported events in dictionaries the tests inspect. DriverTests covers going
 * online and offline, the premium-only list of nearby drivers grouped by geohash, and reporting an
 * event. EventTests covers opening, verifying and disputing an event, and the proximity alerts.
 * Events are mostly created directly through Harness.Report, and the app is then expected to find
 * them.
 */
using DeviceStandIn;
using Maui.GoogleMaps;
using SolsaTo.Data;
using SolsaTo.Helpers;
using SolsaTo.Views;

namespace SolsaTo.Tests;

public class DriverTests
{
    /// <summary>
    /// True only when the server holds a record for the rider and its Online flag is set. A missing
    /// record counts as offline.
    /// </summary>
    static bool Online(string rider) => Harness.Server.Drivers.TryGetValue(rider, out var d) && (bool)d["Online"];

    [Fact]
    public void Going_online_uploads_the_location_and_going_offline_sends_offline()
    {
        using var h = new Harness();
        // The switch is found by its current label: it reads Offline and is turned on, and below
        // it reads Online and is turned off.
        h.Phone.Set("Offline", "on");
        h.Phone.WaitFor(() => Online(Harness.Server.RiderId), what: "location uploaded");
        var driver = Harness.Server.Drivers[Harness.Server.RiderId];
        Assert.Equal(Harness.Lat, (double)driver["Latitude"]);
        // The uploaded record carries a 6-character geohash of the phone's position, matched here
        // by encoding the same point.
        Assert.Equal(new Geohash.Geohasher().Encode(Harness.Lat, Harness.Lon, 6), (string)driver["Geohash6"]);
        Assert.Equal("HK", (string)driver["Country"]);
        Assert.Contains(h.Phone.Show(), l => l == "  label: Online");

        h.Phone.Set("Online", "off");
        h.Phone.WaitFor(() => !Online(Harness.Server.RiderId), what: "offline sent");
    }

    [Fact]
    public void Drivers_nearby_are_premium_and_show_grouped_by_geohash_at_low_zoom()
    {
        // Zoom level 11 is saved before the app starts, so the map opens zoomed out far enough to
        // group drivers.
        using var h = new Harness(prefs: p => p.Preferences.Set("DriverMapZoomLevel", 11.0));
        h.Phone.Set("Offline", "on");
        h.Phone.WaitFor(() => Online(Harness.Server.RiderId), what: "online");
        // The event is 0.002° north, about 222 m, so it falls within the map's view.
        var eventId = Harness.Report("Roadblock", Harness.Lat + 0.002, Harness.Lon);
        h.Phone.Tap("Drivers");
        h.Phone.Tap("Load drivers");
        h.WaitShown("[sheet] This is a premium feature.");
        h.Phone.Answer(Dialogs.CancelAnswer);

        h.GivePremium();
        h.Phone.Tap("Load drivers");
        h.Phone.WaitFor(() => h.Main.BindingContext is ViewModels.MainViewModel vm && vm.TotalOnlineDrivers == 1, what: "one driver");
        var map = h.Map("mapDrivers");
        h.Phone.WaitFor(() => map.Pins.Count == 2, what: "cluster and event pins");
        // The cluster pin has no Tag; the event pin carries its ReportingEvent as its Tag.
        var cluster = Harness.Ui(() => map.Pins.First(p => p.Tag == null));
        Assert.Equal("1", ((BindingPinView)cluster.Icon.View).Display);
        var box = new Geohash.Geohasher().GetBoundingBox(new Geohash.Geohasher().Encode(Harness.Lat, Harness.Lon, 5));
        // At this zoom drivers are grouped by 5-character geohash, and the cluster sits at the
        // centre latitude of that cell.
        Assert.Equal((box.MinLat + box.MaxLat) / 2, cluster.Position.Latitude, 6);
        Assert.Equal(eventId, Harness.Ui(() => ((ReportingEvent)map.Pins.Single(p => p.Tag != null).Tag).Id));

        // At zoom 15 the group breaks up into one car pin per driver, labelled with the driver's
        // email.
        h.Phone.Drag("mapDrivers", Harness.Lat, Harness.Lon, 15);
        Assert.Contains(map.Pins, p => p.Label == Harness.Server.RiderEmail && p.Icon.BundleName == "car32");
    }

    [Fact]
    public void A_road_event_is_reported_with_type_and_text_and_too_far_a_press_is_refused()
    {
        using var h = new Harness();
        h.Phone.Tap("Drivers");
        // 0.02° of latitude is about 2.2 km, beyond the 1 km limit for reports, so the press is
        // refused.
        h.Phone.LongPress("mapDrivers", Harness.Lat + 0.02, Harness.Lon);
        h.WaitShown("You can only report events within 1 km of your position.");

        h.Phone.Tap("Report");
        h.Phone.WaitFor(() => h.Showing<ReportPage>(), what: "report page");
        h.Phone.Tap("Roadblock");
        h.Phone.Set("Description (optional)", "Police check");
        // Attaching a photo asks for the camera permission, which this device stand-in can't answer.
        h.Phone.Tap("\uf030");
        h.Phone.Tap("OK");
        h.WaitShown("Thank you for your report!");
        var evt = Harness.Server.Events.Values.Single(e => (string)e["Description"] == "Police check");
        Assert.Equal("Roadblock", (string)evt["Type"]);
        Assert.Equal(Harness.Lat, (double)evt["Latitude"]);
        // No photo was taken, so the event is stored without an attachment.
        Assert.False((bool)evt["HasAttachment"]);
    }
}

public class EventTests
{
    [Fact]
    public void An_event_pin_opens_the_report_which_is_verified_once_and_its_photo_opens_full_screen()
    {
        using var h = new Harness();
        h.GivePremium();
        // The attachment is a small byte payload, enough for the report to have a photo to open.
        var id = Harness.Report("Accident", Harness.Lat + 0.002, Harness.Lon, new MemoryStream(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }));
        h.Phone.Tap("Drivers");
        h.Phone.WaitFor(() => h.Map("mapDrivers").Pins.Any(p => p.Label == "Accident"), what: "event pin");
        h.Phone.TapPin("mapDrivers", "Accident");
        h.Phone.WaitFor(() => h.Showing<ReportPage>(), what: "report page");
        var shown = h.Phone.Show();
        // The description Harness.Report wrote, the type followed by " here", and the event's age
        // appear on the page.
        Assert.Contains("  label: Accident here", shown);
        Assert.Contains("  label: just now", shown);

        h.Phone.Tap("img");
        h.Phone.WaitFor(() => h.Phone.Top is PhotoViewer, what: "photo viewer");
        // The photo viewer switches the activity window to full screen, and closing it clears the
        // flag.
        Assert.True(Android.App.Activity.Current.Window.Flags.HasFlag(Android.Views.WindowManagerFlags.Fullscreen));
        h.Phone.Tap("photo");
        h.Phone.WaitFor(() => h.Showing<ReportPage>(), what: "report page again");
        Assert.False(Android.App.Activity.Current.Window.Flags.HasFlag(Android.Views.WindowManagerFlags.Fullscreen));

        h.Phone.Tap("Still there");
        h.WaitShown("Thank you for your report!");
        // A confirmation counts once on the server.
        Assert.Equal(1, (int)Harness.Server.Events[id]["Verify"]);
        h.Phone.TapPin("mapDrivers", "Accident");
        h.Phone.WaitFor(() => h.Showing<ReportPage>(), what: "report page");
        h.Phone.Tap("Not there");
        // A second vote on the same event is not sent: Dispute stays 0 and the report page stays
        // open.
        Assert.Equal(0, (int)Harness.Server.Events[id]["Dispute"]);
        Assert.True(h.Showing<ReportPage>());
    }

    [Fact]
    public void Alerts_notify_up_to_three_new_events_within_a_kilometre_each_once()
    {
        using var h = new Harness();
        // Four roadblocks 0.001° apart, about 111 m to 444 m away, are all within a kilometre; the
        // ticket below, 0.05° or about 5.5 km away, is not.
        for (int i = 1; i <= 4; i++) Harness.Report("Roadblock", Harness.Lat + 0.001 * i, Harness.Lon);
        Harness.Report("Ticket", Harness.Lat + 0.05, Harness.Lon);
        int Notified() => Screen.Lines.Count(l => l.StartsWith("[notification] Roadblock"));
        h.Phone.Tap("Drivers");
        h.Phone.Tap("Check alerts");
        // One check notifies at most three events; the fourth waits for the next check.
        h.Phone.WaitFor(() => Notified() == 3, what: "three alerts");
        h.Phone.Tap("Check alerts");
        h.Phone.WaitFor(() => Notified() == 4, what: "the fourth alert");
        // The nearest event is 111 m away, and the notification includes the address the app
        // looked up for its position.
        Assert.True(Screen.Lines.Any(l => l.StartsWith("[notification] Roadblock 111 m away | Reported at") && l.Contains("Street near 22.3010, 114.1700")), string.Join("\n", Screen.Lines));
        h.Phone.Tap("Check alerts");
        // The wait lets any late notification appear before the count is checked, so events
        // already notified are not notified again.
        h.Phone.Settle(1000);
        Assert.Equal(4, Notified());
        Assert.DoesNotContain(Screen.Lines, l => l.StartsWith("[notification] Ticket"));

        // With the driver service out of reach the check ends quietly.
        Harness.Ui(() => App.Config.DriverApiBaseUrl = "http://127.0.0.1:9");
        h.Phone.Tap("Check alerts");
        h.Phone.Settle(1000);
        Assert.DoesNotContain(Screen.Lines, l => l.StartsWith("[crash]"));
    }
}
