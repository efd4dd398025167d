/*
 * Wraps HTTP calls: form-encoded token exchange, refresh and revoke posts to the login base URL,
 * and bearer-authorised GETs for the profile and price estimates. All calls share one static
 * HttpClient, configured once with a 15-second timeout and an Accept-Language header. Each call
 * deserialises the JSON body with Newtonsoft, copies the status code and success flag onto the
 * result, and records the exchange with CaptureHttp. Every call but the revoke counts itself
 * through App.Config.AddRequest in a finally block. Cancellation, including a client timeout,
 * yields null, while other errors are tracked and rethrown.
 */
using SolsaTo.Data;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Authentication;

namespace SolsaTo.Helpers;

public class UberApi : BaseApi
{
    /// <summary>
    /// Static, so all instances share one client and its connections. The constructor makes sure it
    /// exists.
    /// </summary>
    private static HttpClient httpClient;

    public UberApi()
    {
        GetHttpClient();
    }

    /// <summary>
    /// Created lazily on first use. The lock covers only the one-time header and timeout setup.
    /// </summary>
    protected HttpClient GetHttpClient()
    {
        if (httpClient == null) {
            httpClient = new HttpClient();
            lock (httpClient) {
                httpClient.DefaultRequestHeaders.ExpectContinue = false;
                httpClient.DefaultRequestHeaders.Add("Accept-Language", "en_us");
                // When this 15-second timeout expires, HttpClient throws TaskCanceledException,
                // which the callers below turn into null.
                httpClient.Timeout = new TimeSpan(0, 0, 15);
            }
        }
        return httpClient;
    }

