// Stand-in for MAUI Essentials' platform layer on a phone: preferences and cache in the device's
// own folder, a GPS a person or a test moves, geocoding, network, device facts, the launcher and
// the media picker.
using System.Globalization;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace DeviceStandIn;

public sealed class DevicePreferences : IPreferences
{
    readonly string file;
    readonly Dictionary<string, string> values;

    public DevicePreferences(string folder)
    {
        file = Path.Combine(folder, "preferences.json");
        values = File.Exists(file)
            ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))
            : new Dictionary<string, string>();
    }

    static string Key(string key, string sharedName) => string.IsNullOrEmpty(sharedName) ? key : sharedName + "/" + key;

    public bool ContainsKey(string key, string sharedName = null) { lock (values) return values.ContainsKey(Key(key, sharedName)); }

    public void Remove(string key, string sharedName = null) { lock (values) { values.Remove(Key(key, sharedName)); Save(); } }

    public void Clear(string sharedName = null)
    {
        lock (values)
        {
            foreach (var k in values.Keys.Where(k => string.IsNullOrEmpty(sharedName) ? !k.Contains('/') : k.StartsWith(sharedName + "/")).ToList()) values.Remove(k);
            Save();
        }
    }

    public void Set<T>(string key, T value, string sharedName = null)
    {
        lock (values)
        {
            // Any value type is kept as invariant text here, while MAUI's Preferences throw
            // NotSupportedException for types they do not support.
            if (value == null) values.Remove(Key(key, sharedName));
            else values[Key(key, sharedName)] = value is DateTime d ? d.ToBinary().ToString(CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
            Save();
        }
    }

    public T Get<T>(string key, T defaultValue, string sharedName = null)
    {
        string text;
        lock (values) if (!values.TryGetValue(Key(key, sharedName), out text)) return defaultValue;
        object value = typeof(T) == typeof(DateTime)
            ? DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture))
            : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        return (T)value;
    }

    void Save() => File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(values));
}

public sealed class DeviceFileSystem : IFileSystem
{
    public DeviceFileSystem(string folder)
    {
        CacheDirectory = Directory.CreateDirectory(Path.Combine(folder, "cache")).FullName;
        AppDataDirectory = Directory.CreateDirectory(Path.Combine(folder, "data")).FullName;
    }

    public string CacheDirectory { get; }
    public string AppDataDirectory { get; }
    /// <summary>
    /// Package files come from the program's base folder, not from the installed app package.
    /// </summary>
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>The GPS: its position is set by a person or a test; listeners hear each move.</summary>
public sealed class DeviceGeolocation : IGeolocation
{
    Location location;

    public Location Position
    {
        get => location;
        set
        {
            location = value;
            if (IsListeningForeground && value != null) LocationChanged?.Invoke(this, new GeolocationLocationChangedEventArgs(value));
        }
    }

    public bool IsListeningForeground { get; private set; }
    public bool IsEnabled => true;
    public event EventHandler<GeolocationLocationChangedEventArgs> LocationChanged;
    public event EventHandler<GeolocationListeningFailedEventArgs> ListeningFailed;

    public Task<Location> GetLastKnownLocationAsync() => Task.FromResult(location);

    /// <summary>
    /// The request's accuracy and timeout and the cancellation token are ignored: the set position
    /// returns at once.
    /// </summary>
    public Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken)
        => location == null ? Task.FromException<Location>(new FeatureNotEnabledException("No GPS fix.")) : Task.FromResult(location);

    public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request)
    {
        IsListeningForeground = true;
        return Task.FromResult(true);
    }

    public void StopListeningForeground() => IsListeningForeground = false;
}

public sealed class DeviceGeocoding : IGeocoding
{
    public string CountryCode { get; set; } = "HK";

    /// <summary>
    /// Each lookup gives one placemark with only the settable country code and the given position,
    /// and no address parts.
    /// </summary>
    public Task<IEnumerable<Placemark>> GetPlacemarksAsync(double latitude, double longitude)
        => Task.FromResult<IEnumerable<Placemark>>(new[] { new Placemark { CountryCode = CountryCode, Location = new Location(latitude, longitude) } });

    /// <summary>
    /// Addresses never resolve to any location in this stub.
    /// </summary>
    public Task<IEnumerable<Location>> GetLocationsAsync(string address) => Task.FromResult(Enumerable.Empty<Location>());
}

public sealed class DeviceConnectivity : IConnectivity
{
    public IEnumerable<ConnectionProfile> ConnectionProfiles => new[] { ConnectionProfile.WiFi };
    public NetworkAccess NetworkAccess => NetworkAccess.Internet;
    /// <summary>
    /// Network state is fixed and this event is never raised.
    /// </summary>
    public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
}

public sealed class DeviceFacts : IDeviceInfo
{
    public string Model => "Stand-in Phone";
    public string Manufacturer => "Stand-in";
    public string Name => "phone";
    public string VersionString => "14";
    public Version Version => new Version(14, 0);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Virtual;
}

/// <summary>Opening an address shows it on the screen, as the phone would hand it to another app.</summary>
public sealed class DeviceLauncher : ILauncher
{
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) { Screen.Show("open", uri.OriginalString); return Task.FromResult(true); }
    public Task<bool> OpenAsync(OpenFileRequest request) { Screen.Show("open", request.File?.FullPath); return Task.FromResult(true); }
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}
