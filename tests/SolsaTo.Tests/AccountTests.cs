/*
 * Tests that drive the whole app on a simulated phone, one fresh Harness per test, covering surge
 * refresh, fare-type settings, base prices, purchases and account actions. Each test taps labelled
 * controls, answers dialogs and waits for lines to appear on Screen, then checks App.Config, the
 * JSON saved in Preferences, or the test server. Surge comes from a file that Harness.Surge writes
 * and the server reads. Any App.Config change made from test code goes through Harness.Ui so that
 * it runs on the UI thread.
 */
using DeviceStandIn;
using Newtonsoft.Json;
using SolsaTo.Data;
using SolsaTo.Views;

namespace SolsaTo.Tests;

public class SurgeTests
{
    [Fact]
    public void Refresh_now_is_premium_and_refreshes_at_once()
    {
        using var h = new Harness();
        h.BasePrices();
        // One surge place of 0.5 km radius centred on the phone's GPS position, so every fare
        // quoted there is multiplied by 2.0.
        Harness.Surge((Harness.Lat, Harness.Lon, 2.0m));
        h.Phone.Tap("Refresh now");
        h.Phone.Answer("Restore purchase");
        h.WaitShown("[alert] Premium | No active subscription was found.");
        h.Phone.Answer("No");
        // Zero shows that no refresh ran while the user was not premium.
        Assert.Equal(0, App.Config.Pins[0].HighestSurge);

        h.GivePremium();
        h.Phone.Tap("Refresh now");
        h.Phone.WaitFor(() => App.Config.Pins[0].HighestSurge == 2.0, what: "surge at my location");
        // FullSurge lists the fares in PriceFilter order, UberX then Black as BasePrices added
        // them, each at the 2.0 multiplier.
        Assert.StartsWith("UberX:2; Black:2", App.Config.Pins[0].FullSurge);
        // A finished refresh stamps LastUpdateTime, so it must fall within the last minute.
        Assert.True(App.Config.LastUpdateTime > DateTime.Now.AddMinutes(-1));
    }

    [Fact]
    public void Fare_type_switches_are_saved_and_a_map_choice_asks_for_a_one_letter_initial()
    {
        using var h = new Harness();
        h.BasePrices();
        Harness.Ui(() => App.Config.PriceFilter.Add(new PriceDisplayOption { Name = "Comfort", IsChecked = true }));
        h.Phone.Tap("Settings");
        h.Phone.Reuse("Comfort");
        // Turning on Comfort's second switch (index 1) puts it on the map, and that requires an
        // initial, so a prompt opens.
        h.Phone.SetRowSwitch("Comfort", true, 1);
        h.WaitShown("[prompt] Initial | Enter a one-letter initial for this fare type, shown on the map.");
        // The first prompt must appear only once; the retry below shows a different message.
        Assert.Single(Screen.Lines, l => l.StartsWith("[prompt] Initial | Enter a one-letter initial"));
        // A digit is refused and the prompt repeats; the letter C is accepted and saved into the
        // PriceFilter JSON.
        h.Phone.Answer("7");
        h.WaitShown("[prompt] Initial | Please enter one English letter (A-Z).");
        h.Phone.Answer("C");
        h.Phone.WaitFor(() => h.Phone.Preferences.Get("PriceFilter", "").Contains("\"Initial\":\"C\""), what: "initial saved");
        var saved = JsonConvert.DeserializeObject<List<PriceDisplayOption>>(h.Phone.Preferences.Get("PriceFilter", ""));
        Assert.True(saved.Single(f => f.Name == "Comfort").IsCheckedMap);

        h.Phone.SetRowSwitch("Black", false, 0);
        // No wait here: turning off a switch writes PriceFilter at once.
        saved = JsonConvert.DeserializeObject<List<PriceDisplayOption>>(h.Phone.Preferences.Get("PriceFilter", ""));
        Assert.False(saved.Single(f => f.Name == "Black").IsChecked);

        // Swiping a row shows an Initial action, which reopens the prompt and replaces the saved
        // initial.
        h.Phone.Swipe("UberX", "Initial");
        h.Phone.Answer("Z");
        h.Phone.WaitFor(() => JsonConvert.DeserializeObject<List<PriceDisplayOption>>(h.Phone.Preferences.Get("PriceFilter", "")).Single(f => f.Name == "UberX").Initial == "Z", what: "renamed initial");
    }

