/*
 * Two LocalStorageService objects share one settings file, standing in for the program and the
 * add-in. The test shows that the first read of a file is kept, that GetFreshAsync reads the file
 * again, and that delete and clear reach the file.
 */
using System.IO;
using System.Threading.Tasks;
using Velderix.Common.Services;
using Xunit;

namespace Velderix.Tests
{
    public class LocalStorageTests
    {
        [Fact]
        public async Task ValuesPersistAcrossInstancesAndDeleteRemovesThem()
        {
            // A random folder that does not exist yet, so each run starts from an empty store.
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "settings.json");

            var program = new LocalStorageService(path);
            await program.SetAsync("UILanguage", "de");
            var addin = new LocalStorageService(path);
            Assert.Equal("de", await addin.GetAsync<string>("UILanguage"));

            await program.SetAsync("Token", "abc");
            // The add-in instance has already read the file, so GetAsync still answers from that
            // earlier read, while GetFreshAsync rereads the file and sees the new token.
            Assert.Null(await addin.GetAsync<string>("Token"));
            Assert.Equal("abc", await addin.GetFreshAsync<string>("Token"));

            await program.DeleteAsync("UILanguage");
            Assert.Null(await new LocalStorageService(path).GetAsync<string>("UILanguage"));

            // Clear is synchronous, and its effect is checked through a brand-new instance reading
            // the same path.
            program.Clear();
            Assert.Null(await new LocalStorageService(path).GetAsync<string>("Token"));
        }
    }
}
