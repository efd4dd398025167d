/*
 * Wraps the driver service's REST endpoints found under App.Config.DriverApiBaseUrl. Each method
 * builds a URL, attaches a freshly signed bearer JWT from GetJwtToken, sends the request through
 * one shared static HttpClient, and turns the JSON reply into model objects with Newtonsoft. A
 * Unix-millisecond timestamp taken before each request goes to BaseApi.CaptureHttp, or to
 * CatchHttpError on failure. The methods wrapped in try/catch report errors and return normally,
 * with false or null where a value is expected. The others let HttpRequestException and JSON
 * errors reach the caller. Report chains two requests, and the second one uses the first one's
 * reply.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using SolsaTo.Data;

namespace SolsaTo.Helpers
{
    public class DriverAPI : BaseApi
    {
        /// <summary>
        /// Read on every access, so a change to App.Config.DriverApiBaseUrl takes effect on the
        /// next request without building a new DriverAPI.
        /// </summary>
        string baseUrl => App.Config.DriverApiBaseUrl;

        // I don't know how the api behind it functions, but create one http client in the app's lifetime
        static HttpClient httpClient;

        /// <summary>
        /// Constructing any instance ensures the static client exists, and all instances then share
        /// it.
        /// </summary>
        public DriverAPI()
        {
            GetHttpClient();
        }

        /// <summary>
        /// Fetches a plain-text URL from a fixed host outside baseUrl. It returns the text trimmed,
        /// or null when the reply is empty. A failed request is not caught here and propagates to
        /// the caller.
        /// </summary>
        public async Task<string> GetApiUrl()
        {
            // A new GUID in the query makes each request URL unique, so an earlier cached reply is
            // unlikely to be served.
            var rnd = Guid.NewGuid().ToString();
            var s = await GetHttpClient().GetStringAsync("https://www.drivehub.example/dr.txt?q=" + rnd);
            if (!s.IsNullOrEmpty())
            {
                return s.Trim();
            }
            return null;
        }

        /// <summary>
        /// Creates the static client on first use and returns the same instance afterwards. The
        /// settings applied here hold for every request made by any DriverAPI.
        /// </summary>
        protected HttpClient GetHttpClient()
        {
            if (httpClient == null)
            {
                httpClient = new HttpClient();
                lock (httpClient)
                {
                    // Sends request bodies at once instead of first waiting for a 100-Continue
                    // reply from the server.
                    httpClient.DefaultRequestHeaders.ExpectContinue = false;
                    // A request that runs past 45 seconds is cancelled. The resulting
                    // TaskCanceledException is not an HttpRequestException, so in the try/catch
                    // methods it goes to the general Exception branch and Utils.TrackError.
                    httpClient.Timeout = TimeSpan.FromSeconds(45);
                }
            }
            return httpClient;
        }

        //更新用户位置
        public async Task UpdateLocation(OnlineDriver driver)
        {
            var url = $"{baseUrl}/driver/update";

            // Start time of this call, passed unchanged to CaptureHttp or CatchHttpError.
            var logTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            try
            {
                var client = GetHttpClient();
                var body = JsonConvert.SerializeObject(driver);
                var req = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                };
                // Every request gets a newly signed token, so no token is reused across calls.
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetJwtToken());
                var response = await client.SendAsync(req);

                // The reply body is read and captured before the status check, so an error
                // response is still recorded together with its body.
                body = await response.Content.ReadAsStringAsync();

                CaptureHttp(req, response, logTime, 0, 0, body);
                // A non-success status throws here, after the capture, and lands in the
                // HttpRequestException handler.
                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException e)
            {
                // Errors are reported and swallowed, so the returned task completes normally
                // whether or not the update reached the server.
                CatchHttpError(url, "POST", logTime, e);
            }
            catch (Exception e)
            {
                // Any other failure, such as a timeout, is tracked first and then reported without
                // the exception object.
                Utils.TrackError(e);
                CatchHttpError(url, "POST", logTime);
            }
        }
        /// <summary>
        /// Builds a short-lived HS512 token signed with the ASCII bytes of
        /// AppConfig.driver_api_secret. It carries the user's Id, a fixed subject, the user name as
        /// the email claim and a unique jti. Because it is built per request, the claims reflect
        /// the current App.Config values.
        /// </summary>
        string GetJwtToken()
        {
            var key = Encoding.ASCII.GetBytes(AppConfig.driver_api_secret);
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new[]
                {
                    new Claim("Id", App.Config.UserId),
                    new Claim(JwtRegisteredClaimNames.Sub, "drivers"), 
                    new Claim(JwtRegisteredClaimNames.Email, App.Config.UserName),
                    //约定的jwt标准jti，表示目标服务端不应该重复受理相同jti的请求，具体实现有服务端自行决定, guid覆盖应该足够了
                    new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()) 
                }),
                Expires = DateTime.UtcNow.AddMinutes(3), //把生命周期设置短一点， 防止被反复测试。 
                Issuer = "Route Admin",
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha512Signature),
            };

            // CreateToken signs the descriptor, and WriteToken serializes it to the compact
            // header.payload.signature string used as the bearer value.
            var handler = new JwtSecurityTokenHandler();
            var token = handler.CreateToken(tokenDescriptor);
            return handler.WriteToken(token);
        }

        //获取用户附近的点
        public async Task<System.Collections.ObjectModel.ObservableCollection<OnlineDriver>> GetDriversNearby(double lat, double lon)
        {
            var url = $"{baseUrl}/driver/nearby?lat={lat.ToEnString()}&lon={lon.ToEnString()}";
            var logTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            var client = GetHttpClient();
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetJwtToken());
            var response = await client.SendAsync(req);

            // There is no try/catch here. A non-success status throws to the caller before the
            // body is read, so a failed call is neither captured nor passed to CatchHttpError.
            response.EnsureSuccessStatusCode();

            var body = await response.Content.ReadAsStringAsync();

            // Deserialization runs before the capture, so malformed JSON throws and the exchange
            // goes unrecorded. A body of JSON null yields a null collection.
            var ret = JsonConvert.DeserializeObject<System.Collections.ObjectModel.ObservableCollection<OnlineDriver>>(body);
            CaptureHttp(req, response, logTime, 0, 0, body);
            return ret;
        }

        public async Task Offline(string riderId)
        {
            var logTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            var url = $"{baseUrl}/driver/offline?riderId={riderId}";
            

            // Follows the same capture-then-check flow as UpdateLocation. Errors are reported and
            // not rethrown, so the caller cannot tell whether the request succeeded.
            try
            {
                var client = GetHttpClient();
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetJwtToken());
                var response = await client.SendAsync(req);

                var body = await response.Content.ReadAsStringAsync();

                CaptureHttp(req, response, logTime, 0, 0, body);
                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException e)
            {
                CatchHttpError(url, "GET", logTime, e);
            }
            catch (Exception e)
            {
                Utils.TrackError(e);
                CatchHttpError(url, "GET", logTime);
            }
        }

        //搜索附近的POI
        public async Task<DriverPOI> GetDriverPOIAsync(double lat, double lon)
        {
            var ts = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            var url = $"{baseUrl}/driver/poi?lat={lat.ToEnString()}&lon={lon.ToEnString()}";

            var client = GetHttpClient();
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetJwtToken());
            var response = await client.SendAsync(req);

            // A failure status throws before anything is captured.
            response.EnsureSuccessStatusCode();

            var body = await response.Content.ReadAsStringAsync();
            // Unlike the other getters, this one captures before deserializing, so a reply that
            // fails to parse is still recorded before the exception reaches the caller.
            CaptureHttp(req, response, ts, 0, 0, body);
            return JsonConvert.DeserializeObject<DriverPOI>(body);
        }

        //获取附近的阻拦，損坏，障碍, cutoff 为可选的
        public async Task<System.Collections.ObjectModel.ObservableCollection<ReportingEvent>> GetEventsNearby(double lat, double lon, long? cutoff = null)
        {
            var url = $"{baseUrl}/driver/reports?lat={lat.ToEnString()}&lon={lon.ToEnString()}";
            // cutoff is appended only when given. For example, cutoff 12345 adds &cutoff=12345,
            // while null leaves just lat and lon.
            if (cutoff != null)
            {
                url += $"&cutoff={cutoff}";
            }
            var logTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            var client = GetHttpClient();
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetJwtToken());

            var response = await client.SendAsync(req);

            response.EnsureSuccessStatusCode();

            var body = await response.Content.ReadAsStringAsync();

            var ret = JsonConvert.DeserializeObject<System.Collections.ObjectModel.ObservableCollection<ReportingEvent>>(body);
            CaptureHttp(req, response, logTime, 0, 0, body);
            return ret;
        }

        public async Task<ReportingEvent> GetEventAsync(string id)
        {
            // The id becomes the last path segment: id abc gives {baseUrl}/driver/report/abc.
            var url = baseUrl + "/driver/report/" + id;
            var logTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            var client = GetHttpClient();
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetJwtToken());
            var response = await client.SendAsync(req);

            // Follows the same flow as GetDriversNearby: it throws before capture, and it
            // deserializes before capture.
            response.EnsureSuccessStatusCode();

            var body = await response.Content.ReadAsStringAsync();

            var ret = JsonConvert.DeserializeObject<ReportingEvent>(body);
            CaptureHttp(req, response, logTime, 0, 0, body);
            return ret;
        }

        // 上报事件
        public async Task<bool> Report(ReportingEvent evnt, System.IO.Stream file)
        {
            // ts_started and url are reassigned before the attachment step, so the catch blocks
            // report whichever step failed with that step's own URL and start time.
            var ts_started = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            var url = baseUrl + "/driver/report";

            try
            {
                var body = JsonConvert.SerializeObject(evnt);
                var client = GetHttpClient();
                var req = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetJwtToken());

                var response = await client.SendAsync(req);

                // body now holds the server's reply to the JSON post, and it is reused below as
                // the uploaded file's name.
                body = await response.Content.ReadAsStringAsync();
                CaptureHttp(req, response, ts_started, 0, 0, body);
                // If the event post fails, this throws, the attachment upload is skipped and the
                // method returns false.
                response.EnsureSuccessStatusCode();

                //图片上传
                if (file != null)
                {
                    ts_started = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    url = baseUrl + "/driver/report/attach";
                    var fcontent = new MultipartFormDataContent();
                    var stream = new StreamContent(file);
                    // The part's field name is file, and its file name is the first reply plus
                    // .jpeg, so a reply of 42 names the part 42.jpeg.
                    stream.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                    {
                        Name = "file",
                        FileName = body + ".jpeg"
                    };
                    stream.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");

                    fcontent.Add(stream);

                    req = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = fcontent
                    };
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetJwtToken());
                    // The StreamContent reads the caller's stream only when this request is sent,
                    // so the stream must still be readable at this point.
                    response = await client.SendAsync(req);

                    var ret = await response.Content.ReadAsStringAsync();
                    CaptureHttp(req, response, ts_started, 0, 0, ret);
                    response.EnsureSuccessStatusCode();
                }

                // Reached only when the event post and, if a file was given, the upload both
                // returned success statuses. With a null file only one request is made.
                return true;
            }
            catch (HttpRequestException e)
            {
                CatchHttpError(url, "POST", ts_started, e);
                return false;
            }
            catch (Exception e)
            {
                Utils.TrackError(e);
                CatchHttpError(url, "POST", ts_started);
                return false;
            }
        }

        public async Task<System.IO.Stream> GetEventAttachment(string id)
        {
            var ts_started = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            var url = baseUrl + "/driver/report/attachment/" + id;

            try
            {
                // Attachments are cached per event id, so a given id is downloaded at most once
                // while its cache entry exists.
                var cacheKey = "event_attach_" + id;
                if (FileCache.Barrel.Exists(cacheKey))
                {
                    // A cache hit returns without any request, so nothing is captured for it.
                    return FileCache.Barrel.GetAsStream(cacheKey);
                }

                var client = GetHttpClient();
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetJwtToken());
                var response = await client.SendAsync(req);

                response.EnsureSuccessStatusCode();

                var reader = await response.Content.ReadAsStreamAsync();
                // The downloaded stream is stored under the cache key before being returned, so
                // later calls for this id take the cached branch.
                FileCache.Barrel.Insert(cacheKey, reader);

                // The stream's Length is passed as the received byte count, and no body string is
                // captured for the binary content.
                CaptureHttp(req, response, ts_started, 0, reader.Length);

                return reader;
            }
            catch (HttpRequestException e)
            {
                // Every failure path returns null, so callers must treat null as no attachment
                // available.
                CatchHttpError(url, "POST", ts_started, e);
                return null;
            }
            catch (Exception e)
            {
                Utils.TrackError(e);
                CatchHttpError(url, "POST", ts_started);
                return null;
            }
        }

        //Verify
        public async Task VerifyEvent(string id)
        {
            var ts = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            var url = baseUrl + "/driver/report/verify?id=" + id;

            // Follows the same capture-then-check flow as Offline: failures go to CatchHttpError
            // and the task still completes normally.
            try
            {
                var client = GetHttpClient();
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetJwtToken());
                var response = await client.SendAsync(req);

                var body = await response.Content.ReadAsStringAsync();
                CaptureHttp(req, response, ts, 0, 0, body);
                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException e)
            {
                CatchHttpError(url, "GET", ts, e);
            }
            catch (Exception e)
            {
                Utils.TrackError(e);
                CatchHttpError(url, "GET", ts);
            }
        }

        //Dispute
        public async Task DisputeEvent(string id)
        {
            var ts = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            var url = baseUrl + "/driver/report/dispute?id=" + id;

            // Mirrors VerifyEvent, but calls the dispute endpoint.
            try
            {
                var client = GetHttpClient();
                var req = new HttpRequestMessage(HttpMethod.Get, url);

                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetJwtToken());
                var response = await client.SendAsync(req);

                var body = await response.Content.ReadAsStringAsync();
                CaptureHttp(req, response, ts, 0, 0, body);
                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException e)
            {
                CatchHttpError(url, "GET", ts, e);
            }
            catch (Exception e)
            {
                Utils.TrackError(e);
                CatchHttpError(url, "GET", ts);
            }
        }

        // upload config
        public async Task UploadConfig(DriverConfig cfg)
        {
            // There is no try/catch. The reply is captured first, then a non-success status throws
            // HttpRequestException to the caller.
            var ts = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            var url = $"{baseUrl}/driver/cfg/upload";

            var body = JsonConvert.SerializeObject(cfg);
            var client = GetHttpClient();
            var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetJwtToken());
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");

            var response = await client.SendAsync(req);

            body = await response.Content.ReadAsStringAsync();
            CaptureHttp(req, response, ts, 0, 0, body);
            response.EnsureSuccessStatusCode();
        }

        //download config
        public async Task<DriverConfig> GetDriverConfig(string riderId)
        {
            var ts = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            var url = baseUrl + "/driver/cfg/get?riderId=" + riderId;

            var client = GetHttpClient();
            var req = new HttpRequestMessage(HttpMethod.Get, url);

            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetJwtToken());
            var response = await client.SendAsync(req);

            // Throws before the body is read or captured when the status is not a success.
            response.EnsureSuccessStatusCode();

            var body = await response.Content.ReadAsStringAsync();

            CaptureHttp(req, response, ts, 0, 0, body);
            return JsonConvert.DeserializeObject<DriverConfig>(body);
        }

        /// <summary>
        /// Sends the premium flag as a query parameter. A bool formats as True or False, so premium
        /// true yields &amp;premium=True.
        /// </summary>
        public async Task UpdatePremiumState(string riderId, bool premium)
        {
            var ts = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            var url = $"{baseUrl}/driver/cfg/premium?riderId={riderId}&premium={premium}";
            var client = GetHttpClient();
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetJwtToken());
            var response = await client.SendAsync(req);

            // The response body is never read, so the capture records an empty body. The status
            // check then throws to the caller on failure.
            CaptureHttp(req, response, ts, 0, 0, "");
            response.EnsureSuccessStatusCode();
        }

        // premium API
        public async Task UpdatePremiumState(DriverConfig cfg)
        {
            // This overload posts the whole config as JSON instead of a flag. Like the query
            // version, it captures no body and lets a failure status throw.
            var ts = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            var url = baseUrl + $"/driver/cfg/premium/upload";
            var client = GetHttpClient();
            var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetJwtToken());

            var body = JsonConvert.SerializeObject(cfg);
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            var response = await client.SendAsync(req);

            CaptureHttp(req, response, ts, 0, 0, "");
            response.EnsureSuccessStatusCode();
        }

        //check premium 这个应该用Post
        public async Task<PremiumResult> CheckPremium(PremiumState cfg)
        {
            var ts = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            var url = baseUrl + $"/driver/cfg/premium/check";
            var client = GetHttpClient();
            var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetJwtToken());

            var body = JsonConvert.SerializeObject(cfg);
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");

            var response = await client.SendAsync(req);

            // The body is read for deserializing, but an empty string is passed to CaptureHttp, so
            // the premium result itself is not recorded.
            body = await response.Content.ReadAsStringAsync();
            CaptureHttp(req, response, ts, 0, 0, "");
            response.EnsureSuccessStatusCode();

            // Deserialization runs only after the success check, and a JSON null body returns
            // null.
            return JsonConvert.DeserializeObject<PremiumResult>(body);
        }
    }
}
