// Stand-in for Microsoft.AppCenter.Crashes: a crash reporter service with nothing to send to here;
// it keeps the reported errors in memory.
namespace Microsoft.AppCenter.Crashes;

public static class Crashes
{
    public static List<(Exception Error, IDictionary<string, string> Properties)> Reported { get; } = new();

    public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
    {
        lock (Reported) Reported.Add((exception, properties));
    }
}
