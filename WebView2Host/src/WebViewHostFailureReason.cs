/*
 * Identifies the stage at which host initialization failed.
 */
namespace WebView2Host
{
    public enum WebViewHostFailureReason
    {
        Unknown,
        RuntimeNotFound,
        EnvironmentCreationFailed,
        ControlInitializationFailed
    }
}