    /// <summary>
    /// Exchanges the authorization code stored in App.Config.AccessToken for tokens.
    /// </summary>
    public async Task<UberToken> GetAccessToken()
    {
        var responseString = String.Empty;
        var url = $"{App.Config.UberLoginBaseUrl}/oauth/v2/token";
        long ts_started = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        try {
            var httpClient = GetHttpClient();
            var content = new List<KeyValuePair<string, string>>();
            content.Add(new KeyValuePair<string, string>("client_secret", AppConfig.client_secret));
            content.Add(new KeyValuePair<string, string>("client_id", AppConfig.client_id));
            content.Add(new KeyValuePair<string, string>("grant_type", "authorization_code"));
            content.Add(new KeyValuePair<string, string>("redirect_uri", AppConfig.redirectUri));
            content.Add(new KeyValuePair<string, string>("code", App.Config.AccessToken));

            var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(content) };

            var response = await httpClient.SendAsync(req);
            responseString = await response.Content.ReadAsStringAsync();
            // Error responses are deserialised too, so callers must check http_success rather than
            // rely on a non-null result.
            var ret = Newtonsoft.Json.JsonConvert.DeserializeObject<UberToken>(responseString);
            ret.http_status = response.StatusCode;
            ret.http_success = response.IsSuccessStatusCode;
            CaptureHttp(req, response, ts_started, 0, 0, responseString);
            return ret;
        }
        catch (OperationCanceledException) {
            return null;
        }
        catch (Exception e) {
            e.TrackError();
            throw;
        }
        finally {
            // Counted on every attempt, whether it succeeds, fails or is cancelled.
            App.Config.AddRequest();
        }
    }

    /// <summary>
    /// Same request shape as GetAccessToken, but sends the stored refresh token with grant_type
    /// refresh_token.
    /// </summary>
    public async Task<UberToken> RefreshAccessToken()
    {
        var responseString = String.Empty;
        var url = $"{App.Config.UberLoginBaseUrl}/oauth/v2/token";
        long ts_started = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        try {
            var httpClient = GetHttpClient();
            var content = new List<KeyValuePair<string, string>>();
            content.Add(new KeyValuePair<string, string>("client_secret", AppConfig.client_secret));
            content.Add(new KeyValuePair<string, string>("client_id", AppConfig.client_id));
            content.Add(new KeyValuePair<string, string>("grant_type", "refresh_token"));
            content.Add(new KeyValuePair<string, string>("refresh_token", App.Config.UserRefreshToken));
            var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(content) };

            var response = await httpClient.SendAsync(req);
            responseString = await response.Content.ReadAsStringAsync();

            var ret = Newtonsoft.Json.JsonConvert.DeserializeObject<UberToken>(responseString);
            ret.http_status = response.StatusCode;
            ret.http_success = response.IsSuccessStatusCode;
            CaptureHttp(req, response, ts_started, 0, 0, responseString);
            return ret;
        }
        catch (OperationCanceledException) {
            return null;
        }
        catch (Exception e) {
            e.TrackError();
            throw;
        }
        finally {
            App.Config.AddRequest();
        }
    }

    /// <summary>
    /// The parsed result is discarded, and the request is not counted with AddRequest. Cancellation
    /// is swallowed.
    /// </summary>
    public async Task RevokeToken()
    {
        var responseString = String.Empty;
        try {
            var url = $"{App.Config.UberLoginBaseUrl}/oauth/v2/revoke";
            var httpClient = GetHttpClient();
            long ts_started = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            var content = new List<KeyValuePair<string, string>>();
            content.Add(new KeyValuePair<string, string>("client_secret", AppConfig.client_secret));
            content.Add(new KeyValuePair<string, string>("client_id", AppConfig.client_id));
            content.Add(new KeyValuePair<string, string>("token", App.Config.UserRefreshToken));
            var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(content) };

            var response = await httpClient.SendAsync(req);
            responseString = await response.Content.ReadAsStringAsync();
            // A successful revoke may answer with an empty body.
            var ret = Newtonsoft.Json.JsonConvert.DeserializeObject<UberToken>(responseString) ?? new UberToken();
            ret.http_status = response.StatusCode;
            ret.http_success = response.IsSuccessStatusCode;
            CaptureHttp(req, response, ts_started, 0, 0, responseString);
        }
        catch (OperationCanceledException) {

        }
        catch (Exception e) {
            e.TrackError();
            throw;
        }
    }

    /// <summary>
    /// Fetches the signed-in user's profile with the stored access token.
    /// </summary>
    public async Task<UberProfile> GetProfile()
    {
        var responseString = String.Empty;
        var url = $"{App.Config.UberApiBaseUrl}/v1.2/me";
        long ts_started = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        try {
            var httpClient = GetHttpClient();
            var req = new HttpRequestMessage(HttpMethod.Get, url);

            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", App.Config.UserAccessToken);
            var response = await httpClient.SendAsync(req);
            responseString = await response.Content.ReadAsStringAsync();
            var ret = Newtonsoft.Json.JsonConvert.DeserializeObject<UberProfile>(responseString);
            ret.http_status = response.StatusCode;
            ret.http_success = response.IsSuccessStatusCode;
            CaptureHttp(req, response, ts_started, 0, 0, responseString);
            return ret;

        }
        catch (OperationCanceledException) {
            return null;
        }
        catch (Exception e) {
            e.TrackError();
            // Logs the failed GET through CatchHttpError in addition to tracking the exception.
            CatchHttpError(url, "GET", ts_started);
            throw;
        }
        finally {
            App.Config.AddRequest();
        }
    }

    /// <summary>
    /// The end point is the start offset by 0.001 degrees on both axes, forming a minimal trip.
    /// priceIdx is handed to ApplyPriceIndex on the parsed result before the status fields are set.
    /// </summary>
    public async Task<UberEstimatePrices> GetEstimatePrices(double lat, double lon, int priceIdx)
    {
        var ghostMultiplier = 1;
        var responseString = String.Empty;
        long ts_started = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        // The coordinates are written in en-US, so a locale using a comma as decimal separator
        // does not change the query string.
        var url = string.Format("{4}/v1.2/estimates/price?start_latitude={0}&start_longitude={1}&end_latitude={2}&end_longitude={3}",
        lat.ToEnString(), lon.ToEnString(),
            (lat + 0.001).ToEnString(), (lon + 0.001).ToEnString(), App.Config.UberApiBaseUrl);

        try {
            // Ghost mode makes no request. Random.Next(1, 3) yields 1 or 2, so it waits one or two
            // seconds and then returns five fixed products, each with ghost_multiplier 1.
            if (App.RuntimeConfig.IsGhost) {
                await Task.Delay(new Random().Next(1, 3) * 1000);
                var ghostPrices = new UberEstimatePrices { http_status = HttpStatusCode.OK, http_success = true, prices = new List<Price>() };
                ghostPrices.prices.Add(new Price() { display_name = "UberX", ghost_multiplier = ghostMultiplier });
                ghostPrices.prices.Add(new Price() { display_name = "Black", ghost_multiplier = ghostMultiplier });
                ghostPrices.prices.Add(new Price() { display_name = "UberXL", ghost_multiplier = ghostMultiplier });
                ghostPrices.prices.Add(new Price() { display_name = "Assist", ghost_multiplier = ghostMultiplier });
                ghostPrices.prices.Add(new Price() { display_name = "Comfort", ghost_multiplier = ghostMultiplier });
                return ghostPrices;
            }

            var httpClient = GetHttpClient();
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", App.Config.UserAccessToken);
            var response = await httpClient.SendAsync(req);

            responseString = await response.Content.ReadAsStringAsync();
            var ret = Newtonsoft.Json.JsonConvert.DeserializeObject<UberEstimatePrices>(responseString);
            ret.ApplyPriceIndex(priceIdx);
            ret.http_status = response.StatusCode;
            ret.http_success = response.IsSuccessStatusCode;
            CaptureHttp(req, response, ts_started, 0, 0, responseString);
            return ret;
        }
        catch (TaskCanceledException) {
            return null;
        }
        catch (OperationCanceledException) {
            return null;
        }
        catch (Exception e) {
            e.TrackError();
            CatchHttpError(url, "GET", ts_started);
            throw;
        }
        finally {
            App.Config.AddRequest();
        }
    }
}
