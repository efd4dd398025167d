/*
 * Two UberResponse subtypes: a token holding access and refresh strings with an expires_in count,
 * and a profile holding email and rider id.
 */
namespace SolsaTo.Data
{
    public class UberToken : UberResponse
    {
        public string access_token { get; set; }
        public string refresh_token { get; set; }
        public long expires_in { get; set; }
    }

    public class UberProfile : UberResponse
    {
        public string email { get; set; }
        public string rider_id { get; set; }
    }
}
