// Stand-in for the phone's screen: every text the device shows (page texts, alerts, toasts,
// notifications, status bar, opened addresses) becomes one line, kept and written to standard output.
namespace DeviceStandIn;

public static class Screen
{
    static readonly List<string> lines = new();

    /// <summary>Writes each line to standard output as well (the example turns this on).</summary>
    public static bool Echo { get; set; }

    public static IReadOnlyList<string> Lines { get { lock (lines) return lines.ToList(); } }

    public static void Show(string kind, string text)
    {
        var line = $"[{kind}] {text}";
        lock (lines) lines.Add(line);
        if (Echo) Console.WriteLine(line);
    }

    public static void Clear() { lock (lines) lines.Clear(); }
}

/// <summary>A map view the device can touch: long-press, tap a pin or the my-location button.</summary>
public interface IMapSurface
{
    IEnumerable<string> PinLabels { get; }
    void LongPress(double latitude, double longitude);
    bool TapPin(string label);
    void TapMyLocationButton();
    void Drag(double latitude, double longitude, double zoom);
}