    [Fact]
    public void Base_prices_are_quoted_copied_and_saved_and_surge_is_fare_over_base_price()
    {
        using var h = new Harness();
        h.GivePremium();
        Harness.Ui(() =>
        {
            App.Config.PriceFilter.Add(new PriceDisplayOption { Name = "UberX", IsChecked = true });
            App.Config.PriceFilter.Add(new PriceDisplayOption { Name = "Black", IsChecked = true });
        });
        h.Phone.Tap("Settings");
        h.Phone.Tap("Quote");
        // Quote asks the server for a fare for every checked type; the wait ends only when both
        // have a QuotePrice.
        h.Phone.WaitFor(() => App.Config.PriceFilter.All(f => f.QuotePrice != null), what: "quote");
        Assert.Equal(25m, App.Config.PriceFilter[0].QuotePrice);
        h.Phone.Tap("1");
        h.Phone.Tap("Save base prices");
        h.WaitShown("[alert]  | Base prices saved.");
        var saved = JsonConvert.DeserializeObject<List<PriceDisplayOption>>(h.Phone.Preferences.Get("PriceFilter", ""));
        // After the copy and the save, the stored base prices are the quotes, 25 for UberX and 50
        // for Black.
        Assert.Equal(new decimal?[] { 25m, 50m }, saved.Select(f => f.BasePrice));

        Harness.Surge((Harness.Lat, Harness.Lon, 1.8m));
        h.Phone.Tap("Map");
        h.Phone.Tap("Refresh now");
        // Surge is the quoted fare divided by the saved base price: a 1.8x place gives 45 / 25 =
        // 1.8.
        h.Phone.WaitFor(() => App.Config.Pins[0].HighestSurge == 1.8, what: "surge from base price");

        h.Phone.Tap("Settings");
        h.Phone.Tap("lblBasePriceInfo");
        h.WaitShown("[alert]  | Quote the fare of a short trip");
        h.WaitShown("[open] https://www.driver-blog.example/post/");

        // A phone whose locale writes decimals with a comma quotes the same place.
        var culture = Harness.Ui(() => System.Globalization.CultureInfo.CurrentCulture);
        // The culture is restored in finally so that a failure cannot leave later tests formatting
        // numbers in German; the tests run one at a time.
        try
        {
            // Clearing QuotePrice first lets the wait below see the new quote rather than the old
            // one.
            Harness.Ui(() => { System.Globalization.CultureInfo.CurrentCulture = new("de-DE"); App.Config.PriceFilter[0].QuotePrice = null; });
            h.Phone.Tap("Quote");
            // 25 × 1.8 = 45: the fare must be read correctly even where the decimal separator is a
            // comma.
            h.Phone.WaitFor(() => App.Config.PriceFilter[0].QuotePrice == 45m, what: "quote at 1.8x in a comma locale");
        }
        finally { Harness.Ui(() => System.Globalization.CultureInfo.CurrentCulture = culture); }
    }
}

