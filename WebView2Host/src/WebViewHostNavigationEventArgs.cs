/*
 * Passes a navigation's address to a callback; setting Cancel stops that navigation.
 */
using System;

namespace WebView2Host
{
    public sealed class WebViewHostNavigationEventArgs : EventArgs
    {
        public WebViewHostNavigationEventArgs(Uri uri)
        {
            Uri = uri;
        }

        /// <summary>
        /// Null when the address is not a valid absolute URI.
        /// </summary>
        public Uri Uri { get; private set; }

        public bool Cancel { get; set; }
    }
}
