/*
 * Returns true only when neither OverwriteGhost nor HasLogOn is set and the remotely fetched text
 * matches N. Any exception yields false.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace SolsaTo.Helpers
{
    public class Ghost
    {
        public async Task<bool> GhostMode()
        {
            try
            {
                if (App.Config.OverwriteGhost || App.Config.HasLogOn)
                {
                    return false;
                }
                var url = "https://www.drivehub.example/d.txt?a=" + Guid.NewGuid().ToString();
                // Uses its own client, disposed when the method ends, instead of DriverAPI's
                // shared one.
                using var client = new HttpClient() { DefaultRequestHeaders = { ExpectContinue = false } };
                var isGhost = await client.GetStringAsync(url);
                if (isGhost.SafeEquals("N", true))
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