public class AccountTests
{
    /// <summary>
    /// The store has an offer to show, but a purchase or a restore never leaves the user premium.
    /// </summary>
    [Fact]
    public void The_store_lists_its_offer_and_purchase_and_restore_stay_unpaid()
    {
        using var h = new Harness();
        h.Phone.Tap("Settings");
        Assert.Contains("  label: Free version", h.Phone.Show());
        h.Phone.Tap("Go premium");
        h.Phone.WaitFor(() => h.Showing<PurchasePage>(), what: "purchase page");
        h.Phone.WaitFor(() => h.Phone.Show().Contains("  label: $3.49"), what: "offer with price");
        Assert.Contains("  label: Premium 1 month", h.Phone.Show());
        h.Phone.Tap("Buy");
        // Buying fails with the store's payment-not-allowed error, and the app then reports that
        // the purchase did not complete.
        h.WaitShown("Payment does not seem to be enabled/allowed");
        h.WaitShown("The purchase did not complete.");
        Assert.False(App.Config.IsPremium);
        // After a failed purchase the purchase page closes itself and returns to the main page.
        h.Phone.WaitFor(() => h.Phone.Top is MainPage, what: "purchase page closed");

        h.Phone.Tap("Restore purchase");
        h.WaitShown("No active subscription was found.");
        h.Phone.Answer("No");
        Assert.False(App.Config.IsPremium);
        h.Phone.Tap("Cancel subscription");
        // Cancelling is not done in the app; it opens the store's subscription management page in
        // the browser.
        h.WaitShown("[open] https://play.google.com/store/account/subscriptions");
        h.Phone.Tap("lblCancelInfo");
        h.WaitShown("[open] https://support.google.com/googleplay/answer/7018481");
    }

    [Fact]
    public void Account_buttons_sign_in_again_log_out_and_show_usage_support_and_version()
    {
        // Each button on the settings page is checked through the screen line or link it produces.
        using var h = new Harness();
        string token;
        h.Phone.Tap("Settings");
        Assert.Contains("  label: v1.0.0", h.Phone.Show());
        h.Phone.Tap("API requests in the last hour");
        h.WaitShown("[alert] API requests in the last hour | Each surge check asks");
        h.Phone.Tap("Contact support");
        h.Phone.Answer("OK");
        // The support mail's subject carries the device model, OS version and app version.
        h.WaitShown("[open] mailto:support@mail.example?subject=SolsaTo support, Stand-in Phone - 14, app version: 1.0.0[1]");
        // Three taps on the version label run a purchase check, which reports that no purchase is
        // found.
        for (int i = 0; i < 3; i++) h.Phone.Tap("v1.0.0");
        h.WaitShown("no purchase is found");

        var access = App.Config.UserAccessToken;
        h.Phone.Tap("Sign in again");
        // Signing in again must replace the access token, so the old one is kept for comparison.
        h.Phone.WaitFor(() => h.Phone.Top is MainPage && App.Config.UserAccessToken != access, what: "new sign-in");
        token = App.Config.UserRefreshToken;

        h.Phone.Tap("Settings");
        h.Phone.Tap("Log out");
        // Logging out asks for confirmation twice.
        h.Phone.Answer("Yes");
        h.Phone.Answer("Yes");
        h.WaitShown("[toast] You have been logged out.");
        h.Phone.WaitFor(() => h.Phone.Top is LoginPage, what: "login page");
        using var http = new HttpClient();
        var refresh = http.PostAsync($"{Harness.Server.Address}/oauth/v2/token", new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = token })).Result;
        // After logout the server must refuse the old refresh token, so the app has revoked it
        // rather than only forgetting it.
        Assert.False(refresh.IsSuccessStatusCode);
        // Saved pins are deleted from the phone along with the sign-in.
        Assert.False(h.Phone.Preferences.ContainsKey("SavedPins"));
        Assert.False(App.Config.HasLogOn);
    }

    [Fact]
    public void In_the_background_and_online_the_service_refreshes_surge_and_notifies_past_the_threshold()
    {
        using var h = new Harness();
        h.BasePrices();
        Harness.Surge((Harness.Lat, Harness.Lon, 1.5m));
        // The app goes to the background, where the service rather than the page performs the
        // refresh.
        h.Phone.Sleep();
        Harness.Ui(() =>
        {
            App.Config.IsActive = true;
            // A last update an hour ago makes a refresh due as soon as the service runs while
            // active.
            App.Config.LastUpdateTime = DateTime.Now.AddHours(-1);
        });
        // The service can take longer than the default wait, so this allows 25 seconds. The body
        // uses each fare's initial, X and B.
        h.WaitShown("[notification] UberX 1.5X at My Location; Black 1.5X at My Location | My Location:X:1.5; B:1.5", 25);
        Assert.True(App.Config.LastUpdateTime > DateTime.Now.AddMinutes(-1));
    }
}
