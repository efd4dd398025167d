/*
 * Carries a premium flag and an optional numeric expiry value.
 */
namespace SolsaTo.Data
{
    public class PremiumResult
    {
        public bool IsPremium { get; set; }
        public long? Expiry { get; set; }
    }
}
