/*
 * A per-product display option with change-notifying properties: name, initial, check flags for
 * the list, map and notifications, a quote price, a display base price and five base prices.
 * Price.surge_multiplier finds an option by Name and divides low_estimate by one of its base
 * prices, picked by the price index. Every setter goes through SetProperty from the shared
 * ObservableObject base.
 */
using Newtonsoft.Json;
using SolsaTo.ViewModels;

namespace SolsaTo.Data
{
    public class PriceDisplayOption : ObservableObject
    {
        private string name;
        private bool check;
        private bool checkMap;
        private string initial;
        private bool checkNotification;
        [JsonIgnore]
        private decimal? quotePrice;
        /// <summary>
        /// The price fields are nullable, so a price the user never entered stays null rather than
        /// becoming 0.
        /// </summary>
        private decimal? basePriceForDisp;
        private decimal? basePrice;
        private decimal? basePrice2;
        private decimal? basePrice3;
        private decimal? basePrice4;
        private decimal? basePrice5;
        /// <summary>
        /// Price matches this against its display_name when it looks up base prices, so renaming an
        /// option detaches it from that product's surge calculation.
        /// </summary>
        public string Name
        {
            get => name;

            set
            {
                SetProperty(ref name, value);
            }
        }

        public bool IsChecked
        {
            get => check;

            set
            {
                SetProperty(ref check, value);
            }
        }
        public bool IsCheckedMap
        {
            get => checkMap;

            set
            {
                SetProperty(ref checkMap, value);
            }
        }
        public string Initial
        {
            get => initial;

            set
            {
                SetProperty(ref initial, value);
            }
        }

        public bool IsCheckedNotification
        {
            get => checkNotification;

            set
            {
                SetProperty(ref checkNotification, value);
            }
        }

        public decimal? QuotePrice
        {
            get => quotePrice;

            set
            {
                SetProperty(ref quotePrice, value);
            }
        }

        public decimal? BasePriceForDisp
        {
            get => basePriceForDisp;

            set
            {
                SetProperty(ref basePriceForDisp, value);
            }
        }

        /// <summary>
        /// Base price for price index 0; BasePrice2 to BasePrice4 serve indexes 1 to 3 and
        /// BasePrice5 serves index 4. Null or zero gives a surge of 1.
        /// </summary>
        public decimal? BasePrice
        {
            // For example, a BasePrice of 10 with a low_estimate of 25 gives a surge of 2.5.
            get => basePrice;

            set
            {
                SetProperty(ref basePrice, value);
            }
        }

        public decimal? BasePrice2
        {
            get => basePrice2;

            set
            {
                SetProperty(ref basePrice2, value);
            }
        }

        public decimal? BasePrice3
        {
            get => basePrice3;

            set
            {
                SetProperty(ref basePrice3, value);
            }
        }

        public decimal? BasePrice4
        {
            get => basePrice4;

            set
            {
                SetProperty(ref basePrice4, value);
            }
        }

        public decimal? BasePrice5
        {
            get => basePrice5;

            set
            {
                SetProperty(ref basePrice5, value);
            }
        }
    }
}
