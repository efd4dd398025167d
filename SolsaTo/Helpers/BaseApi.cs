/*
 * Base for the HTTP API helpers. Derived clients report each finished exchange through
 * CaptureHttp, with its start time and body, and each failed call through one of the
 * CatchHttpError overloads.
 */
using System.Net.Http;

namespace SolsaTo.Helpers
{
    public abstract class BaseApi
    {
        protected void CaptureHttp(HttpRequestMessage req, HttpResponseMessage response,
            long ts_started, long sent = 0, long receive = 0, string body = "")
        {
        }

        protected void CatchHttpError(string url, string method, long ts_started)
        {
        }

        protected void CatchHttpError(string url, string method, long ts_started, HttpRequestException exception)
        {
        }
    }
}
