/*
 * Records a rider's premium status for one platform, along with email, bag list and an optional
 * numeric expiry.
 */
namespace SolsaTo.Data
{
    public class PremiumState
    {
        public string RiderId { get; set; }
        public string Platform { get; set; }
        public string Email { get; set; }
        public bool IsPremium { get; set; }
        public System.Collections.Generic.List<string> Bags { get; set; }
        public long? Expiry { get; set; }
    }
}
