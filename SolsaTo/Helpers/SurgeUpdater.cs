/*
 * Refreshes surge multipliers for saved pins, turns them into notification text, and pushes nearby
 * driver alerts. RefreshSurge picks the pins to refresh and clears their surge fields. It then
 * queues one price request per pin on the thread pool and blocks for up to 55 seconds until the
 * last worker finishes. Each worker writes its results straight into its pin. GetNotificationText
 * then reads those pin fields and records the highest UberX and Black values in the two
 * properties. A (0,0) position, which GetMyPosition returns on any failure, is treated throughout
 * as "no position".
 */
using Maui.GoogleMaps;
using SolsaTo.Data;
using SolsaTo.Resx;
using CommunityToolkit.Mvvm.Messaging;
using System.Linq;
using System.Text;

namespace SolsaTo.Helpers;

public class SurgeUpdater
{
    /// <summary>
    /// Token source of the latest refresh. A new RefreshSurge cancels it, but workers only check it
    /// before they start their request, so requests already in flight still complete.
    /// </summary>
    CancellationTokenSource cancel;
    /// <summary>
    /// Set by GetNotificationText to the highest UberX multiplier among the pins it was last given.
    /// </summary>
    public double HighestSurgeX { get; private set; }
    public double HighestSurgeB { get; private set; }
    /// <summary>
    /// Asks for a best-accuracy fix, waiting at most timeout seconds. Any failure yields (0,0),
    /// including a null location, which throws on dereference and is caught.
    /// </summary>
    public async Task<Position> GetMyPosition(int timeout = 10)
    {
        try
        {
            var request = new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(timeout));
            Microsoft.Maui.Devices.Sensors.Location location = await Geolocation.Default.GetLocationAsync(request);

            return new Position(location.Latitude, location.Longitude);
        }
        catch
        {
            return new Position(0,0);
        }
    }

    /// <summary>
    /// Blocks the calling thread for up to 55 seconds. It returns the selected pins, or an empty
    /// list when none qualify. If selection itself throws, it returns null.
    /// </summary>
    public List<SavedPin> RefreshSurge(double lat, double lon)
    {
        List<SavedPin> pins = null;
        try {
            if (cancel != null) {
                cancel.Cancel();
            }
            // The lock is held through the whole wait, so overlapping refreshes run one after
            // another. The workers never take it.
            lock (App.Config.Pins) {
                // Every configured pin is cleared, not only the selected ones, so a pin left out
                // of this refresh shows no stale surge.
                foreach (var p in App.Config.Pins) {
                    p.HighestSurge = 0;
                    p.HighestSurgeX = 0;
                    p.HighestSurgeB = 0;
                    p.HighestSurgeType = "";
                    p.FullSurge = "";
                }
                // Free users get at most max_pins_allowed_free pins. With no position, these are
                // simply the first ones in list order.
                if (!App.Config.IsPremium) {
                    if (lat == 0 && lon == 0) {
                        pins = App.Config.Pins.Take(AppConfig.max_pins_allowed_free).ToList();
                    }
                    else {
                        // Distance is in kilometres. AlwaysRefresh and my-location pins bypass the
                        // radius test, but Take still caps the filtered list, in list order.
                        pins = App.Config.Pins.Where(x => x.AlwaysRefresh || x.IsMyLocation() || (Utils.Distance(x.Latitude, x.Longitude, lat, lon, 'K') <= App.Config.NotificationRadius)).Take(AppConfig.max_pins_allowed_free)
                        .ToList();
                    }
                }
                else {
                    if (lat == 0 && lon == 0) {
                        pins = App.Config.Pins.ToList();
                    }
                    else {
                        pins = App.Config.Pins.Where(x => x.AlwaysRefresh || x.IsMyLocation() || (Utils.Distance(x.Latitude, x.Longitude, lat, lon, 'K') <= App.Config.NotificationRadius)).ToList();
                    }
                }

                try {
                    // Shared countdown: each worker decrements it in its finally block, and the
                    // one that reaches zero releases the wait.
                    var toProcess = pins.Count();
                    if (toProcess == 0)
                        return pins;

                    using (var resetEvent = new ManualResetEvent(false)) {
                        cancel = new CancellationTokenSource();
                        // Captured copy, so each worker checks this refresh's token even after a
                        // later call replaces the field.
                        var cancelRefresh = cancel;
                        // One instance serves every worker. UberApi keeps a single static
                        // HttpClient.
                        var api = new UberApi();
                        foreach (var p in pins) {
                            bool myLastLocTooFar = false;
                            // (0,0) is no position, so the pin keeps its last known place.
                            if (p.IsMyLocation() && (lat != 0 || lon != 0)) {
                                // A move of more than 0.7 km makes the previous prices describe
                                // another place, so their trends are dropped for this pin.
                                if (Utils.Distance(p.Latitude, p.Longitude, lat, lon, 'K') > 0.7) {
                                    myLastLocTooFar = true;
                                }
                                p.Latitude = lat;
                                p.Longitude = lon;
                            }

                            p.HighestSurge = 0;
                            p.HighestSurgeX = 0;
                            p.HighestSurgeB = 0;
                            p.HighestSurgeType = "";
                            p.FullSurge = "";

                            // The lambda is async, so the pool thread is released at the first
                            // await. The finally block still runs only after the request and the
                            // update have completed or failed.
                            ThreadPool.QueueUserWorkItem(async (state) => {
                                try {
                                    var pin = (SavedPin)state;
                                    if (cancelRefresh.IsCancellationRequested) {
                                        return;
                                    }
                                    // Pins without a position are skipped. The finally block still
                                    // counts them down.
                                    if (pin.Longitude == 0 && pin.Latitude == 0)
                                        return;


                                    // Returns null when the request is cancelled or times out. The
                                    // pin then keeps the cleared values.
                                    var estimate = await api.GetEstimatePrices(pin.Latitude, pin.Longitude, pin.PriceIndex);

                                    if (estimate != null && estimate.http_success) {

                                        StringBuilder sb = new StringBuilder();
                                        bool hasPrice = false;
                                        decimal highestSurge = 0;
                                        decimal highestSurgeX = 0; 
                                        decimal highestSurgeBlack = 0;

                                        // Trends carry over only if the last good update is at
                                        // most 10 minutes old.
                                        var elapsedTime = DateTime.Now - pin.LastUpdateTime;
                                        foreach (var price in estimate.prices) {
                                            if (myLastLocTooFar || elapsedTime.TotalMinutes > 10) {

                                                price.trend = "";
                                            }
                                            else {
                                                // Trend rules: an unchanged multiplier keeps the old
                                                // arrow only while it is above 1; a drop gives "↓";
                                                // a rise gives "↑". For example, 1.5 then 1.8 gives
                                                // "↑".
                                                if (pin.Prices != null && pin.Prices.Count() > 0) {
                                                    var last = pin.Prices.FirstOrDefault(x => x.display_name.SafeEquals(price.display_name));
                                                    if (last != null) {
                                                        if (last.surge_multiplier == price.surge_multiplier) {
                                                            if (last.surge_multiplier <= 1) {
                                                                price.trend = "";
                                                            }
                                                            else {
                                                                price.trend = last.trend;
                                                            }
                                                        }
                                                        else if (last.surge_multiplier > price.surge_multiplier) {
                                                            price.trend = "↓";
                                                        }
                                                        else {
                                                            price.trend = "↑";
                                                        }
                                                    }
                                                }
                                            }

                                            // A product with no filter entry is listed only while
                                            // it surges. A configured product with notifications
                                            // unchecked is skipped entirely by continue, so it
                                            // also counts toward no highest value and not toward
                                            // hasPrice.
                                            var priceConfig = App.Config.PriceFilter.FirstOrDefault(x => x.Name.SafeEquals(price.display_name));
                                            if (priceConfig == null) {
                                                if (price.surge_multiplier > 1) {
                                                    // Each entry ends in "; ". For example, "UberX:1.8↑;
                                                    // ".
                                                    sb.AppendFormat("{0}:{1}{2}; ", price.display_name, price.surge_multiplier, price.trend);
                                                }
                                            }
                                            else {
                                                if (!priceConfig.IsCheckedNotification)
                                                    continue;

                                                if (price.surge_multiplier > 1) {
                                                    // Initial, when set, replaces the display name as a
                                                    // shorter label.
                                                    if (priceConfig.Initial.IsNullOrWhiteSpace()) {
                                                        sb.AppendFormat("{0}:{1}{2}; ", price.display_name, price.surge_multiplier, price.trend);
                                                    }
                                                    else {
                                                        sb.AppendFormat("{0}:{1}{2}; ", priceConfig.Initial, price.surge_multiplier, price.trend);
                                                    }
                                                }
                                            }


                                            // A strictly greater test, so on ties the first listed
                                            // product names HighestSurgeType.
                                            if (price.surge_multiplier > highestSurge) {
                                                highestSurge = price.surge_multiplier;
                                                pin.HighestSurgeType = price.display_name;
                                            }

                                            if (price.display_name.SafeEquals("UberX") && price.surge_multiplier > highestSurgeX) {
                                                highestSurgeX = price.surge_multiplier;
                                            }

                                            if (price.display_name.SafeEquals("Black") && price.surge_multiplier > highestSurgeBlack) {
                                                highestSurgeBlack = price.surge_multiplier;
                                            }

                                            hasPrice = true;
                                        }

                                        pin.HighestSurge = (double)highestSurge;

                                        pin.HighestSurgeX = (double)highestSurgeX;
                                        pin.HighestSurgeB = (double)highestSurgeBlack;
                                        // A top multiplier of exactly 1 means no surge, so no type
                                        // is shown.
                                        if (highestSurge == 1) {
                                            pin.HighestSurgeType = "";
                                        }

                                        // Kept for the next refresh's trend comparison.
                                        pin.Prices = estimate.prices;
                                        // Drops the trailing "; ". For example, "UberX:1.5;
                                        // Black:2; " becomes "UberX:1.5; Black:2".
                                        if (hasPrice && sb.Length > 2) {
                                            sb.Length -= 2;
                                            pin.FullSurge = sb.ToString();
                                        }
                                        else {
                                            pin.FullSurge = "";
                                        }

                                        // Updated only after a successful fetch, so the 10-minute
                                        // rule measures from the last good data.
                                        pin.LastUpdateTime = DateTime.Now;
                                    }
                                }
                                catch (TimeoutException) {
                                }
                                catch (TaskCanceledException) {
                                }
                                catch (Exception e) {
                                    // Timeouts and cancellations are ignored silently. Any other
                                    // error is tracked, and the pin keeps its cleared values.
                                    e.TrackError();
                                }
                                finally {
                                    if (Interlocked.Decrement(ref toProcess) == 0) {
                                        try {
                                            // Guarded because, once the 55-second wait has given
                                            // up, the using block may already have disposed the
                                            // event.
                                            resetEvent.Set();
                                        }
                                        catch (Exception) {
                                        }
                                    }
                                }
                            }, p);
                        }

                        // After a timeout, pins are returned while slow workers may still write
                        // into them.
                        resetEvent.WaitOne(TimeSpan.FromSeconds(55));
                    }
                }
                catch (Exception e) {
                    e.TrackError();
                }
            }
        } catch (Exception e) {
            e.TrackError();
        }

        return pins;
    }

    /// <summary>
    /// Chooses the pins with the highest UberX, Black and overall multipliers; OrderByDescending is
    /// stable, so on ties the earliest pin wins. Null or empty input gives empty Title and Text.
    /// </summary>
    public NotificationContent GetNotificationText(List<SavedPin> pins)
    {
        var ret = new NotificationContent();
        ret.Title = string.Empty;
        ret.Text = string.Empty;

        if (pins == null || pins.Count == 0) {
            return ret;
        }


        var hx = pins.OrderByDescending(i => i.HighestSurgeX).FirstOrDefault();
        if (hx != null) {
            HighestSurgeX = hx.HighestSurgeX;
        }

        var hb = pins.OrderByDescending(i => i.HighestSurgeB).FirstOrDefault();
        if (hb != null) {
            HighestSurgeB = hb.HighestSurgeB;
        }

        var h = pins.OrderByDescending(i => i.HighestSurge).FirstOrDefault();

        if (h == null) {
            ret.Title = AppResources.SURGE_NO_SURGE_NOW;
            ret.Text = string.Empty;
            return ret;
        }

        if (h.HighestSurge <= 1) {
            ret.Title = AppResources.SURGE_NO_SURGE_NOW;
            ret.Text = string.Empty;
            return ret;
        }

        // When both products meet their thresholds, Title names both pins if both surge. Text then
        // shows only the my-location pin, and stays empty if there is none.
        if (HighestSurgeX >= App.Config.NotificationThreshold && HighestSurgeB >= App.Config.NotificationThresholdB) {
            if (HighestSurgeX == 1 && HighestSurgeB == 1 && h.HighestSurge <= 1) {
                ret.Title = AppResources.SURGE_NO_SURGE_NOW;
            }
            else if (HighestSurgeX > 1 && HighestSurgeB > 1) {
                // A literal English format, not a resource string.
                ret.Title = string.Format("UberX {0}X at {1}; Black {2}X at {3}", HighestSurgeX, hx.Name, HighestSurgeB, hb.Name);
            }
            else {
                ret.Title = string.Format(AppResources.SURGE_HIGHEST, h.HighestSurgeType, h.HighestSurge, h.Name);
            }

            var myLocation = pins.FirstOrDefault(x => x.IsMyLocation());
            if (myLocation != null) {
                if (myLocation.HighestSurge <= 1) {
                    ret.Text = string.Format("{0}:{1}", myLocation.Name, AppResources.SURGE_NO_SURGE);
                }
                else {
                    ret.Text = string.Format("{0}:{1}", myLocation.Name, myLocation.FullSurge);
                }
            }
            return ret;
        }

        // For example, top pin "Airport" with FullSurge "UberX:1.5↑" gives Text
        // "Airport:UberX:1.5↑". A non-surging my-location pin "Home" then adds "; Home:" followed
        // by the SURGE_NO_SURGE text.
        ret.Title = string.Format(AppResources.SURGE_HIGHEST, h.HighestSurgeType, h.HighestSurge, h.Name);
        ret.Text = string.Format("{0}:{1}", h.Name, h.FullSurge);
        if (!h.IsMyLocation()) {
            var myLocation = pins.FirstOrDefault(x => x.IsMyLocation());
            if (myLocation != null) {
                if (myLocation.HighestSurge <= 1) {
                    ret.Text += string.Format("; {0}:{1}", myLocation.Name, AppResources.SURGE_NO_SURGE);
                }
                else {
                    ret.Text += string.Format("; {0}:{1}", myLocation.Name, myLocation.FullSurge);
                }
            }
        }


        return ret;
    }

    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256, reads the first four bytes as a UInt32 and reduces it
    /// modulo 1,000,000. The result is a decimal string from 0 to 999999; null or empty input gives
    /// "". It serves as the key of the alert log.
    /// </summary>
    string HashString(string str)
    {
        if (string.IsNullOrEmpty(str))
            return "";
        using (var sha256 = System.Security.Cryptography.SHA256.Create()) {
            byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(str));
            return (BitConverter.ToUInt32(hash, 0) % 1000000).ToString();
        }
    }
    /// <summary>
    /// async void: callers do not observe it, so errors are tracked here. Only events from the last
    /// 30 minutes within 1 km are considered, and at most three new pushes are sent per call.
    /// </summary>
    public async void CheckAlertAndPush(double lat, double lng)
    {
        try {
            var api = new DriverAPI();
            // The cutoff, 30 minutes back, is converted with ToUTC before being sent.
            var timestamp = DateTime.Now.AddMinutes(-30).ToUTC();
            var result = await api.GetEventsNearby(lat, lng, timestamp);
            // Only events strictly under 1 km from the given point are kept.
            var items = result.Where(x => Utils.Distance(lat, lng, x.Latitude, x.Longitude, 'K') < 1);
            int cnt = 0;
            foreach (var e in items) {
                var hashId = HashString(e.Id);
                // Alerts already logged are skipped, and they do not count toward the three-push
                // limit.
                if (FileCache.Barrel.KnownAlert(hashId))
                    continue;
                // Truncated to whole metres. For example, 0.4567 km gives 456.
                var distInMeter = (int)(Utils.Distance(lat, lng, e.Latitude, e.Longitude, 'K') * 1000);
                string title = string.Empty;
                // Any other event type leaves the title empty, but the push is still sent.
                switch (e.Type) {
                    case "Roadblock":
                        title = string.Format(AppResources.PUSH_ALERT_TITLE, AppResources.DRIVERS_ALERT_TYPE_RB, distInMeter);
                        break;

                    case "Construction":
                        title = string.Format(AppResources.PUSH_ALERT_TITLE, AppResources.DRIVERS_ALERT_TYPE_RW, distInMeter);
                        break;

                    case "Ticket":
                        title = string.Format(AppResources.PUSH_ALERT_TITLE, AppResources.DRIVERS_ALERT_TYPE_TICKET, distInMeter);
                        break;

                    case "Accident":
                        title = string.Format(AppResources.PUSH_ALERT_TITLE, AppResources.DRIVERS_ALERT_TYPE_ACCT, distInMeter);
                        break;
                }
                string loc = await Utils.ReverseGeocodeLocationAsync(e.Latitude, e.Longitude);
                // Multi-line addresses are flattened to one line. A null address stays null.
                loc = loc?.Trim().Replace("\n", ", ");

                var msg = string.Format(AppResources.PUSH_ALERT_MSG,
                        e.Time.FromUTC().ToLocalTime().ToString("HH:mm"), loc);

                Utils.SendPush(title, msg);
                // Logged after the push, so the same event is not pushed on a later call.
                FileCache.Barrel.KeepAlertLog(hashId);

                if (++cnt >= 3) {
                    break;
                }
            }
        }
        catch (Exception ex) {
            ex.TrackError();
        }
    }

    /// <summary>
    /// Result of GetNotificationText. Both fields start as empty strings.
    /// </summary>
    public class NotificationContent
    {
        public string Title { get; set; }
        public string Text { get; set; }
    }

}
