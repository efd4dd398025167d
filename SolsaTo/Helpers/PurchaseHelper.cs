/*
 * Wraps the in-app billing plugin for subscription items and keeps the app's stored purchase list,
 * App.Config.PurchaseBag, in step with the store. Each public billing method connects, does one
 * store operation, reports failures to the user and the error tracker, and disconnects in a
 * finally block, returning null rather than throwing when anything goes wrong. The restore flows
 * fetch purchases, acknowledge purchased ones the store marks unacknowledged, then clear and
 * rebuild PurchaseBag under a lock on it and persist it with SavePurchase. The silent entry points
 * run at most once a day, gated on LastPremiumCheckTime, and the V2 path asks the server for the
 * premium verdict instead of trusting local store data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.InAppBilling;
using SolsaTo.Resx;

using Microsoft.Maui.Devices;
using SolsaTo.Data;

namespace SolsaTo.Helpers
{
    public class PurchaseHelper
    {
        /// <summary>
        /// Buys the given subscription product and returns the store's purchase record, or null if
        /// the billing service can't be reached or any exception is raised.
        /// </summary>
        public async Task<InAppBillingPurchase> Purchase(string productId)
        {
            var billing = CrossInAppBilling.Current;
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the message boxes in
                // the catch blocks run there.
                var connected = await billing.ConnectAsync().ConfigureAwait(true);
                if (!connected)
                {
                    return null;
                }

                return await billing.PurchaseAsync(productId, ItemType.Subscription);
            }
            catch (InAppBillingPurchaseException ex)
            {
                HandleException(ex);
            }
            catch (Exception ex)
            {
                await MessageBox.Toast(ex.Message, 3);
                Utils.TrackError(ex);
            }
            finally
            {
                // Runs on every exit path, including the early null return when the connection
                // failed.
                await billing.DisconnectAsync();
            }

            return null;
        }


        /// <summary>
        /// Finalizes (acknowledges) a purchase by its token. When RestorePurchase calls it, that
        /// method's connection is still open, and this method still connects and disconnects on its
        /// own.
        /// </summary>
        public async Task AcknowledgePurchaseAsync(string token)
        {
            var billing = CrossInAppBilling.Current;
            try
            {
                var connected = await billing.ConnectAsync().ConfigureAwait(true);
                if (!connected)
                {
                    return;
                }

                await billing.FinalizePurchaseAsync(token);
            }
            catch (InAppBillingPurchaseException ex)
            {
                HandleException(ex);
            }
            catch (Exception ex)
            {
                await MessageBox.Toast(ex.Message, 3);
                Utils.TrackError(ex);
            }
            finally
            {
                await billing.DisconnectAsync();
            }
        }

        /// <summary>
        /// Maps a billing error code to a message, shows it unless isSilent is set, and always
        /// reports the exception to the tracker. Unlisted codes fall back to the enum member's
        /// name, so every code yields a non-empty message.
        /// </summary>
        private void HandleException(InAppBillingPurchaseException ex, bool isSilent = false)
        {
            string errorMessage = string.Empty;
            switch (ex.PurchaseError)
            {
                case PurchaseError.AppStoreUnavailable:
                    errorMessage = "Currently the app store seems to be unavailble. Try again later.";
                    break;
                case PurchaseError.BillingUnavailable:
                    errorMessage = "Billing seems to be unavailable, please try again later.";
                    break;
                case PurchaseError.PaymentInvalid:
                    errorMessage = "Payment seems to be invalid, please try again.";
                    break;
                case PurchaseError.PaymentNotAllowed:
                    errorMessage = "Payment does not seem to be enabled/allowed, please try again.";
                    break;
                case PurchaseError.AlreadyOwned:
                    errorMessage = "You already own the product.";
                    break;
                default:
                    errorMessage = ex.PurchaseError.ToString();
                    break;
            }

            if (!isSilent && !string.IsNullOrWhiteSpace(errorMessage))
                MessageBox.Show(errorMessage, "");

            Utils.TrackError(ex);
        }

        /// <summary>
        /// Looks up store details for the given subscription product ids and returns them as a
        /// list, or null when the connection or the lookup fails.
        /// </summary>
        public async Task<List<InAppBillingProduct>> GetProducts(params string[] productIds)
        {
            var billing = CrossInAppBilling.Current;

            try
            {
                var connected = await billing.ConnectAsync().ConfigureAwait(true);
                if (!connected)
                {
                    return null;
                }

                IEnumerable<InAppBillingProduct> productInfo = await billing.GetProductInfoAsync(ItemType.Subscription, productIds);

                return productInfo.ToList();
            }
            catch (InAppBillingPurchaseException ex)
            {
                HandleException(ex);
            }
            catch (Exception ex)
            {
                MessageBox.Toast(ex.Message, 3);
                Utils.TrackError(ex);
            }
            finally
            {
                await billing.DisconnectAsync();
            }
            return null;
        }


        /// <summary>
        /// Returns every subscription purchase the store reports for this user, or null on failure.
        /// With isSilent set, no dialog, toast or connection-failure event is produced; the
        /// exception itself is still tracked.
        /// </summary>
        public async Task<List<InAppBillingPurchase>> RestorePurchase(bool isSilent)
        {
            var billing = CrossInAppBilling.Current;

            try
            {
                var connected = await billing.ConnectAsync().ConfigureAwait(true);
                if (!connected)
                {
                    if (!isSilent)
                    {
                        // The event key carries the platform name, for example
                        // CANT_CONN_BILLING_Android.
                        string eventKey = $"CANT_CONN_BILLING_{DeviceInfo.Platform}";
                        Utils.TrackEvent("Purchase Error", eventKey);
                        MessageBox.Show("cannot connecting to billing service", "");
                    }
                    return null;
                }

                IEnumerable<InAppBillingPurchase> products = await billing.GetPurchasesAsync(ItemType.Subscription);

                // Only purchases in the Purchased state whose acknowledgement flag is present and
                // false are acknowledged. A null flag, where the platform doesn't report one, is
                // left alone.
                foreach (var item in products)
                {
                    if (item.State == PurchaseState.Purchased)
                    {
                        if (item.IsAcknowledged.HasValue)
                        {
                            if (!item.IsAcknowledged.Value)
                            {
                                await AcknowledgePurchaseAsync(item.PurchaseToken);
                            }
                        }
                    }
                }

                // Acknowledgement errors are handled inside AcknowledgePurchaseAsync and don't
                // stop the fetched list from being returned.
                return products.ToList();
            }
            catch (InAppBillingPurchaseException ex)
            {
                HandleException(ex, isSilent);
            }
            catch (Exception ex)
            {
                if (!isSilent)
                    await MessageBox.Toast(ex.Message, 3);
                Utils.TrackError(ex);
            }
            finally
            {
                await billing.DisconnectAsync();
            }

            return null;
        }

        /// <summary>
        /// Sends the purchase state to the server only when a user is logged on. A non-null list,
        /// even an empty one, is sent as JSON strings ordered oldest transaction first, together
        /// with the premium flag, user id and user name. A null list sends only the user id and
        /// premium flag. Errors are tracked and swallowed.
        /// </summary>
        private static async Task UploadPurchases(List<InAppBillingPurchase> purchases)
        {
            try
            {
                if (App.Config.HasLogOn)
                {
                    if (purchases != null)
                    {
                        var model = new DriverConfig();
                        model.Bags = new List<string>();
                        foreach (var item in purchases.OrderBy(x => x.TransactionDateUtc))
                        {
                            model.Bags.Add(Newtonsoft.Json.JsonConvert.SerializeObject(item));
                        }
                        model.IsPremium = App.Config.IsPremium;
                        model.RiderId = App.Config.UserId;
                        model.Email = App.Config.UserName;
                      
                        await new DriverAPI().UpdatePremiumState(model);
                    }
                    else
                    {
                        await new DriverAPI().UpdatePremiumState(App.Config.UserId, App.Config.IsPremium);
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.TrackError(ex);
            }
        }

        /// <summary>
        /// Daily silent check that lets the server decide premium status. For example, a last check
        /// 30 hours ago gives 1.25 days and runs; one 20 hours ago is skipped. The timestamp moves
        /// only after both steps finish, so if either throws, the next call retries.
        /// </summary>
        public static async Task RestorePurchaseInSilentV2()
        {
            try
            {
                if ((DateTime.Now - App.Config.LastPremiumCheckTime).TotalDays > 1)
                {
                    var helper = new PurchaseHelper();
                    var purchases = await helper.RestorePurchase(true);
                    await helper.CheckPurchaseAndSavePurchaseBags(purchases);
                    App.Config.LastPremiumCheckTime = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                Utils.TrackError(ex);
            }
        }

        /// <summary>
        /// Sends the purchases as JSON strings, oldest transaction first, plus platform and user
        /// identity, to the server premium check. If the server replies, PurchaseBag is rebuilt
        /// from its verdict; if the call throws, it is rebuilt from the local purchases instead. A
        /// null or empty list still sends a request with empty Bags.
        /// </summary>
        public async Task CheckPurchaseAndSavePurchaseBags(List<InAppBillingPurchase> purchases)
        {
            var state = new PremiumState();
            
            state.Bags = new List<string>();
            if (purchases != null && purchases.Count > 0)
            {
                foreach (var item in purchases.OrderBy(x => x.TransactionDateUtc))
                {
                    state.Bags.Add(Newtonsoft.Json.JsonConvert.SerializeObject(item));
                }
            }

            state.Platform = DeviceInfo.Platform.ToString();
            state.RiderId = App.Config.UserId;
            state.Email = App.Config.UserName;
          
            PremiumResult result = null;

            try
            {
                result = await new DriverAPI().CheckPremium(state);
            }
            catch (Exception ex)
            {
                Utils.TrackError(ex);

                // With no purchases, the bag is cleared and saved only if it held something, which
                // avoids a needless write.
                if (purchases == null || purchases.Count == 0)
                {
                    lock (App.Config.PurchaseBag)
                    {
                        if (App.Config.PurchaseBag.Count > 0)
                        {
                            App.Config.PurchaseBag.Clear();
                            App.Config.SavePurchase();
                        }
                    }
                }
                else
                {
                    // Otherwise the bag is replaced by the purchases that convert into valid
                    // items.
                    lock (App.Config.PurchaseBag)
                    {
                        App.Config.PurchaseBag.Clear();
                        foreach (InAppBillingPurchase item in purchases)
                        {
                            PurchasedItem bagItem = PurchasedItem.FromBilling(item);
                            if (bagItem.IsValid())
                            {
                                App.Config.PurchaseBag.Add(bagItem);
                            }
                        }

                        App.Config.SavePurchase();
                    }
                }

                // Returning here keeps the server-result branch below from overwriting the
                // fallback bag.
                return;
            }

            // On a server reply the bag ends up with at most one item. It holds one Custom item
            // when the server says premium, and is left empty and saved when the result is null or
            // not premium.
            lock (App.Config.PurchaseBag)
            {
                if (App.Config.PurchaseBag.Count > 0)
                {
                    App.Config.PurchaseBag.Clear();
                }

                if (result != null && result.IsPremium)
                {
                    PurchasedItem item = new PurchasedItem();

                    item.PurchaseState = PurchaseState.Purchased;
                    if (result.Expiry.HasValue)
                    {
                        // The server expiry is converted with FromUTC; a missing expiry is stored
                        // as DateTime.MinValue.
                        item.CustomExpiredDate = result.Expiry.Value.FromUTC();
                    }
                    else
                    {
                        item.CustomExpiredDate = DateTime.MinValue;
                    }
                    item.ProductType = ProductType.Custom;

                    App.Config.PurchaseBag.Add(item);
                }
                App.Config.SavePurchase();
            }
        }
  
        
        /// <summary>
        /// Daily silent check that trusts local store data: it rebuilds PurchaseBag from the
        /// restored purchases and then uploads them to the server.
        /// </summary>
        public static async Task RestorePurchaseInSilent()
        {
            try
            {
                if ((DateTime.Now - App.Config.LastPremiumCheckTime).TotalDays > 1)
                {
                    var purchaseHelper = new PurchaseHelper();
                    var purchases = await purchaseHelper.RestorePurchase(true);
                    if (purchases == null || purchases.Count == 0)
                    {
                        lock (App.Config.PurchaseBag)
                        {
                            if (App.Config.PurchaseBag.Count > 0)
                            {
                                App.Config.PurchaseBag.Clear();
                                App.Config.SavePurchase();
                            }
                        }
                    }
                    else
                    {
                        lock (App.Config.PurchaseBag)
                        {
                            App.Config.PurchaseBag.Clear();
                            foreach (var item in purchases)
                            {
                                var bagItem = PurchasedItem.FromBilling(item);
                                if (bagItem.IsValid())
                                {
                                    App.Config.PurchaseBag.Add(bagItem);
                                }
                            }

                            App.Config.SavePurchase();
                        }
                    }

                    // The timestamp is set before the upload, and an upload failure is swallowed
                    // inside UploadPurchases, so it doesn't bring back a retry on the next call.
                    App.Config.LastPremiumCheckTime = DateTime.Now;
                    // Purchases may be null here after a failed restore; UploadPurchases then
                    // sends only the user id and premium flag.
                    await UploadPurchases(purchases);
                }
            }
            catch (Exception ex)
            {
                Utils.TrackError(ex);
            }
        }
      
        /// <summary>
        /// Decides premium status from a list of store purchases. On Android, any purchase still
        /// pending or in progress makes it return false straight away, without touching the bag,
        /// and shows a message unless silent. Otherwise the bag is rebuilt from the valid items and
        /// saved.
        /// </summary>
        public bool HasPurchase(List<InAppBillingPurchase> purchases, bool silent = false)
        {
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                var pendingProduct = purchases.FirstOrDefault(X => X.State == PurchaseState.PaymentPending || X.State == PurchaseState.Purchasing);
                if (pendingProduct != null)
                {
                    if (!silent)
                    {
                        MessageBox.Show(AppResources.PURCHASE_PENDING, "");
                    }
                    return false;
                }
            }

            lock (App.Config.PurchaseBag)
            {
                App.Config.PurchaseBag.Clear();

                foreach (InAppBillingPurchase item in purchases)
                {
                    PurchasedItem bagItem = PurchasedItem.FromBilling(item);
                    if (bagItem.IsValid())
                    {
                        App.Config.PurchaseBag.Add(bagItem);
                    }
                }

                App.Config.SavePurchase();
            }

            // The answer is read from App.Config after the bag has been rebuilt and saved, outside
            // the lock.
            return App.Config.IsPremium;
        }
    }

}
