// Stand-in for Syncfusion.Licensing: the library's own key registration, which only records the key.
namespace Syncfusion.Licensing;

public static class SyncfusionLicenseProvider
{
    public static string RegisteredKey { get; private set; }

    public static void RegisterLicense(string licenseKey) => RegisteredKey = licenseKey;
}
