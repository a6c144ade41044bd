/*
 * Carries a page message to OnWebMessageReceived as raw JSON text.
 */
using System;

namespace WebView2Host
{
    public sealed class WebViewHostMessageEventArgs : EventArgs
    {
        public WebViewHostMessageEventArgs(string json)
        {
            Json = json;
        }

        public string Json { get; private set; }
    }
}
