/*
 * Carries an initialization failure, its stage, the browser folder, the runtime version found, and
 * the .NET framework description. The serialization constructor reads back exactly the four values
 * that GetObjectData writes under the same names, with FailureReason stored as an int.
 */
using System;
using System.Runtime.Serialization;

namespace WebView2Host
{
    [Serializable]
    public sealed class WebViewHostInitializationException : Exception
    {
        /// <summary>
        /// Without a stage, the reason defaults to Unknown.
        /// </summary>
        public WebViewHostInitializationException(string message, Exception innerException = null)
            : this(message, WebViewHostFailureReason.Unknown, innerException)
        {
        }

        public WebViewHostInitializationException(
            string message,
            WebViewHostFailureReason failureReason,
            Exception innerException = null)
            : base(message, innerException)
        {
            FailureReason = failureReason;
        }

        private WebViewHostInitializationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The value is cast back from the int that GetObjectData stored.
            FailureReason = (WebViewHostFailureReason)info.GetInt32(nameof(FailureReason));
            BrowserExecutableFolder = info.GetString(nameof(BrowserExecutableFolder));
            RuntimeVersionInfo = info.GetString(nameof(RuntimeVersionInfo));
            FrameworkDescription = info.GetString(nameof(FrameworkDescription));
        }

        public WebViewHostFailureReason FailureReason { get; private set; }

        /// <summary>
        /// These three properties are settable so the host can fill them with an object initializer
        /// after construction.
        /// </summary>
        public string BrowserExecutableFolder { get; set; }

        public string RuntimeVersionInfo { get; set; }

        public string FrameworkDescription { get; set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // The base data is written first, then the extra fields, using the same keys that the
            // serialization constructor reads.
            base.GetObjectData(info, context);
            info.AddValue(nameof(FailureReason), (int)FailureReason);
            info.AddValue(nameof(BrowserExecutableFolder), BrowserExecutableFolder);
            info.AddValue(nameof(RuntimeVersionInfo), RuntimeVersionInfo);
            info.AddValue(nameof(FrameworkDescription), FrameworkDescription);
        }
    }
}
