/*
 * Works the pin screens the way a driver would, with long presses on the map, the edit-pin popup
 * and the list's switches, pickers, swipes and buttons, then checks that the map, App.Config and
 * the stored SavedPins preference agree. Free users hit limits on pin count, on always-refreshed
 * pins and on backup and restore, and GivePremium lifts them. PinTests covers adding, editing and
 * deleting pins; ListTests covers the list page, starting each test from the same four saved pins.
 */
using DeviceStandIn;
using Newtonsoft.Json;
using SolsaTo.Data;
using SolsaTo.Views;

namespace SolsaTo.Tests;

public class PinTests
{
    /// <summary>
    /// About 3.3 km north and 2 km east of the harness GPS fix, away from the other pins these
    /// tests place.
    /// </summary>
    const double FarLat = 22.3300, FarLon = 114.1900;

    [Fact]
    public void Long_press_far_from_pins_adds_a_named_pin_and_a_free_user_at_the_limit_gets_the_purchase_page()
    {
        using var h = new Harness();
        // A press away from any pin opens an empty edit popup; the name and group set there must
        // reach the map, the stored pins and App.Config.Groups.
        h.Phone.LongPress("map", FarLat, FarLon);
        h.Phone.WaitFor(() => h.Showing<EditPinPopup>(), what: "edit pin popup");
        h.Phone.Set("Name", "Station");
        h.Phone.Set("Group", "Work");
        h.Phone.Tap("OK");
        h.Phone.WaitFor(() => h.Map("map").Pins.Any(p => p.Label == "Station"), what: "pin on map");
        Assert.Contains(h.Stored(), p => p.Name == "Station" && p.Group == "Work" && p.Latitude == FarLat);
        Assert.Contains(Harness.Ui(() => App.Config.Groups.Select(g => g.Name).ToList()), n => n == "Work");

        // B and C bring the stored count to four; the next long press then opens the purchase page
        // for a free user and adds nothing.
        h.AddSavedPin("B", 22.40, 114.20);
        h.AddSavedPin("C", 22.45, 114.20);
        h.Phone.LongPress("map", 22.50, 114.30);
        h.Phone.WaitFor(() => h.Showing<PurchasePage>(), what: "purchase page");
        Assert.Equal(4, h.Stored().Length);
    }

    [Fact]
    public void Pins_are_renamed_regrouped_and_deleted_from_map_list_and_storage()
    {
        using var h = new Harness(prefs: p => Harness.SavedPins(p, new SavedPin { Name = "My Location" },
            new SavedPin { Name = "Harbour", Latitude = FarLat, Longitude = FarLon }, new SavedPin { Name = "Pier", Latitude = 22.35, Longitude = 114.2 }));
        // 0.001° of latitude is about 111 m, close enough that the press edits Harbour instead of
        // adding a pin.
        h.Phone.LongPress("map", FarLat + 0.001, FarLon);
        h.Phone.Set("Name", "Harbour East");
        h.Phone.Tap("OK");
        h.Phone.WaitFor(() => h.Stored().Any(p => p.Name == "Harbour East"), what: "renamed pin");
        Assert.Contains(h.Map("map").Pins, p => p.Label == "Harbour East");

        h.Phone.Tap("List");
        // Swiping a list row to Group or Delete opens a prompt; the change is checked in storage,
        // and after a delete also on the map and in App.Config.Pins.
        h.Phone.Swipe("Pier", "Group");
        h.Phone.Set("Group", "Night");
        h.Phone.Tap("OK");
        h.Phone.WaitFor(() => h.Stored().Any(p => p.Name == "Pier" && p.Group == "Night"), what: "regrouped pin");

        h.Phone.Swipe("Harbour East", "Delete");
        h.Phone.Answer("Yes");
        h.Phone.WaitFor(() => !h.Stored().Any(p => p.Name == "Harbour East"), what: "deleted pin");
        Assert.DoesNotContain(h.Map("map").Pins, p => p.Label == "Harbour East");
        Assert.DoesNotContain(App.Config.Pins, p => p.Name == "Harbour East");
    }
}

public class ListTests
{
    /// <summary>
    /// My Location plus three pins, Harbour and Pier in group Work and Mall in none.
    /// </summary>
    static readonly SavedPin[] ThreePins =
    {
        new SavedPin { Name = "My Location" }, new SavedPin { Name = "Harbour", Latitude = 22.33, Longitude = 114.19, Group = "Work" },
        new SavedPin { Name = "Pier", Latitude = 22.35, Longitude = 114.2, Group = "Work" }, new SavedPin { Name = "Mall", Latitude = 22.36, Longitude = 114.21 }
    };

