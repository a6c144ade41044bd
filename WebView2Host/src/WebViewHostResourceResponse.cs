/*
 * Defines the request given to a resource resolver and the response it returns. The host turns
 * each non-null response into a WebView2 response from the current environment.
 */
using System;
using System.IO;

namespace WebView2Host
{
    public sealed class WebViewHostResourceRequest
    {
        public WebViewHostResourceRequest(Uri uri, string method)
        {
            // Uri is null when the requested address is not absolute.
            Uri = uri;
            Method = method;
        }

        public Uri Uri { get; private set; }

        public string Method { get; private set; }
    }

    public sealed class WebViewHostResourceResponse
    {
        public WebViewHostResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers = null)
        {
            // Only status codes from 100 to 599 are accepted; for example, 599 passes and 600
            // throws ArgumentOutOfRangeException.
            if (statusCode < 100 || statusCode > 599)
            {
                throw new ArgumentOutOfRangeException(nameof(statusCode));
            }

            Content = content;
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            // Headers may be null, and the host passes them to the environment as given.
            Headers = headers;
        }

        public Stream Content { get; private set; }

        public int StatusCode { get; private set; }

        public string ReasonPhrase { get; private set; }

        public string Headers { get; private set; }
    }
}
