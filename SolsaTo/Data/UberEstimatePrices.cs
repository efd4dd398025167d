/*
 * Holds the Price entries of a price-estimate response and tags each one with the base-price index
 * used for its surge.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using SolsaTo.Resx;

namespace SolsaTo.Data
{
    public class UberEstimatePrices : UberResponse
    {
        public List<Price> prices { get; set; }

        public void ApplyPriceIndex(int idx)
        {
            // A null or empty list is left untouched.
            if (this.prices == null || this.prices.Count == 0)
            {
                return;
            }

            foreach(var p in this.prices)
            {
                p.price_idx = idx;
            }
        }
    }
}
