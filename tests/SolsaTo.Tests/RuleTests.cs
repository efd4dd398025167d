/*
 * Checks the rules behind the app without starting it: surge from fares and base prices, purchase
 * validity and premium, price filter defaults, pin order, notification text, relative times and
 * distances. The constructor builds a Phone on a new temporary folder and resets App.Config, and
 * xUnit makes a new instance per test, so thresholds or price filters set in one test do not carry
 * into the next. Filter and Quote build the PriceDisplayOption and Price records the rules read.
 */
using DeviceStandIn;
using Plugin.InAppBilling;
using SolsaTo.Data;
using SolsaTo.Helpers;
using SolsaTo.ViewModels;

namespace SolsaTo.Tests;

/// <summary>The rules the jobs rest on, on a prepared device without a running app.</summary>
public class RuleTests
{
    public RuleTests()
    {
        new Phone(Path.Combine(Path.GetTempPath(), "solsato-tests", Guid.NewGuid().ToString("N")));
        App.ResetConfig();
        App.RuntimeConfig.IsGhost = false;
    }

    /// <summary>
    /// Adds a price filter with up to four base prices, one for each price index 0 to 3; the fifth
    /// is set directly in the test.
    /// </summary>
    static void Filter(string name, decimal? b1, decimal? b2 = null, decimal? b3 = null, decimal? b4 = null, bool map = false, bool notify = false, string initial = null)
        => App.Config.PriceFilter.Add(new PriceDisplayOption { Name = name, BasePrice = b1, BasePrice2 = b2, BasePrice3 = b3, BasePrice4 = b4, IsCheckedMap = map, IsCheckedNotification = notify, Initial = initial });

    /// <summary>
    /// Builds a quote whose low_estimate is the fare and whose index picks the base price it is
    /// divided by.
    /// </summary>
    static Price Quote(string name, decimal? low, int index = 0) => new Price { display_name = name, low_estimate = low, price_idx = index };

    [Fact]
    public void Surge_is_the_fare_over_the_base_price_of_the_chosen_index()
    {
        // Surge is low_estimate over the base price at the quote's index, matched on name
        // regardless of case: 37.5 / 25 = 1.5, and 40 / 20 = 2.0 at index 1; a ratio such as 20 /
        // 25 = 0.8 is raised to 1.0.
        Filter("UberX", 25, 20, 0, null);
        Assert.Equal(1.5m, Quote("uberx", 37.5m).surge_multiplier);
        Assert.Equal(2.2m, Quote("UberX", 56.25m).surge_multiplier);    // 2.25 rounds to even
        Assert.Equal(2.0m, Quote("UberX", 40m, 1).surge_multiplier);
        Assert.Equal(1.0m, Quote("UberX", 40m, 2).surge_multiplier);    // zero base price
        Assert.Equal(1.0m, Quote("UberX", 40m, 3).surge_multiplier);    // no base price
        Assert.Equal(1.0m, Quote("UberX", 40m, 4).surge_multiplier);    // no fifth base price
        App.Config.PriceFilter[0].BasePrice5 = 16;
        Assert.Equal(2.5m, Quote("UberX", 40m, 4).surge_multiplier);    // the fifth base price
        Assert.Equal(1.0m, Quote("UberX", 20m).surge_multiplier);       // under the base price
        Assert.Equal(1.0m, Quote("UberX", null).surge_multiplier);
        Assert.Equal(1.0m, Quote("Black", 80m).surge_multiplier);       // type without base prices
        // A ghost multiplier is taken as the surge even though the fare equals the base price.
        Assert.Equal(3m, new Price { display_name = "UberX", low_estimate = 25, ghost_multiplier = 3 }.surge_multiplier);
        var quote = new UberEstimatePrices { prices = new List<Price> { Quote("UberX", 40m) } };
        // ApplyPriceIndex moves the quote to index 1, so its surge becomes 40 / 20 = 2.0.
        quote.ApplyPriceIndex(1);
        Assert.Equal(2.0m, quote.prices[0].surge_multiplier);
        // A PriceIndex of 7 reads back as 3.
        Assert.Equal(3, new SavedPin { PriceIndex = 7 }.PriceIndex);
    }

