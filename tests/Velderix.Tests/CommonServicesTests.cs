using System;
using System.Linq;
using Velderix.Common;
using Velderix.Common.Services;
using Velderix.Common.Utils;
using Xunit;

namespace Velderix.Tests
{
    public class CommonServicesTests
    {
        [Fact]
        public void SignInAddressBringsTheStateBackInTheCallback()
        {
            var state = Uri.EscapeDataString("&state=" + "initiator=3f2a&loc=5".ToBase64SUrltring());
            var signIn = new Uri(string.Format(Consts.AuthVelderixLoginUrlTemplate, "en", 5, "1.0.0.0", state));

            var redirect = signIn.ParseQueryString().Single(x => x.Key == "redirect").Value;
            var callback = new Uri(redirect + "&refreshtoken=tok%2Fen");
            var query = callback.ParseQueryString().ToDictionary(x => x.Key, x => x.Value);

            Assert.Equal(Consts.AppProtocol, callback.Scheme);
            Assert.Equal("auth", callback.Host);
            Assert.Equal("tok/en", query["refreshtoken"]);
            Assert.Equal("initiator=3f2a&loc=5", query["state"].FromBase64UrlString());
        }

        [Fact]
        public void SenderIdIsStablePerOwnerAndDistinct()
        {
            object program = new object(), pane = new object();

            Assert.NotEqual(0, WMSender.GetSenderId(program));
            Assert.Equal(WMSender.GetSenderId(program), WMSender.GetSenderId(program));
            Assert.NotEqual(WMSender.GetSenderId(program), WMSender.GetSenderId(pane));
        }

        [Fact]
        public void AddinRegistrationIsWrittenAndRemoved()
        {
            const string app = "VelderixTestApp";
            OfficeRegistry.RegisterOffice(app);
            Assert.True(OfficeRegistry.IsRegisteredOffice(app));

            OfficeRegistry.UnregisterOffice(app);
            Assert.False(OfficeRegistry.IsRegisteredOffice(app));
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
