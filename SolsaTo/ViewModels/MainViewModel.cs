/*
 * Backs the main screen's bindings. Most properties read and write the shared App.Config, and
 * change notifications tell the view when derived values move. RefreshSurge is the main path: it
 * picks the pins to update, queues one thread-pool worker per pin to fetch estimates and write a
 * surge summary onto that pin, and waits for the workers on a shared reset event. It then posts
 * sorting, filter syncing and the AllPinsUpdated notice to the main thread. Cancellation sources
 * passed to RefreshSurge sit in a locked list so that CancelRefresh can stop workers that have not
 * yet started their request.
 */
using Acr.UserDialogs;
using SolsaTo.Helpers;
using SolsaTo.Resx;
using System.Linq;
using System.Collections.ObjectModel;
using SolsaTo.Data;
using Microsoft.Maui.Devices;

namespace SolsaTo.ViewModels
{
    public class MainViewModel : BaseViewModel
    {
        /// <summary>
        /// Stays null until InitLanguages runs, so a binding to LanguageList sees nothing before
        /// then.
        /// </summary>
        ObservableCollection<LangItem> langList = null;
        public ObservableCollection<LangItem> LanguageList
        {
            get { return langList; }
        }
        /// <summary>
        /// Replaces the whole collection instead of clearing it, so the property-changed notice is
        /// what makes the view rebind to the new instance.
        /// </summary>
        public void InitLanguages()
        {
            langList = new ObservableCollection<LangItem>();

            langList.Add(new LangItem { LangCode = "en", Name = "English" });
            langList.Add(new LangItem { LangCode = "zh-Hant", Name = "繁體中文" });
            langList.Add(new LangItem { LangCode = "zh-Hans", Name = "简体中文" });

            this.OnPropertyChanged("LanguageList");
        }
        /// <summary>
        /// Persisted in App.Config. The setter also raises OnlineStatus because that text is
        /// derived from this flag.
        /// </summary>
        public bool IsActive
        { 
            get
            {
                return App.Config.IsActive;
            }
            set
            {
                App.Config.IsActive = value;
                this.OnPropertyChanged("IsActive");
                this.OnPropertyChanged("OnlineStatus");
            }
        }
        public string OnlineStatus
        {
            get
            {
                if (IsActive)
                    return AppResources.TEXT_ONLINE;
                else
                    return AppResources.TEXT_OFFLINE;
            }
        }
        /// <summary>
        /// True from the point RefreshSurge has cleared the pins until its main-thread completion
        /// step, or its failure path, sets it back.
        /// </summary>
        bool isLoadingSurge = false;
        public bool IsLoadingSurge
        {
            get
            {
                return isLoadingSurge;
            }
            set
            {
                isLoadingSurge = value;
                this.OnPropertyChanged("IsLoadingSurge");
            }
        }
        /// <summary>
        /// Holds the cancellation source of each RefreshSurge call in progress. Every access locks
        /// the list, because RefreshSurge, its main-thread callback and CancelRefresh may run on
        /// different threads.
        /// </summary>
        List<System.Threading.CancellationTokenSource> cancelBucket = new List<System.Threading.CancellationTokenSource>();
        /// <summary>
        /// Cancels every source still in the bucket. Sources leave the bucket when RefreshSurge
        /// returns, so this reaches only calls that are still running.
        /// </summary>
        public void CancelRefresh()
        {
            try
            {
                lock (cancelBucket)
                {
                    foreach (var cancelRefresh in cancelBucket)
                    {
                        // Skips sources that have already been cancelled, so repeated calls do
                        // nothing extra.
                        if (!cancelRefresh.IsCancellationRequested)
                            cancelRefresh.Cancel();
                    }
                }
            }
            catch (Exception ex)
            {
                this.SilentErrorHandling(ex);
            }
        }
        /// <summary>
        /// Counts the recorded request timestamps from the last hour. Each fetch below raises this
        /// property's change notice so the view re-reads it.
        /// </summary>
        public int RequestCountLastHour
        {
            get
            {
                try
                {
                    // Locks the same list object other code would lock when it appends timestamps,
                    // so the count never enumerates a list that is being changed.
                    lock (App.Config.RequestTimeStamps)
                    {
                        // Compares against UTC time, so the stored timestamps must be in UTC. For
                        // example, at 10:30 UTC only entries at or after 09:30 UTC are counted.
                        return App.Config.RequestTimeStamps
                            .Where(x => x >= DateTime.Now.ToUniversalTime().AddHours(-1))
                            .Count();
                    }
                }
                catch (Exception ex)
                {
                    this.SilentErrorHandling(ex);
                    // Returns -1 to signal that the count failed, which keeps it apart from a real
                    // count of zero.
                    return -1;
                }
            }
        }
        /// <summary>
        /// Returns false only when filter entries exist and none has a BasePrice. A null or empty
        /// filter counts as ready, so a refresh can run before any price types are known.
        /// BasePrice2 to BasePrice5 are not checked.
        /// </summary>
        public bool HasBasePriceInputted()
        {
            if (App.Config.PriceFilter == null || App.Config.PriceFilter.Count == 0)
                return true;

            foreach (var one in App.Config.PriceFilter)
            {
                if (one.BasePrice != null)
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Declared async void, so callers cannot await it, and every exception is caught inside so
        /// none escapes to the synchronization context.
        /// </summary>
        public async void QuoteBasePrice(double lat, double lon)
        {
            try
            {
                var uberApi = new UberApi();
                // Queries at the given point with price index 0, and raises RequestCountLastHour
                // because the request adds to that count.
                var quote = await uberApi.GetEstimatePrices(lat, lon, 0);
                this.OnPropertyChanged("RequestCountLastHour");
                if (quote != null && quote.http_success)
                {
                    foreach (var price in quote.prices)
                    {
                        // Matches quotes to filter entries by display name through SafeEquals.
                        // Quoted types that have no filter entry are ignored here;
                        // UpdatePriceFilter is what adds them.
                        var priceFilter = PriceFilter.Where(x => x.Name.SafeEquals(price.display_name, true)).FirstOrDefault();
                        if (priceFilter != null)
                        {
                            // A missing low estimate leaves the entry's previous QuotePrice in
                            // place.
                            if (price.low_estimate != null)
                            {
                                priceFilter.QuotePrice = price.low_estimate;
                            }
                        }
                    }
                }
            }
            catch (Exception localEx)
            {
                this.SilentErrorHandling(localEx);
            }
        }
        /// <summary>
        /// Copies each entry's last QuotePrice into its first base-price slot; the four methods
        /// below do the same for slots 2 to 5. Call it after QuotePrice has been filled in, because
        /// nothing here refreshes the quotes.
        /// </summary>
        public void CopyBasePriceFromQuote()
        {
            foreach (var one in PriceFilter)
            {
                one.BasePrice = one.QuotePrice;
            }
        }
        public void CopyBasePrice2FromQuote()
        {
            foreach (var one in PriceFilter)
            {
                one.BasePrice2 = one.QuotePrice;
            }
        }
        public void CopyBasePrice3FromQuote()
        {
            foreach (var one in PriceFilter)
            {
                one.BasePrice3 = one.QuotePrice;
            }
        }
        public void CopyBasePrice4FromQuote()
        {
            foreach (var one in PriceFilter)
            {
                one.BasePrice4 = one.QuotePrice;
            }
        }
        public void CopyBasePrice5FromQuote()
        {
            foreach (var one in PriceFilter)
            {
                one.BasePrice5 = one.QuotePrice;
            }
        }
        /// <summary>
        /// Adds a filter entry for each quoted price type that is not already present, with display
        /// and notification checks on, then saves the filter. The save runs whenever the request
        /// succeeds, even if no entry was added.
        /// </summary>
        public async void UpdatePriceFilter(double lat, double lon)
        {
            try
            {
                var uberApi = new UberApi();
                var quote = await uberApi.GetEstimatePrices(lat, lon, 0);
                this.OnPropertyChanged("RequestCountLastHour");
                if (quote != null && quote.http_success)
                {
                    foreach (var price in quote.prices)
                    {
                        var priceFilter = PriceFilter.Where(x => x.Name.SafeEquals(price.display_name, true)).FirstOrDefault();
                        if (priceFilter == null)
                        {
                            var newFilter = new PriceDisplayOption();
                            newFilter.Name = price.display_name;
                            newFilter.IsChecked = true;
                            newFilter.IsCheckedNotification = true;
                            // Only the "UberX" and "Black" names get the map check and a
                            // one-letter initial.
                            if (price.display_name.SafeEquals("UberX", true))
                            {
                                newFilter.IsCheckedMap = true;
                                // The initial is given only if no existing entry already has it,
                                // so X and B stay unique. Entries added earlier in this loop are
                                // already in App.Config.PriceFilter and count toward that check.
                                if (App.Config.PriceFilter.FirstOrDefault(x => x.Initial.SafeEquals("X", true)) == null)
                                    newFilter.Initial = "X";
                            }
                            else if (price.display_name.SafeEquals("Black", true))
                            {
                                newFilter.IsCheckedMap = true;
                                if (App.Config.PriceFilter.FirstOrDefault(x => x.Initial.SafeEquals("B", true)) == null)
                                    newFilter.Initial = "B";
                            }

                            App.Config.PriceFilter.Add(newFilter);
                        }
                    }

                    App.Config.SavePriceFilter();
                }
            }
            catch (Exception localEx)
            {
                this.SilentErrorHandling(localEx);
            }
        }
        /// <summary>
        /// Blocks its caller until every queued pin has finished or the timeout passes, so calling
        /// it on the main thread would hold that thread for the whole wait. Completion work runs
        /// later on the main thread.
        /// </summary>
        public void RefreshSurge(double lat, double lon, double range, System.Threading.CancellationTokenSource cancelRefresh)
        {
            try
            {
                // The source is registered before any early return; the outer finally removes it
                // on every path.
                lock (cancelBucket)
                {
                    cancelBucket.Add(cancelRefresh);
                }

                // Stops before touching any pin when base prices are missing. The prompt is shown
                // only while the app is in the foreground.
                if (!HasBasePriceInputted())
                {
                    if (!App.InBackground)
                        MessageBox.Show(AppResources.SETTINGS_BASEPRICE_NotYetInput, "");
                    return;
                }

                // One client instance is shared by all the workers queued below.
                var uberApi = new UberApi();
                // clear current surge
                foreach (var one in App.Config.Pins)
                {
                    // Clears every pin's previous results, including pins that will not be
                    // refreshed, so stale surge values never survive a new pass.
                    one.HighestSurge = 0;
                    one.HighestSurgeX = 0;
                    one.HighestSurgeB = 0;
                    one.HighestSurgeType = "";
                    one.FullSurge = "";
                }
                IsLoadingSurge = true;

                // first only consider pins in range (cost saving)
                List<SavedPin> updatePins;
                // Pins marked AlwaysRefresh and the current-location pin are always included.
                // Other pins are included when they lie within range of (lat, lon), measured in
                // the same 'K' unit as the 0.7 threshold below.
                if (App.Config.IsPremium)
                {
                    updatePins = App.Config.Pins
                        .Where(x => x.AlwaysRefresh ||
                            x.IsMyLocation() ||
                            Helpers.Utils.Distance(x.Latitude, x.Longitude, lat, lon, 'K') <= range)
                        .ToList();
                }
                else
                {
                    // Free users get at most max_pins_allowed_free pins, taken in App.Config.Pins
                    // order after the range filter. Pins beyond that limit fall into the
                    // out-of-range set below.
                    updatePins = App.Config.Pins
                        .Where(x => x.AlwaysRefresh ||
                            x.IsMyLocation() ||
                            Helpers.Utils.Distance(x.Latitude, x.Longitude, lat, lon, 'K') <= range)
                        .Take(AppConfig.max_pins_allowed_free)
                        .ToList();
                }

                // get total pins to process
                int remainingPins = updatePins.Count();
                // With nothing to update, the loading flag is reset here, because the main-thread
                // step that normally resets it is never queued.
                if (remainingPins == 0)
                {
                    IsLoadingSurge = false;
                    return;
                }

                // Workers signal this event when the last of them finishes. The using block
                // disposes it once the wait ends, even if slow workers are still running.
                using (var resetEvent = new System.Threading.ManualResetEvent(false))
                {
                    // Pins outside the selected set, whether too far away or over the free limit,
                    // show the out-of-range text instead of an empty summary.
                    var outOfRange = App.Config.Pins.Where(x => !updatePins.Contains(x));
                    if (outOfRange != null && outOfRange.Count() > 0)
                    {
                        outOfRange.ForEach(x =>
                        {
                            x.FullSurge = AppResources.UPDATE_OUTOFRANGE;
                        });
                    }

                    foreach (var pin in updatePins)
                    {
                        // Set when the current-location pin has moved more than 0.7 since its last
                        // fetch. In that case the workers drop the trends, because the old prices
                        // belong to a different place.
                        bool myLastLocTooFar = false;
                        if (pin.IsMyLocation())
                        {
                            if (Helpers.Utils.Distance(pin.Latitude, pin.Longitude, lat, lon, 'K') > 0.7) // 700m different
                            {
                                myLastLocTooFar = true;
                            }
                            // The current-location pin is moved to the caller's coordinates before
                            // its fetch, so the request uses the device's present position.
                            pin.Latitude = lat;
                            pin.Longitude = lon;
                        }
                        pin.FullSurge = "";

                        // The pin is passed as the work item's state rather than captured from the
                        // loop. Each worker writes only to its own pin, but all workers share
                        // remainingPins, uberApi and cancelRefresh.
                        System.Threading.ThreadPool.QueueUserWorkItem(async (state) =>
                        {
                            var pin = state as SavedPin;
                            if (pin == null) return;

                            try
                            {
                                if (!cancelRefresh.IsCancellationRequested)
                                {
                                    // A pin at (0, 0) is skipped without a request. The finally
                                    // still counts it down so the wait can end.
                                    if (pin.Longitude == 0 && pin.Latitude == 0)    //initStop
                                        return;

                                    pin.FullSurge = AppResources.UPDATE_LOADING;

                                    // Uses the pin's own PriceIndex, unlike the quote methods,
                                    // which always pass 0.
                                    var prices = await uberApi.GetEstimatePrices(pin.Latitude, pin.Longitude, pin.PriceIndex);
                                    this.OnPropertyChanged("RequestCountLastHour");
                                    if (prices != null && prices.http_success)
                                    {
                                        var surge = new System.Text.StringBuilder();

                                        bool surgeAvailable = false;
                                        decimal highestSurge = 0;
                                        decimal highestSurgeX = 0;
                                        decimal highestSurgeB = 0;

                                        // Measured against the pin's previous LastUpdateTime,
                                        // which this pass overwrites only after a successful
                                        // fetch.
                                        var elapsedTime = DateTime.Now - pin.LastUpdateTime;

                                        foreach (var price in prices.prices)
                                        {
                                            //check trend
                                            if (myLastLocTooFar || elapsedTime.TotalMinutes > 10) // too far/long to make trend meaningfull
                                            {
                                                // Trends are dropped after a jump of more than 0.7
                                                // or a gap of more than 10 minutes since the last
                                                // update.
                                                price.trend = ""; // reset trend
                                            }
                                            else // update trend
                                            {
                                                if (pin.Prices != null && pin.Prices.Count > 0)
                                                {
                                                    var oldprice = pin.Prices.FirstOrDefault(x => x.display_name.SafeEquals(price.display_name, true));
                                                    if (oldprice != null)
                                                    {
                                                        // An unchanged multiplier keeps the previous arrow
                                                        // while surge continues, and clears it at 1 or
                                                        // below. For example, 1.8 followed by 1.8 keeps "↑",
                                                        // while 1.0 followed by 1.0 gives "".
                                                        if (oldprice.surge_multiplier == price.surge_multiplier)
                                                        {
                                                            if (oldprice.surge_multiplier <= 1)
                                                                price.trend = "";    // clear trend
                                                            else
                                                                price.trend = oldprice.trend;    // keep original trend
                                                        }
                                                        else
                                                        {
                                                            // A changed multiplier sets the direction: 1.5 then
                                                            // 1.8 gives "↑", and 1.8 then 1.5 gives "↓".
                                                            if (oldprice.surge_multiplier > price.surge_multiplier)
                                                                price.trend = "↓";
                                                            else
                                                                price.trend = "↑";
                                                        }
                                                    }
                                                }
                                            }

                                            var priceFilter = PriceFilter.Where(x => x.Name.SafeEquals(price.display_name, true)).FirstOrDefault();
                                            // Price types with no filter entry are still listed
                                            // and counted. Only entries that exist and are
                                            // unchecked are skipped.
                                            if (priceFilter == null) // <- no checking (save data)
                                            {
                                                surge.AppendFormat("{0}:{1}{2}; ", price.display_name, price.surge_multiplier, price.trend);
                                            }
                                            else
                                            {
                                                // The continue also leaves unchecked types out of
                                                // the highest-surge values and surgeAvailable.
                                                if (!priceFilter.IsChecked)
                                                    continue;

                                                surge.AppendFormat("{0}:{1}{2}; ", price.display_name, price.surge_multiplier, price.trend);
                                            }

                                            // HighestSurgeType follows the first price that has
                                            // the largest multiplier, because ties do not replace
                                            // it. Since highestSurge starts at 0, the first listed
                                            // type with any positive multiplier sets it at once.
                                            if (price.surge_multiplier > highestSurge)
                                            {
                                                highestSurge = price.surge_multiplier;
                                                pin.HighestSurgeType = price.display_name;
                                            }

                                            if (price.display_name.SafeEquals("UberX", true) &&
                                                price.surge_multiplier > highestSurgeX)
                                            {
                                                highestSurgeX = price.surge_multiplier;
                                            }

                                            if (price.display_name.SafeEquals("Black", true) &&
                                                price.surge_multiplier > highestSurgeB)
                                            {
                                                highestSurgeB = price.surge_multiplier;
                                            }

                                            surgeAvailable = true;
                                        }

                                        // The three highest-surge values are converted from
                                        // decimal to double for the pin's fields.
                                        pin.HighestSurge = (double)highestSurge;
                                        pin.HighestSurgeX = (double)highestSurgeX;
                                        pin.HighestSurgeB = (double)highestSurgeB;

                                        // A top multiplier of exactly 1 means no surge, so the
                                        // type name is cleared and only the numbers are kept.
                                        if (highestSurge == 1)  // in fact no surge
                                            pin.HighestSurgeType = "";

                                        // keep the price for future trend check
                                        pin.Prices = prices.prices;

                                        // Each entry ends in "; ", so removing two characters
                                        // trims the last separator. For example, "A:1.5↑; B:1.2; "
                                        // becomes "A:1.5↑; B:1.2".
                                        if (surgeAvailable)
                                        {
                                            surge.Length -= 2;
                                            pin.FullSurge = surge.ToString();
                                        }
                                        else
                                        {
                                            pin.FullSurge = "";
                                        }
                                        pin.LastUpdateTime = DateTime.Now;
                                    }
                                    else
                                    {
                                        // A failed or missing response leaves Prices and
                                        // LastUpdateTime unchanged, so the next trend check still
                                        // compares against the last successful fetch.
                                        if (prices == null)
                                            pin.FullSurge = "Cancelled...";
                                        else
                                            pin.FullSurge = $"Cancelled..{prices.http_status},{prices.message}";
                                    }
                                }

                            }
                            // await might throw this exception, if task need to be cancelled
                            catch (TimeoutException ex)
                            {
                                // Timeouts and cancelled tasks only write their message onto the
                                // pin. Other exceptions are also passed to the silent error
                                // handler.
                                pin.FullSurge = ex.Message;
                            }
                            catch (System.Threading.Tasks.TaskCanceledException ex)
                            {
                                pin.FullSurge = ex.Message;
                            }
                            catch (Exception ex)
                            {
                                pin.FullSurge = ex.Message;
                                this.SilentErrorHandling(ex);
                            }
                            finally
                            {
                                // Interlocked.Decrement makes the count safe across workers. Only
                                // the worker that brings it to zero signals the waiting thread, so
                                // the wait ends early once every pin is done.
                                if (System.Threading.Interlocked.Decrement(ref remainingPins) == 0)
                                {
                                    // reduce the waiting time if force update finished
                                    try
                                    {
                                        // Set is wrapped because the event may already be disposed
                                        // if the wait timed out and the using block ended before
                                        // this worker finished.
                                        resetEvent.Set();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }, pin);
                    } // foreach pin

                    // wait until all threads finished their job, or max 'force refresh interval' seconds has passed
                    resetEvent.WaitOne(TimeSpan.FromSeconds(App.Config.MyUpdateInterval * 60 - 5));

                    // Posted to the main thread after the wait, at most MyUpdateInterval * 60 - 5
                    // seconds. For example, an interval of 2 allows 115 seconds. Pins still
                    // loading after that are sorted with their current text.
                    Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            // sort the pins according to surge
                            Pins.Sort();
                            // sync new price types
                            if (Pins.Count > 0 && Pins[0].Prices != null && Pins[0].Prices.Count > 0 && Pins[0].Prices.Count != PriceFilter.Count)
                            {
                                // New price types are looked for only in the first pin's prices,
                                // and only when that pin's price count differs from the filter
                                // count.
                                var updatefilter = false;
                                // InitPriceFilter is true only while this loop adds filter
                                // entries, and it returns to false right after.
                                InitPriceFilter = true;
                                foreach (var price in Pins[0].Prices)
                                {
                                    var priceFilter = App.Config.PriceFilter.Where(x => x.Name.SafeEquals(price.display_name, true)).FirstOrDefault();
                                    if (priceFilter == null)
                                    {
                                        var newFilter = new PriceDisplayOption();
                                        newFilter.Name = price.display_name;
                                        newFilter.IsChecked = true;
                                        newFilter.IsCheckedNotification = true;
                                        if (price.display_name.SafeEquals("UberX", true))
                                        {
                                            newFilter.IsCheckedMap = true;
                                            if (App.Config.PriceFilter.FirstOrDefault(x => x.Initial.SafeEquals("X", true)) == null)
                                                newFilter.Initial = "X";
                                        }
                                        else if (price.display_name.SafeEquals("Black", true))
                                        {
                                            newFilter.IsCheckedMap = true;
                                            if (App.Config.PriceFilter.FirstOrDefault(x => x.Initial.SafeEquals("B", true)) == null)
                                                newFilter.Initial = "B";
                                        }

                                        App.Config.PriceFilter.Add(newFilter);
                                        updatefilter = true;
                                    }
                                }
                                InitPriceFilter = false;
                                if (updatefilter)
                                    App.Config.SavePriceFilter();
                            }
                            // notice the view
                            this.OnPropertyChanged("AllPinsUpdated");
                        }
                        catch (Exception locEx)
                        {
                            // The loading flag is reset in the finally, so a failure in sorting or
                            // syncing never leaves the view showing the loading state.
                            this.SilentErrorHandling(locEx);
                        }
                        finally
                        {
                            this.IsLoadingSurge = false;
                            // By the time this runs, the outer finally has usually already removed
                            // the source, hence the Contains check.
                            lock (cancelBucket)
                            {
                                if (cancelBucket.Contains(cancelRefresh))
                                    cancelBucket.Remove(cancelRefresh);
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Resets the loading flag here because an exception before the main-thread step is
                // queued would otherwise leave it set.
                this.IsLoadingSurge = false;
                this.SilentErrorHandling(ex);
            }
            finally
            {
                // Runs on every exit, including the early returns. That keeps the bucket from
                // growing with sources from finished calls.
                lock (cancelBucket)
                {
                    if (cancelBucket.Contains(cancelRefresh))
                        cancelBucket.Remove(cancelRefresh);
                }
            }
        }
        /// <summary>
        /// Makes the view redraw all pins without fetching anything.
        /// </summary>
        public void RefreshUI()
        {
            this.OnPropertyChanged("AllPinsUpdated");
        }
        bool initPriceFilter = false;
        public bool InitPriceFilter
        {
            get { return initPriceFilter; }
            set { initPriceFilter = value; }
        }
        /// <summary>
        /// Reads and writes App.Config directly and raises no change notice.
        /// </summary>
        public double NotificationRadius
        {
            get { return App.Config.NotificationRadius; }
            set { App.Config.NotificationRadius = value; }
        }
        /// <summary>
        /// Saves right away so the removal persists.
        /// </summary>
        public void RemovePin(SavedPin pin)
        {
            App.Config.Pins.Remove(pin);
            App.Config.SavePins();
        }
        public bool ShowPurchase()
        {
            // True when a free user has reached or passed the pin limit. For example, with a limit
            // of 3, a third pin makes this true.
            if (!App.Config.IsPremium && Pins.Count >= AppConfig.max_pins_allowed_free)
                return true;
            return false;
        }
        #region Billing
        public ObservableCollection<PriceDisplayOption> PriceFilter
        {
            get { return App.Config.PriceFilter; }
        }
        /// <summary>
        /// Shows the thank-you text while any stored purchase passes IsValid, and the free-trial
        /// text otherwise.
        /// </summary>
        public string LicenseState
        {
            get
            {
                var purchase = App.Config.PurchaseBag.Where(x => x.IsValid()).FirstOrDefault();
                if (purchase != null)
                    return AppResources.PURCHASE_THANK_YOU;
                else
                    return AppResources.PURCHASE_FREETRIAL;
            }
        }
        public bool IsPremium
        {
            get { return App.Config.IsPremium; }
        }
        /// <summary>
        /// Fetches the monthly and quarterly products and does nothing further with them.
        /// </summary>
        public async System.Threading.Tasks.Task PurchaseDialog()
        {
            try
            {
                var billing = new PurchaseHelper();
                var products = await billing.GetProducts(new string[] {
                    AppConfig.product_monthly,
                    AppConfig.product_quarterly
                });
                if (products == null) return;

                foreach (var product in products)
                {
                }
            }
            catch (Exception ex)
            {
                this.SilentErrorHandling(ex);
            }
        }
        /// <summary>
        /// Call this after the purchase bag changes, so that bindings to the two license properties
        /// re-read App.Config.
        /// </summary>
        public void RefreshLicenseInfo()
        {
            this.OnPropertyChanged("LicenseState");
            this.OnPropertyChanged("IsPremium");
        }
        /// <summary>
        /// Returns true only when a purchase was recorded. Every failure shows its own message and
        /// returns false, and the finally may then restore purchases.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> Purchase(string productId)
        {
            try
            {
                // The quarterly product is refused before any billing call is made.
                if (productId.SafeEquals(AppConfig.product_quarterly, true))
                {
                    MessageBox.Show(AppResources.PURCHASE_STOP_QUARTERLY, "");
                    return false;
                }

                var helper = new PurchaseHelper();
                var purchase = await helper.Purchase(productId);
                if (purchase == null)
                {
                    MessageBox.Show(AppResources.PURCHASE_FAILED, "");
                    return false;
                }

                // Only on Android is a pending or in-progress purchase held back and a completed
                // one acknowledged.
                if (DeviceInfo.Platform == DevicePlatform.Android)
                {
                    if (purchase.State == Plugin.InAppBilling.PurchaseState.PaymentPending || purchase.State == Plugin.InAppBilling.PurchaseState.Purchasing)
                    {
                        // android wait to be purchased
                        MessageBox.Show(AppResources.PURCHASE_PENDING, "");
                        return false;
                    }
                    if (purchase.State == Plugin.InAppBilling.PurchaseState.Purchased)
                    {
                        await helper.AcknowledgePurchaseAsync(purchase.PurchaseToken);
                    }
                }

                // save it for later check
                var item = PurchasedItem.FromBilling(purchase);
                // The bag is locked while it is appended and saved, matching the lock in the
                // restore step below.
                lock (App.Config.PurchaseBag)
                {
                    App.Config.PurchaseBag.Add(item);
                    // Records the time of this check along with the new purchase.
                    App.Config.LastPremiumCheckTime = DateTime.Now;
                    App.Config.SavePurchase();
                }

                return true;

            }
            catch (Exception ex)
            {
                // Unlike most handlers here, this one reports the error to the user with a prefix.
                this.ErrorHandling(ex, "Unable to purchase: ");
                return false;
            }
            finally
            {
                // current not premium, do an restore purchase silently
                if (!App.Config.IsPremium)
                {
                    // Runs after every path, including returns and caught errors. If the user is
                    // still not premium, the stored purchases are replaced with the valid ones
                    // that the restore returns. An empty or null restore leaves the bag as it was,
                    // and restore errors are ignored.
                    try
                    {
                        var helper = new PurchaseHelper();
                        var purchases = await helper.RestorePurchase(true);
                        if (purchases != null && purchases.Count > 0)
                        {
                            lock (App.Config.PurchaseBag)
                            {
                                App.Config.PurchaseBag.Clear();

                                foreach (var p in purchases)
                                {
                                    var item = PurchasedItem.FromBilling(p);
                                    if (item.IsValid())
                                    {
                                        App.Config.PurchaseBag.Add(item);
                                    }
                                }
                                App.Config.SavePurchase();
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        public async void RefreshDriverApiUrl()
        {
            try
            {
                // TotalDays > 1 means more than 24 hours must have passed since the last check.
                if ((DateTime.Now - App.Config.DriverApiBaseUrlLastCheckTime).TotalDays > 1)    // at most once per day
                {
                    var api = new DriverAPI();
                    var apiUrl = await api.GetApiUrl();
                    if (!apiUrl.IsNullOrEmpty())
                        App.Config.DriverApiBaseUrl = apiUrl;

                    // The time is recorded even when no URL came back, so an empty answer waits
                    // another day. An exception skips this line, so the next call tries again.
                    App.Config.DriverApiBaseUrlLastCheckTime = DateTime.Now;
                }
            }
            catch
            {
            }
        }
        #endregion
    }
}
