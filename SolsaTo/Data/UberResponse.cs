/*
 * Response fields shared by all responses: an error code and message, plus the HTTP status and a
 * success flag.
 */
using System.Net;

namespace SolsaTo.Data
{
    public class UberResponse
    {
        public string code { get; set; }
        public string message { get; set; }
        public HttpStatusCode http_status { get; set; }
        public bool http_success { get; set; }
    }
}
