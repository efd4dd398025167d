/*
 * Models one ride price estimate read with Newtonsoft.Json and derives its surge multiplier. The
 * multiplier is ghost_multiplier when that is set. Otherwise it is low_estimate divided by a base
 * price the user saved for this product in App.Config.PriceFilter, chosen by price_idx. Because
 * price_idx and trend are JSON-ignored, price_idx keeps its default of 0 after parsing until code
 * sets it, for example through UberEstimatePrices.ApplyPriceIndex.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using SolsaTo.Helpers;

namespace SolsaTo.Data
{
    public class Price
    {
        public string localized_display_name { get; set; }

        public decimal? distance { get; set; }

        public string display_name { get; set; }
        public string product_id { get; set; }

        public decimal surge_multiplier
        {
            get
            {
                // A supplied ghost multiplier is returned as it is, with no rounding and no floor
                // of 1.
                if (this.ghost_multiplier != null)
                {
                    return this.ghost_multiplier.Value;
                }
                else if (this.low_estimate == null)
                {
                    // Without a low estimate there is nothing to divide, so the surge is the
                    // neutral 1.
                    return 1m;
                }
                else
                {
                    // Finds the saved option whose Name matches display_name; FirstOrDefault gives
                    // null when no option matches.
                    var saved = App.Config.PriceFilter.FirstOrDefault(x => x.Name.SafeEquals(this.display_name, true));


                    decimal r = 1.0m;
                    // Only indexes 0 to 4 pick a base price. Any other index leaves r at 1.0, and
                    // the method then returns 1.0.
                    switch (this.price_idx)
                    {
                        case 0:
                            // A missing option, or a base price that is null or zero, returns 1
                            // before the division runs, so no divide-by-zero can occur.
                            if (saved == null || (!saved.BasePrice.HasValue) || (saved.BasePrice.Value == 0))
                            {
                                return 1.0m;
                            }

                            // For example, a low_estimate of 18 over a BasePrice of 12 gives r =
                            // 1.5.
                            r = this.low_estimate.Value / saved.BasePrice.Value;
                            break;
                        case 1:
                            if (saved == null || (!saved.BasePrice2.HasValue) || (saved.BasePrice2.Value == 0))
                            {
                                return 1.0m;
                            }

                            r = this.low_estimate.Value / saved.BasePrice2.Value;
                            break;
                        case 2:
                            if (saved == null || (!saved.BasePrice3.HasValue) || (saved.BasePrice3.Value == 0))
                            {
                                return 1.0m;
                            }

                            r = this.low_estimate.Value / saved.BasePrice3.Value;
                            break;
                        case 3:
                            if (saved == null || (!saved.BasePrice4.HasValue) || (saved.BasePrice4.Value == 0))
                            {
                                return 1.0m;
                            }

                            r = this.low_estimate.Value / saved.BasePrice4.Value;
                            break;
                        case 4:
                            if (saved == null || (!saved.BasePrice5.HasValue) || (saved.BasePrice5.Value == 0))
                            {
                                return 1.0m;
                            }

                            r = this.low_estimate.Value / saved.BasePrice5.Value;
                            break;
                    }


                    // Math.Round on a decimal rounds half to even, so 1.25 becomes 1.2. Results
                    // below 1 are raised to 1: 10/12 is 0.83, which rounds to 0.8 and returns 1.0.
                    var m = Math.Round(r, 1);
                    if (m < 1.0m)
                    {
                        return 1.0m;
                    }

                    return m;
                }
            }
        }

        public decimal? high_estimate { get; set; }
        public decimal? low_estimate { get; set; }
        public decimal? minimum { get; set; }
        public decimal? duration { get; set; }
        public string estimate { get; set; }
        public string currency_code { get; set; }

        /// <summary>
        /// Excluded from JSON, so it stays null after parsing unless code assigns it.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string trend { get; set; }

        public decimal? ghost_multiplier { get; set; }

        /// <summary>
        /// Excluded from JSON; it selects which saved base price surge_multiplier divides by.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public int price_idx { get; set; }
    }
}
