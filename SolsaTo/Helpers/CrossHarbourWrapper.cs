/*
 * Downloads a journey-time page over HTTP, splits its text at the marker
 * "trafficInfoObject.journey=[];" and rebuilds each side's brace-delimited objects into a JSON
 * array. In the part before the marker, each object with loc_id starts a location, and later
 * objects with destination_id are added to the most recent location. The part after the marker
 * becomes the list of location details. Any failure is reported to App Center Crashes along with
 * the raw response text, then rethrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Http;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace SolsaTo.Helpers
{
    public class CrossHarbourWrapper
    {
        public CrossHarbourWrapper()
        {

        }
        public async Task<CrossTunnelEstimation> GetTimeEstimation() {
            var uri = "https://www.hkemobility.gov.hk/loadjtime.php?sysid=7";
            var client = new HttpClient();
            client.DefaultRequestHeaders.ExpectContinue = false;
            var js = string.Empty;
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, uri);
                var response = await client.SendAsync(request);
                js = await response.Content.ReadAsStringAsync();

                // With RemoveEmptyEntries, text that begins with the marker leaves only what
                // follows it, so parts[0] would then be that later section.
                var parts = js.Split(new string[] { "trafficInfoObject.journey=[];" }, StringSplitOptions.RemoveEmptyEntries);
                var start = parts[0].IndexOf('{');
                var end = parts[0].IndexOf('}');
                var sb = new StringBuilder();
                sb.Append("[");
                // Each pass copies from a '{' to the first '}' after it, so objects with nested
                // braces would be cut short; for "a{x:1}b{y:2}" the builder holds "[{x:1},{y:2},".
                while (start >= 0 && end > start)
                {
                    sb.Append(parts[0].Substring(start, end - start + 1));
                    sb.Append(",");
                    start = parts[0].IndexOf('{', end);
                    if (start > 0)
                    {
                        end = parts[0].IndexOf('}', start);
                    }
                    else
                    {
                        end = -1;
                    }
                }
                // Drops the trailing comma left by the last object before closing the array.
                sb.Length -= 1;
                sb.Append("]");
                var estimation = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(sb.ToString());
                var ret = new CrossTunnelEstimation();
                ret.Estimations = new List<CrossTunnelLocation>();
                // Tracks the current location; destination objects seen before any loc_id object
                // are skipped.
                CrossTunnelLocation carLoc = null;
                foreach (var item in estimation) {
                    if (item.ContainsKey("loc_id"))
                    {
                        // Serializing the dictionary and deserializing it again turns the loosely
                        // typed entry into the typed class.
                        carLoc = JsonConvert.DeserializeObject<CrossTunnelLocation>(JsonConvert.SerializeObject(item));
                        ret.Estimations.Add(carLoc);
                    }
                    else if (carLoc != null) {
                        if (item.ContainsKey("destination_id"))
                        {
                            // Adds to the data list of the latest location; this list comes from
                            // that location's own JSON.
                            carLoc.data.Add(JsonConvert.DeserializeObject<CrossTunnelDestination>(JsonConvert.SerializeObject(item)));
                        }
                    }
                }
                // Reuses the builder to run the same extraction over the section after the marker.
                sb.Clear();
                start = parts[1].IndexOf('{');
                end = parts[1].IndexOf('}');
                sb.Append("[");
                while (start >= 0 && end > start)
                {
                    sb.Append(parts[1].Substring(start, end - start + 1));
                    sb.Append(",");
                    start = parts[1].IndexOf('{', end);
                    if (start > 0)
                    {
                        end = parts[1].IndexOf('}', start);
                    }
                    else
                    {
                        end = -1;
                    }
                }
                sb.Length -= 1;
                sb.Append("]");
                ret.Locations = JsonConvert.DeserializeObject<List<CrossTunnelLocationInfo>>(sb.ToString());
                return ret;
            }
            catch (Exception ex)
            {
                var dict = new Dictionary<string, string>();
                dict.Add("crossharbourResp", js);
                // The raw response is attached so that a parse failure can be matched to the text
                // that caused it.
                Crashes.TrackError(ex, dict);
                // A bare throw keeps the original stack trace for callers.
                throw;
            }

        }
        
    }

    public class CrossTunnelLocation
    {
        public string loc_id { get; set; }
        public List<CrossTunnelDestination> data { get; set; }
    }

    public class CrossTunnelDestination
    {
        public string destination_id { get; set; }
        public DateTime capture_date { get; set; }
        public int journey_type { get; set; }
        public int journey_data { get; set; }
        public int color_id { get; set; }
        public string journey_desc { get; set; }
    }

    public class CrossTunnelLocationInfo
    {
        public string loc_id { get; set; }
        public double lat { get; set; }
        public double lon { get; set; }
        public string en_name { get; set; }
        public string tc_name { get; set; }
        public string sc_name { get; set; }
    }

    public class CrossTunnelEstimation
    {
        public List<CrossTunnelLocationInfo> Locations { get; set; }
        public List<CrossTunnelLocation> Estimations { get; set; }
    }
}
