/*
 * Adjusts WebClient so requests do not follow redirects and send a fixed user agent, and records
 * the Location header and status code of the last successful response for callers to read after a
 * call.
 */
using System;
using System.Net;

namespace WelneVia
{
    public class CustomWebClient : WebClient
    {
        public const string DefaultUserAgent = "MOZILLA";

        public string RedirectUrl { get; private set; }
        public HttpStatusCode StatusCode { get; private set; }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var wr = base.GetWebRequest(address);
            var httpWebRequest = wr as HttpWebRequest;
            if (httpWebRequest != null)
            {
                // With redirects off, a 3xx answer comes back as the response itself, which is how
                // GetCeph reads Location.
                httpWebRequest.AllowAutoRedirect = false;
                httpWebRequest.UserAgent = DefaultUserAgent;
            }
            return wr;
        }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            var wr = base.GetWebResponse(request);
            var httpWebResponse = wr as HttpWebResponse;
            if (httpWebResponse != null)
            {
                // These values are only updated when base.GetWebResponse returns; an error that
                // throws leaves the previous values in place.
                RedirectUrl = httpWebResponse.Headers["Location"];
                StatusCode = httpWebResponse.StatusCode;
            }

            return wr;
        }
    }
}
