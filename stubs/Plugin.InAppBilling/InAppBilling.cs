// Stand-in for Plugin.InAppBilling: a store with no way to pay. It lists the asked products with a
// price text, owns no purchases, and never completes a purchase.
namespace Plugin.InAppBilling;

public enum ItemType { InAppPurchase, InAppPurchaseConsumable, Subscription }

public enum PurchaseState { Purchased, Canceled, Purchasing, Failed, Restored, Deferred, FreeTrial, PaymentPending, Unknown }

public enum ConsumptionState { NoYetConsumed, Consumed }

public enum PurchaseError
{
    BillingUnavailable, DeveloperError, ItemUnavailable, GeneralError, UserCancelled, AppStoreUnavailable,
    PaymentNotAllowed, PaymentInvalid, InvalidProduct, ProductRequestFailed, RestoreFailed, ServiceUnavailable,
    AlreadyOwned, NotOwned, FeatureNotSupported, ServiceDisconnected, ServiceTimeout, AppleTermsConditionsChanged
}

public class InAppBillingPurchaseException : Exception
{
    public PurchaseError PurchaseError { get; }

    public InAppBillingPurchaseException(PurchaseError error, string message = null) : base(message ?? error.ToString())
    {
        PurchaseError = error;
    }
}

public class InAppBillingProduct
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string ProductId { get; set; }
    public string LocalizedPrice { get; set; }
    public string CurrencyCode { get; set; }
}

public class InAppBillingPurchase
{
    public string Id { get; set; }
    public DateTime TransactionDateUtc { get; set; }
    public string ProductId { get; set; }
    public bool AutoRenewing { get; set; }
    public string PurchaseToken { get; set; }
    public PurchaseState State { get; set; }
    public ConsumptionState ConsumptionState { get; set; }
    public bool? IsAcknowledged { get; set; }
}

public interface IInAppBilling
{
    Task<bool> ConnectAsync(bool enablePendingPurchases = true);
    Task DisconnectAsync();
    Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds);
    Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);
    Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null, string subOfferToken = null);
    Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier);
}

public static class CrossInAppBilling
{
    public static IInAppBilling Current { get; } = new UnpaidStore();

    class UnpaidStore : IInAppBilling
    {
        bool connected;

        /// <summary>
        /// Always succeeds with no billing service behind it, where the real plugin can report that
        /// the store is unavailable.
        /// </summary>
        public Task<bool> ConnectAsync(bool enablePendingPurchases = true) { connected = true; return Task.FromResult(true); }

        public Task DisconnectAsync() { connected = false; return Task.CompletedTask; }

        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds)
        {
            EnsureConnected();
            // Every asked id becomes a product named by that id, priced in USD at a fixed text
            // chosen only by whether the id contains "quarterly". A real store lists only products
            // it knows.
            return Task.FromResult(productIds.Select(id => new InAppBillingProduct
            {
                ProductId = id,
                Name = id,
                Description = id,
                CurrencyCode = "USD",
                LocalizedPrice = id.Contains("quarterly") ? "$8.99" : "$3.49"
            }));
        }

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
        {
            EnsureConnected();
            return Task.FromResult(Enumerable.Empty<InAppBillingPurchase>());
        }

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null, string subOfferToken = null)
        {
            EnsureConnected();
            // Once connected, every purchase fails with PaymentNotAllowed, so no purchase is ever
            // returned.
            throw new InAppBillingPurchaseException(PurchaseError.PaymentNotAllowed);
        }

        public Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier)
        {
            EnsureConnected();
            // Every id is reported as not finalized.
            return Task.FromResult(transactionIdentifier.Select(id => (id, false)));
        }

        void EnsureConnected()
        {
            if (!connected) throw new InAppBillingPurchaseException(PurchaseError.ServiceDisconnected);
        }
    }
}
