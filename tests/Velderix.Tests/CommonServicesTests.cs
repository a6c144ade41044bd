/*
 * Exercises two shared services with real side effects. One writes an add-in registration and
 * removes it again, checking each step. The other has a server object publish authorization data
 * and a separately created client read it back.
 */
using Velderix.Common;
using Velderix.Common.Services;
using Xunit;

namespace Velderix.Tests
{
    public class CommonServicesTests
    {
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
                // TryGet returns a nullable value, null while nothing of the requested type has
                // been published.
                Assert.Null(client.TryGet<RibbonStateData>());

                // A new server instance publishes the data, and the client made before it still
                // reads it, so the data outlives the single object that wrote it.
                new AuthMmfServer().SetData(new AuthData("code-1", "pane-7"));
                var auth = client.TryGet<AuthData>();

                Assert.Equal("code-1", auth.Value.Code);
                Assert.Equal("pane-7", auth.Value.AuthInitiator);
            }
        }
    }
}
