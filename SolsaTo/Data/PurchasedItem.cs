/*
 * Records one in-app subscription purchase and decides whether it still counts. FromBilling maps a
 * billing-plugin purchase into this type, choosing the product type from the product id. IsValid
 * then checks the purchase state, the auto-renew flag and an expiry date derived from ProductType
 * and PurchasedDate, allowing seven days of grace. Name, LocalizedPrice and ExpiryDate are
 * excluded from JSON. The file also defines ResumeMessage, which has no members, and
 * BackgroundMessage, which carries optional coordinates.
 */
using System;
using Newtonsoft.Json;
using Plugin.InAppBilling;
using SolsaTo.Resx;
using SolsaTo.ViewModels;

namespace SolsaTo.Data
{
    public class PurchasedItem : ObservableObject
    {
        public ProductType ProductType { get; set; }

        [JsonIgnore]
        public string Name
        {
            get
            {
                // Types not listed here, including Custom, give an empty name.
                switch (ProductType)
                {
                    case ProductType.OneMonth:
                        return AppResources.TEXT_PREMIUM_1_MONTH;
                    case ProductType.ThreeMonth:
                        return AppResources.TEXT_PREMIUM_3_MONTH;
                    case ProductType.Semiannual:
                        return AppResources.TEXT_PREMIUM_6_MONTH;
                    case ProductType.Annual:
                        return AppResources.TEXT_PREMIUM_12_MONTH;
                    default:
                        return "";
                }
            }
        }
        private string price;
        [JsonIgnore]
        public string LocalizedPrice
        {
            get
            {
                return price;
            }
            set
            {
                SetProperty(ref price, value);
            }
        }
        public bool Consumed { get; set; }
        public PurchaseState PurchaseState { get; set; }
        public DateTime PurchasedDate { get; set; }
        public DateTime CustomExpiredDate { get; set; }
        public string PurchaseToken { get; set; }
        [JsonIgnore]
        public DateTime ExpiryDate
        {
            get
            {
                // Adds whole calendar months to the local purchase time. AddMonths clamps to the
                // last day of the target month, so a one-month purchase made on the 31st expires
                // on the last day of a shorter month.
                switch (ProductType)
                {
                    case ProductType.OneMonth:
                        return PurchasedDate.ToLocalTime().AddMonths(1);
                    case ProductType.ThreeMonth:
                        return PurchasedDate.ToLocalTime().AddMonths(3);
                    case ProductType.Semiannual:
                        return PurchasedDate.ToLocalTime().AddMonths(6);
                    case ProductType.Annual:
                        return PurchasedDate.ToLocalTime().AddMonths(12);
                    default:
                        // Custom and other types get no derived expiry; for Custom, IsValid uses
                        // CustomExpiredDate instead.
                        return DateTime.MinValue;
                }
            }
        }
        public bool AutoRenew { get; set; }

        /// <summary>
        /// The order of checks matters. Failed states reject first, pending states reject only once
        /// they are older than seven days, auto-renew then accepts, and the expiry check runs last.
        /// </summary>
        private bool IsValid(PurchaseState state)
        {
            switch (state)
            {
                case PurchaseState.Canceled:
                case PurchaseState.Failed:
                case PurchaseState.Unknown:
                    return false;
                case PurchaseState.Purchasing:
                case PurchaseState.PaymentPending:
                    // Purchasing and PaymentPending that are seven days old or less fall through
                    // to the checks below.
                    if ((DateTime.Now - PurchasedDate).TotalDays > 7) // more than a week
                    {
                        return false;
                    }
                    break;
            }

            // An auto-renewing purchase passes even when its expiry date is long past.
            if (AutoRenew)
            {
                return true; //Auto renew
            }

            TimeSpan expiryDate;
            if (ProductType == ProductType.Custom)
            {
                expiryDate = CustomExpiredDate.ToLocalTime() - DateTime.Now;
            }
            else
            {
                expiryDate = ExpiryDate - DateTime.Now;
            }

            // For example, an expiry eight days ago gives TotalDays of about -8 and returns false;
            // an expiry three days ago gives -3 and returns true.
            if (expiryDate.TotalDays < -7)
            {
                //已逾期 7 日： = premium = false；
                return false;
            }
            return true;
        }

        public bool IsValid()
        {

            return IsValid(PurchaseState);
        }

        /// <summary>
        /// Only the monthly and quarterly product ids set a type; any other id leaves ProductType
        /// at its default value.
        /// </summary>
        public static PurchasedItem FromBilling(InAppBillingPurchase p)
        {
            var item = new PurchasedItem();
            if (p.ProductId.SafeEquals(AppConfig.product_monthly, true))
            {
                item.ProductType = ProductType.OneMonth;
            }
            else if (p.ProductId.SafeEquals(AppConfig.product_quarterly, true))
            {
                item.ProductType = ProductType.ThreeMonth;
            }
            // Stored in local time; ExpiryDate calls ToLocalTime again, which leaves a Local-kind
            // value unchanged.
            item.PurchasedDate = p.TransactionDateUtc.ToLocalTime();
            item.AutoRenew = p.AutoRenewing;
            item.PurchaseToken = p.PurchaseToken;
            item.PurchaseState = p.State;
            // Only the Consumed state sets true; every other consumption state gives false.
            if (p.ConsumptionState == ConsumptionState.Consumed)
            {
                item.Consumed = true;
            }
            else
            {
                item.Consumed = false;
            }
            return item;
        }
    }

    public class ResumeMessage
    {

    }

    public class BackgroundMessage
    {
        public double? Lat { get; set; }
        public double? Long { get; set; }

    }
}
