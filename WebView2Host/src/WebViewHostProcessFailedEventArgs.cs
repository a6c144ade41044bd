/*
 * Describes a browser process failure: the failure kind, a description that falls back to the
 * reason name, and an optional exit code.
 */
using System;

namespace WebView2Host
{
    public sealed class WebViewHostProcessFailedEventArgs : EventArgs
    {
        public WebViewHostProcessFailedEventArgs(string kind, string description, int? exitCode = null)
        {
            Kind = kind;
            Description = description;
            ExitCode = exitCode;
        }

        public string Kind { get; private set; }

        public string Description { get; private set; }

        public int? ExitCode { get; private set; }
    }
}
