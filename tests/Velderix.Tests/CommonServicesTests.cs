using System;
using System.Linq;
using Velderix.Common.Services;
using Velderix.Common.Utils;
using Xunit;

namespace Velderix.Tests
{
    public class CommonServicesTests
    {
        [Fact]
        public void SignInStateSurvivesTheCallbackUrl()
        {
            var state = "initiator=3f2a&loc=5".ToBase64SUrltring();
            var callback = new Uri("velderix://auth?refreshtoken=tok%2Fen&state=" + Uri.EscapeDataString(state));

            var query = callback.ParseQueryString().ToDictionary(x => x.Key, x => x.Value);

            Assert.Equal("auth", callback.Host);
            Assert.Equal("tok/en", query["refreshtoken"]);
            Assert.Equal("initiator=3f2a&loc=5", query["state"].FromBase64UrlString());
            Assert.DoesNotContain("=", state);
        }

        [Fact]
        public void AuthDataPublishedByTheServerIsReadByTheClient()
        {
            using (var client = new AuthMmfClient())
            {
                Assert.Null(client.TryGet<RibbonStateData>());

                new AuthMmfServer().SetData(new AuthData("code-1", "pane-7"));
                var auth = client.TryGet<AuthData>();

                Assert.Equal("code-1", auth.Value.Code);
                Assert.Equal("pane-7", auth.Value.AuthInitiator);
            }
        }
    }
}