    [Fact]
    public void A_purchase_is_valid_by_state_renewal_and_expiry_with_a_week_of_grace()
    {
        // Item dates a purchase daysAgo back. A month plus the grace week covers 35 days but not
        // 45, three months cover 95, and auto-renewal keeps a purchase valid after 400 days, but
        // not when it is Canceled or a payment has been pending for 8 days.
        PurchasedItem Item(PurchaseState state, int daysAgo, ProductType type = ProductType.OneMonth, bool renew = false)
            => new PurchasedItem { PurchaseState = state, PurchasedDate = DateTime.Now.AddDays(-daysAgo), ProductType = type, AutoRenew = renew };
        Assert.True(Item(PurchaseState.Purchased, 10).IsValid());
        Assert.True(Item(PurchaseState.Purchased, 35).IsValid());   // expired days ago, in the grace week
        Assert.False(Item(PurchaseState.Purchased, 45).IsValid());
        Assert.True(Item(PurchaseState.Purchased, 400, renew: true).IsValid());
        Assert.True(Item(PurchaseState.Purchased, 95, ProductType.ThreeMonth).IsValid());
        Assert.False(Item(PurchaseState.Canceled, 1, renew: true).IsValid());
        Assert.False(Item(PurchaseState.Failed, 1).IsValid());
        Assert.True(Item(PurchaseState.PaymentPending, 3).IsValid());
        Assert.False(Item(PurchaseState.PaymentPending, 8, renew: true).IsValid());
        // Custom purchases use CustomExpiredDate: six days past is inside the grace week, while
        // DateTime.MinValue counts as expired.
        Assert.True(new PurchasedItem { PurchaseState = PurchaseState.Purchased, ProductType = ProductType.Custom, CustomExpiredDate = DateTime.UtcNow.AddDays(-6) }.IsValid());
        Assert.False(new PurchasedItem { PurchaseState = PurchaseState.Purchased, ProductType = ProductType.Custom, CustomExpiredDate = DateTime.MinValue }.IsValid());

        // IsPremium turns true only once a valid item is in the bag; the 45-day-old one alone is
        // not enough.
        Assert.False(App.Config.IsPremium);
        App.Config.PurchaseBag.Add(Item(PurchaseState.Purchased, 45));
        Assert.False(App.Config.IsPremium);
        App.Config.PurchaseBag.Add(Item(PurchaseState.Purchased, 2));
        Assert.True(App.Config.IsPremium);
    }

    [Fact]
    public void Price_filter_validation_turns_on_UberX_and_Black_only_when_nothing_is_chosen()
    {
        // With no filters validation adds none; with nothing checked it turns on map and
        // notification for UberX and Black only, leaving Comfort off.
        App.Config.ValidatePriceFilter();
        Assert.Empty(App.Config.PriceFilter);
        Filter("UberX", null);
        Filter("Black", null, initial: "X");
        Filter("Comfort", null);
        App.Config.ValidatePriceFilter();
        var x = App.Config.PriceFilter[0];
        var b = App.Config.PriceFilter[1];
        Assert.True(x.IsCheckedMap && x.IsCheckedNotification && b.IsCheckedMap && b.IsCheckedNotification);
        // Black gives up "X" for its own "B"; UberX then takes the free "X" for notifications.
        Assert.Equal("B", b.Initial);
        Assert.Equal("X", x.Initial);
        Assert.False(App.Config.PriceFilter[2].IsCheckedMap);

        // Once any type is checked, here Comfort, validation leaves UberX off.
        App.Config.PriceFilter.Clear();
        Filter("UberX", null);
        Filter("Comfort", null, map: true, notify: true);
        App.Config.ValidatePriceFilter();
        Assert.False(App.Config.PriceFilter[0].IsCheckedMap);
        Assert.False(App.Config.PriceFilter[0].IsCheckedNotification);
    }

    [Fact]
    public void Pins_sort_my_location_first_then_the_others_before_always_refreshed_ones_by_rising_surge()
    {
        var pins = new System.Collections.ObjectModel.ObservableCollection<SavedPin>
        {
            new() { Name = "Always", AlwaysRefresh = true, HighestSurge = 3 },
            new() { Name = "High", HighestSurge = 2 },
            new() { Name = "My Location", HighestSurge = 1 },
            new() { Name = "Low", HighestSurge = 1.2 },
        };
        // Sort reorders the collection itself: My Location first, then pins without AlwaysRefresh
        // by rising HighestSurge (1.2 before 2), then the always-refreshed one even though its 3
        // is the highest.
        pins.Sort();
        Assert.Equal(new[] { "My Location", "Low", "High", "Always" }, pins.Select(p => p.Name));
        Assert.Equal(0, pins[0].CompareTo(pins[0]));
        // The same Sort works on plain comparable items and keeps duplicates.
        var scattered = new System.Collections.ObjectModel.ObservableCollection<string> { "b", "a", "c", "a" };
        scattered.Sort();
        Assert.Equal(new[] { "a", "a", "b", "c" }, scattered);
        // The name 我的位置 also counts as My Location.
        Assert.True(new SavedPin { Name = "我的位置" }.IsMyLocation());
    }

