/*
 * Defines the contract for hosting a browser control inside a WPF panel: initialize it once,
 * restart it in the same panel, run scripts, navigate, and control focus, rendering and
 * visibility.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace WebView2Host
{
    public interface IWebViewHost : IDisposable
    {
        bool IsInitialized { get; }

        int? BrowserProcessId { get; }

        Task InitializeAsync(Panel container);

        Task RestartAsync();

        Task<string> ExecuteScriptAsync(string script);

        Task<string> InvokeScriptAsync(string functionName, params object[] arguments);

        void Navigate(Uri source);

        void Focus();

        void InvalidateVisual();

        void SetVisibility(bool isVisible);
    }
}
