// Starts SolsaTo on the device stand-in and hands it the commands a person types.
using System.Globalization;
using DeviceStandIn;
using SolsaTo;

// The first argument names the folder given to Phone; without one, solsato-phone under the temp
// path is used.
var folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "solsato-phone");
var server = Environment.GetEnvironmentVariable("SOLSATO_SERVER");
Screen.Echo = true;
var phone = new Phone(folder);
// These preferences are written before Start is called. One server address serves both login and
// the API, with the driver API under /DriverApi.
if (!string.IsNullOrEmpty(server))
{
    phone.Preferences.Set("UberLoginBaseUrl", server);
    phone.Preferences.Set("UberApiBaseUrl", server);
    phone.Preferences.Set("DriverApiBaseUrl", server + "/DriverApi");
    phone.Preferences.Set("DriverApiBaseUrlLastCheckTime", DateTime.Now.AddYears(1));
}
if (Environment.GetEnvironmentVariable("SOLSATO_USER") is { Length: > 0 } user)
    phone.Preferences.Set("UserName", user);
if (Environment.GetEnvironmentVariable("SOLSATO_GPS") is { Length: > 0 } gps)
{
    // SOLSATO_GPS holds "lat,lon" parsed with the invariant culture, so "47.5,19.04" moves to
    // 47.5, 19.04 whatever the system's decimal separator.
    var p = gps.Split(',');
    phone.MoveTo(double.Parse(p[0], CultureInfo.InvariantCulture), double.Parse(p[1], CultureInfo.InvariantCulture));
}
phone.Start(MauiProgram.CreateMauiApp);
phone.Show();

string line;
while ((line = Console.ReadLine()) != null)
{
    // Splits at the first space of the trimmed line: "pin Map Home base" gives the verb pin and
    // the rest "Map Home base". A line with no space is all verb.
    var (verb, rest) = line.Trim().IndexOf(' ') is var i and > 0 ? (line.Trim()[..i], line.Trim()[(i + 1)..].Trim()) : (line.Trim(), "");
    try
    {
        switch (verb)
        {
            case "": break;
            case "show": phone.Show(); break;
            case "tap": phone.Tap(rest); break;
            case "swipe": { var p = rest.Split('|', 2); phone.Swipe(p[0].Trim(), p[1].Trim()); break; }
            case "set":
            {
                // "Alerts | 2 = on" sets the switch of row Alerts at index 1, because N counts
                // from 1. "Lang | picker = 3" picks index 3. "Name = Bob" goes to Set.
                var p = rest.Split('=', 2);
                var row = p[0].Split('|', 2);
                var value = p[1].Trim();
                if (row.Length == 1) phone.Set(p[0].Trim(), value);
                else if (row[1].Trim() == "picker") phone.SetRowPicker(row[0].Trim(), int.Parse(value));
                else phone.SetRowSwitch(row[0].Trim(), value is "on" or "true" or "1", int.Parse(row[1]) - 1);
                break;
            }
            case "longpress": { var p = rest.Split(' '); phone.LongPress(p[0], D(p[1]), D(p[2])); break; }
            case "drag": { var p = rest.Split(' '); phone.Drag(p[0], D(p[1]), D(p[2]), D(p[3])); break; }
            case "pin": { var p = rest.Split(' ', 2); phone.TapPin(p[0], p[1]); break; }
            case "answer": phone.Answer(rest); break;
            case "cancel": phone.Answer(Dialogs.CancelAnswer); break;
            case "gps": { var p = rest.Split(' '); phone.MoveTo(D(p[0]), D(p[1])); break; }
            case "sleep": phone.Sleep(); break;
            case "resume": phone.Resume(); break;
            // Converts seconds to milliseconds: wait 1.5 settles for 1500.
            case "wait": phone.Settle((int)(D(rest) * 1000)); break;
            case "quit": return;
            default: Console.WriteLine("commands: show | tap TEXT | swipe ROW | ITEM | set NAME = VALUE | set ROW | N = on/off | set ROW | picker = INDEX | longpress MAP LAT LON | drag MAP LAT LON ZOOM | pin MAP LABEL | answer TEXT | cancel | gps LAT LON | sleep | resume | wait SECONDS | quit"); break;
        }
    }
    catch (Exception ex)
    {
        // Missing parts or bad numbers throw here; the message is printed and reading continues.
        Console.WriteLine($"! {ex.Message}");
    }
}

static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);