    /// <summary>
    /// HighestSurge is set to the larger of the UberX and Black peaks.
    /// </summary>
    static SavedPin Pin(string name, double x, double b, string type = "UberX", string full = "UberX:1.5")
        => new() { Name = name, HighestSurgeX = x, HighestSurgeB = b, HighestSurge = Math.Max(x, b), HighestSurgeType = type, FullSurge = full };

    [Fact]
    public void Notification_text_names_the_peaks_and_my_location()
    {
        var updater = new SurgeUpdater();
        // An empty list gives an empty title; pins all at 1 give No surge now.
        Assert.Equal("", updater.GetNotificationText(new List<SavedPin>()).Title);
        Assert.Equal("No surge now", updater.GetNotificationText(new() { Pin("My Location", 1, 1), Pin("A", 1, 1) }).Title);

        // At the default thresholds the UberX peak (1.5 at A) and the Black peak (1.8 at B) are
        // both named, and the text gives My Location's state.
        var both = updater.GetNotificationText(new() { Pin("My Location", 1, 1), Pin("A", 1.5, 1), Pin("B", 1, 1.8, "Black", "Black:1.8") });
        Assert.Equal("UberX 1.5X at A; Black 1.8X at B", both.Title);
        Assert.Equal("My Location:No surge", both.Text);

        // With NotificationThresholdB at 2 the title changes to the single highest pin, and the
        // text lists B and My Location with their FullSurge; the per-type peaks are still kept as
        // 1.5 and 1.8.
        App.Config.NotificationThresholdB = 2;
        var one = updater.GetNotificationText(new() { Pin("My Location", 1.3, 1, full: "UberX:1.3"), Pin("A", 1.5, 1), Pin("B", 1, 1.8, "Black", "Black:1.8") });
        Assert.Equal("Highest: Black 1.8X at B", one.Title);
        Assert.Equal("B:Black:1.8; My Location:UberX:1.3", one.Text);
        Assert.Equal(1.5, updater.HighestSurgeX);
        Assert.Equal(1.8, updater.HighestSurgeB);

        // With both thresholds at 1, a peak of another type, UberXL at 1.4, is named in the
        // Highest title.
        App.Config.NotificationThreshold = App.Config.NotificationThresholdB = 1;
        var other = Pin("A", 1, 1);
        other.HighestSurge = 1.4;
        other.HighestSurgeType = "UberXL";
        Assert.Equal("Highest: UberXL 1.4X at A", updater.GetNotificationText(new() { Pin("My Location", 1, 1), other }).Title);
    }

    [Fact]
    public void Relative_time_text_follows_the_age_of_a_utc_time()
    {
        // Ago gives a UTC time that many seconds old: 7200 s is two hours yet reads an hour ago,
        // 30 h reads yesterday, and 59 days is still a month ago while 75 is 2 months.
        string Ago(double seconds) => DateTime.UtcNow.AddSeconds(-seconds).ToRelativeTime();
        Assert.Equal("just now", Ago(30));
        Assert.Equal("a minute ago", Ago(90));
        Assert.Equal("10 minutes ago", Ago(600));
        Assert.Equal("an hour ago", Ago(7200));
        Assert.Equal("5 hours ago", Ago(5 * 3600));
        Assert.Equal("yesterday", Ago(30 * 3600));
        Assert.Equal("5 days ago", Ago(5 * 86400));
        Assert.Equal("2 months ago", Ago(75 * 86400));
        Assert.Equal("a month ago", Ago(59 * 86400));
        Assert.Equal("a year ago", Ago(400 * 86400));
        Assert.Equal("2 years ago", Ago(800 * 86400));
        // FromUTC and ToUTC convert between a long and a DateTime, and the round trip gives back
        // the same DateTime.
        Assert.Equal(1700000000L.FromUTC(), 1700000000L.FromUTC().ToUTC().FromUTC());
    }

    [Fact]
    public void Distance_is_great_circle_in_miles_kilometres_or_nautical_miles()
    {
        // 0.1° of latitude is about 11.12 km, which is 6.91 statute miles and 6.00 nautical miles
        // at 1.852 km each; the reversed pair and a zero span are checked too.
        Assert.Equal(11.12, Utils.Distance(22.3, 114.17, 22.4, 114.17, 'K'), 2);
        Assert.Equal(6.91, Utils.Distance(22.3, 114.17, 22.4, 114.17, 'M'), 2);
        Assert.Equal(6.0, Utils.Distance(22.3, 114.17, 22.4, 114.17, 'N'), 2);
        Assert.Equal(Utils.Distance(0, 0, 0, 1, 'K'), Utils.Distance(0, 1, 0, 0, 'K'), 9);
        Assert.Equal(0, Utils.Distance(22.78, 114.17, 22.78, 114.17, 'K'));
    }
}
