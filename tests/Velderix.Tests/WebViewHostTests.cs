/*
 * Round-trips WebViewHostInitializationException through BinaryFormatter. It checks that the
 * failure reason and the three runtime details set on the original survive into the deserialized
 * copy.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using WebView2Host;
using Xunit;

namespace Velderix.Tests
{
    public class WebViewHostTests
    {
        [Fact]
        public void InitializationExceptionKeepsItsDetailsThroughSerialization()
        {
            // Each extra property set here must be written and read back by the exception's own
            // serialization code, because the base Exception serializes only its own fields.
            var original = new WebViewHostInitializationException("failed", WebViewHostFailureReason.RuntimeNotFound)
            {
                BrowserExecutableFolder = "runtime",
                RuntimeVersionInfo = "1.0",
                FrameworkDescription = "net48"
            };
            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();
            formatter.Serialize(stream, original);
            // Rewind the stream so the formatter reads from the start of what was just written.
            stream.Position = 0;

            var copy = (WebViewHostInitializationException)formatter.Deserialize(stream);

            Assert.Equal(WebViewHostFailureReason.RuntimeNotFound, copy.FailureReason);
            Assert.Equal("runtime", copy.BrowserExecutableFolder);
            Assert.Equal("1.0", copy.RuntimeVersionInfo);
            Assert.Equal("net48", copy.FrameworkDescription);
        }
    }
}
