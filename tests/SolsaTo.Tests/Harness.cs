using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using DeviceStandIn;
using Microsoft.Maui.Controls;
using SolsaTo;
using SolsaTo.Data;
using StandInServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolsaTo.Tests;

/// <summary>
/// Boots SolsaTo through MauiProgram.CreateMauiApp on the device stand-in, pointed at the in-process
/// stand-in server, the way the example does.
/// </summary>
public sealed class Harness : IDisposable
{
    static readonly Lazy<Server> server = new(() =>
    {
        var s = new Server { SurgeFile = Path.Combine(Path.GetTempPath(), $"solsato-surge-{Environment.ProcessId}.json") };
        s.StartAsync().GetAwaiter().GetResult();
        return s;
    });

    public static Server Server => server.Value;
    public Phone Phone { get; }
    public string Folder { get; }

    public const double Lat = 22.3000, Lon = 114.1700;

    /// <param name="signedIn">a driver signed in with a fresh token from the sign-in service</param>
    /// <param name="prefs">preferences set on the phone before the app starts</param>
    public Harness(bool signedIn = true, string userName = null, Action<Phone> prefs = null, bool gps = true)
    {
        File.Delete(Server.SurgeFile);
        Server.Reset();
        Screen.Clear();
        Android.App.Application.Context.StopAllServices();
        WeakReferenceMessenger.Default.Reset();
        Folder = Path.Combine(Path.GetTempPath(), "solsato-tests", Guid.NewGuid().ToString("N"));
        Phone = new Phone(Folder);
        var p = Phone.Preferences;
        p.Set("UberLoginBaseUrl", Server.Address);
        p.Set("UberApiBaseUrl", Server.Address);
        p.Set("DriverApiBaseUrl", Server.Address + "/DriverApi");
        p.Set("DriverApiBaseUrlLastCheckTime", DateTime.Now.AddYears(1));
        p.Set("LastPremiumCheckTimeUTC", DateTime.Now.ToUTC());
        p.Set("FirstHintCount", 5);
        p.Set("ThemeOption", 2);
        if (signedIn)
        {
            var (access, refresh) = SignIn();
            p.Set("HasLogOn", true);
            p.Set("AccessToken", "code");
            p.Set("UserAccessToken", access);
            p.Set("UserRefreshToken", refresh);
            p.Set("UserAccessTokenExpiryTime", DateTime.UtcNow.AddDays(20));
            p.Set("UserName", Server.RiderEmail);
            p.Set("UserId", Server.RiderId);
        }
        if (userName != null) p.Set("UserName", userName);
        if (gps) Phone.Gps.Position = new Microsoft.Maui.Devices.Sensors.Location(Lat, Lon);
        prefs?.Invoke(Phone);
        App.ResetConfig();
        App.RuntimeConfig.IsGhost = false;
        App.RuntimeConfig.VerifyList.Clear();
        App.RuntimeConfig.Addresses.Clear();
        App.RuntimeConfig.Sunrise = App.RuntimeConfig.Sunset = null;
        typeof(App).GetProperty(nameof(App.InBackground)).SetValue(null, false);
        Phone.Start(MauiProgram.CreateMauiApp);
    }

    /// <summary>Signs in on the stand-in sign-in service as the app's page does: authorize, then exchange the code.</summary>
    public static (string Access, string Refresh) SignIn()
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var redirect = http.GetAsync($"{Server.Address}/oauth/v2/authorize?client_id=c&response_type=code&redirect_uri=surge://uber-callback").Result;
        var code = redirect.Headers.Location.Query.Split("code=")[1];
        var token = http.PostAsync($"{Server.Address}/oauth/v2/token", new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "authorization_code", ["code"] = code })).Result;
        var json = JsonDocument.Parse(token.Content.ReadAsStringAsync().Result).RootElement;
        return (json.GetProperty("access_token").GetString(), json.GetProperty("refresh_token").GetString());
    }

    /// <summary>Writes the server's surge table: one place of the given radius around each point.</summary>
    public static void Surge(params (double Lat, double Lon, decimal Multiplier)[] places)
        => File.WriteAllText(Server.SurgeFile, JsonSerializer.Serialize(places.Select(p => new SurgePlace { Latitude = p.Lat, Longitude = p.Lon, RadiusKm = 0.5, Multiplier = p.Multiplier })));

    /// <summary>A purchase that only test code puts in place: the store stand-in never sells one.</summary>
    public void GivePremium() => Ui(() =>
    {
        App.Config.PurchaseBag.Add(new PurchasedItem { PurchaseState = Plugin.InAppBilling.PurchaseState.Purchased, AutoRenew = true, ProductType = ProductType.OneMonth, PurchasedDate = DateTime.Now });
        App.Config.SavePurchase();
    });

    /// <summary>Base prices for UberX and Black as quoted at a place without surge (the fare of a short trip).</summary>
    public void BasePrices() => Ui(() =>
    {
        App.Config.PriceFilter.Add(new PriceDisplayOption { Name = "UberX", IsChecked = true, IsCheckedMap = true, IsCheckedNotification = true, Initial = "X", BasePrice = 25 });
        App.Config.PriceFilter.Add(new PriceDisplayOption { Name = "Black", IsChecked = true, IsCheckedMap = true, IsCheckedNotification = true, Initial = "B", BasePrice = 50 });
        App.Config.SavePriceFilter();
    });

    /// <summary>Pins saved on the phone before the app starts.</summary>
    public static void SavedPins(Phone p, params SavedPin[] pins) => p.Preferences.Set("SavedPins", Newtonsoft.Json.JsonConvert.SerializeObject(pins));

    /// <summary>The pins the app has stored.</summary>
    public SavedPin[] Stored() => Newtonsoft.Json.JsonConvert.DeserializeObject<SavedPin[]>(Phone.Preferences.Get("SavedPins", "[]"));

    /// <summary>Reports a road event through the app's own driver-service client; returns its id.</summary>
    public static string Report(string type, double lat, double lon, Stream attachment = null)
    {
        var before = Server.Events.Keys.ToHashSet();
        Assert.True(new Helpers.DriverAPI().Report(new ReportingEvent { Type = type, Latitude = lat, Longitude = lon, Description = type + " here" }, attachment).Result);
        return Server.Events.Keys.Single(k => !before.Contains(k));
    }

    public SavedPin AddSavedPin(string name, double lat, double lon, string group = null) => Ui(() =>
    {
        var pin = new SavedPin { Name = name, Latitude = lat, Longitude = lon, Group = group };
        App.Config.Pins.Add(pin);
        App.Config.SavePins();
        return pin;
    });

    /// <summary>True when the page on top is T, or a popup T shown as a modal page.</summary>
    public bool Showing<T>() => Phone.Top is T || (Phone.Top as ContentPage)?.Content is T;

    public MainPage Main => (MainPage)Phone.Top;

    public Maui.GoogleMaps.Map Map(string name) => Ui(() => (Maui.GoogleMaps.Map)Main.FindByName(name));

    public static T Ui<T>(Func<T> f) => UiThread.Current.Invoke(f);
    public static void Ui(Action a) => UiThread.Current.Invoke(a);

    public bool Shown(string text) => Screen.Lines.Any(l => l.Contains(text));

    public void WaitShown(string text, int seconds = 15) => Phone.WaitFor(() => Shown(text), seconds, text);

    public void Dispose()
    {
        Android.App.Application.Context.StopAllServices();
        UiThread.Current.Dispatcher.StopAllTimers();
        Dialogs.Reset();
    }
}