    [Fact]
    public void Always_refresh_keeps_the_free_limit_and_the_price_index_is_saved()
    {
        using var h = new Harness(prefs: p => Harness.SavedPins(p, ThreePins));
        h.Phone.Tap("List");
        // A row switch saves at once; for a free user Harbour is accepted, while Pier is refused
        // with a message and stays off both in memory and in storage.
        h.Phone.SetRowSwitch("Harbour", true);
        Assert.True(h.Stored().Single(p => p.Name == "Harbour").AlwaysRefresh);
        h.Phone.SetRowSwitch("Pier", true);
        h.WaitShown("You have reached the number of pins that can always refresh.");
        Assert.False(Harness.Ui(() => App.Config.Pins.Single(p => p.Name == "Pier").AlwaysRefresh));
        Assert.False(h.Stored().Single(p => p.Name == "Pier").AlwaysRefresh);

        // With a purchase in place the same switch on Pier is accepted.
        h.GivePremium();
        h.Phone.SetRowSwitch("Pier", true);
        Assert.True(h.Stored().Single(p => p.Name == "Pier").AlwaysRefresh);

        // Picking index 2 in Mall's row stores it as that pin's PriceIndex.
        h.Phone.SetRowPicker("Mall", 2);
        Assert.Equal(2, h.Stored().Single(p => p.Name == "Mall").PriceIndex);
    }

    [Fact]
    public void Group_switch_sets_its_pins_and_a_double_tap_renames_the_group()
    {
        using var h = new Harness(prefs: p => Harness.SavedPins(p, ThreePins));
        h.GivePremium();
        h.Phone.Tap("List");
        // With premium the group switch turns on every pin in Work.
        h.Phone.SetRowSwitch("Work", true);
        Assert.All(h.Stored().Where(p => p.Group == "Work"), p => Assert.True(p.AlwaysRefresh));

        // Two taps on the group header open a rename prompt; the answer moves both Work pins to
        // Office and renames the group.
        h.Phone.Tap("Work");
        h.Phone.Tap("Work");
        h.WaitShown("[prompt]");
        h.Phone.Answer("Office");
        h.Phone.WaitFor(() => h.Stored().Count(p => p.Group == "Office") == 2, what: "group renamed");
        Assert.Contains(App.Config.Groups, g => g.Name == "Office");
    }

    [Fact]
    public void Clear_removes_every_pin_but_my_location_after_confirmation()
    {
        using var h = new Harness(prefs: p => Harness.SavedPins(p, ThreePins));
        h.Phone.Tap("List");
        // Answering No keeps all four pins; Yes keeps only My Location and also empties the groups
        // and clears the other pins from the map.
        h.Phone.Tap("Clear pins");
        h.Phone.Answer("No");
        Assert.Equal(4, h.Stored().Length);
        h.Phone.Tap("Clear pins");
        h.Phone.Answer("Yes");
        Assert.Equal(new[] { "My Location" }, h.Stored().Select(p => p.Name));
        Assert.Empty(App.Config.Groups);
        Assert.DoesNotContain(h.Map("map").Pins, p => p.Label != "My Location");
    }

    [Fact]
    public void Backup_and_restore_are_premium_and_restore_merges_new_valid_pins()
    {
        using var h = new Harness(prefs: p => Harness.SavedPins(p, ThreePins));
        h.Phone.Tap("List");
        // A free user gets the premium sheet, and cancelling it sends nothing to the server.
        h.Phone.Tap("Back up");
        h.WaitShown("[sheet] This is a premium feature. [Buy/Restore purchase/Cancel]");
        h.Phone.Answer(Dialogs.CancelAnswer);
        Assert.False(Harness.Server.Configs.ContainsKey(Harness.Server.RiderId));

        h.GivePremium();
        h.Phone.Tap("Back up");
        h.WaitShown("Your pins have been backed up.");
        // After a purchase the backup reaches the server under the rider's id.
        Assert.Contains("Harbour", Harness.Server.Configs[Harness.Server.RiderId]);

        h.Phone.Swipe("Harbour", "Delete");
        h.Phone.Answer("Yes");
        h.Phone.WaitFor(() => !App.Config.Pins.Any(p => p.Name == "Harbour"), what: "deleted");
        // Restore brings back the deleted Harbour once and does not add a second Pier, which was
        // still present.
        h.Phone.Tap("Restore");
        h.WaitShown("Your pins have been restored.");
        Assert.Single(App.Config.Pins, p => p.Name == "Harbour");
        Assert.Single(App.Config.Pins, p => p.Name == "Pier");
        Assert.Contains(h.Map("map").Pins, p => p.Label == "Harbour");
    }
}
