/*
 * Three xUnit tests build the app through Harness with a chosen sign-in state, user name and
 * preferences, then check the top page, the shown text and App.Config; each Harness is disposed by
 * using before the next one starts.
 */
using DeviceStandIn;
using SolsaTo.Views;

namespace SolsaTo.Tests;

public class StartTests
{
    [Fact]
    public void Start_opens_login_when_signed_out_and_main_page_when_signed_in()
    {
        // No sign-in service answers here, so the login page stays.
        using (var h = new Harness(signedIn: false, prefs: p => p.Preferences.Set("UberLoginBaseUrl", "http://127.0.0.1:9")))
        {
            Assert.IsType<LoginPage>(h.Phone.Top);
            Assert.Contains(h.Phone.Show(), l => l.Contains("Sign in with your Uber account"));
        }
        // Default Harness arguments give a signed-in start, so the main page is expected straight
        // away.
        using (var h = new Harness())
        {
            Assert.IsType<MainPage>(h.Phone.Top);
            Assert.Contains(h.Phone.Show(), l => l.Contains("button: Refresh now"));
        }
    }

    [Fact]
    public void Sign_in_exchanges_the_code_and_stores_the_profile()
    {
        using var h = new Harness(signedIn: false);
        // The profile is stored later than the page switch, so the test waits for each in turn
        // before reading config.
        h.Phone.WaitFor(() => h.Phone.Top is MainPage, what: "main page after sign-in");
        h.Phone.WaitFor(() => App.Config.UserName == Harness.Server.RiderEmail, what: "profile email");
        Assert.Equal(Harness.Server.RiderId, App.Config.UserId);
        Assert.True(App.Config.HasLogOn);
        Assert.False(string.IsNullOrEmpty(App.Config.UserAccessToken));
        // The stored token must expire more than 28 days after now.
        Assert.True(App.Config.UserAccessTokenExpiryTime > DateTime.UtcNow.AddDays(28));
    }

    [Fact]
    public void Demo_user_gets_the_main_page_and_fares_without_network()
    {
        using var h = new Harness(signedIn: false, userName: "demo", prefs: p =>
        {
            p.Preferences.Set("UberApiBaseUrl", "http://127.0.0.1:9");
            p.Preferences.Set("IsActive", true);
        });
        Assert.IsType<MainPage>(h.Phone.Top);
        Assert.True(App.RuntimeConfig.IsGhost);
        // The fares arrive after start-up, so this waits; the ?. and == true treat a null
        // FullSurge as not yet ready.
        h.Phone.WaitFor(() => App.Config.Pins[0].FullSurge?.Contains("UberX:1") == true, what: "ghost fares");
        Assert.Contains("Black:1", App.Config.Pins[0].FullSurge);
    }
}
