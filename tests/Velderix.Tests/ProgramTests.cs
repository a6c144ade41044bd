/*
 * Covers program-side helpers with no user interface. It checks how much text language detection
 * looks at and which detected languages the writer supports. It also checks when an update feed
 * offers an update, how a hotkey window message is decoded, and that every localized string and
 * the tray icon are in the embedded resources.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Resources.Extensions;
using System.Linq;
using System.Reflection;
using Velderix.Resources;
using Velderix.Services;
using Xunit;

namespace Velderix.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void LanguageDetectionLooksAtTheStartOfTheText()
        {
            // The text is trimmed first; a text this short gives null, so no detection is
            // attempted.
            Assert.Null(LangDetection.TextToDetect("  Hi there "));
            var longText = new string('a', 400);
            // Worked case: 400 letters after one leading space are trimmed and then cut to their
            // first 300 characters.
            Assert.Equal(300, LangDetection.TextToDetect(" " + longText).Length);
            Assert.Equal("This is the selected text", LangDetection.TextToDetect(" This is the selected text\n"));
        }

        [Theory]
        [InlineData("This is the text that you selected in the other window.", "en", true)]
        [InlineData("Это текст, который вы выделили в другом окне.", "ru", false)]
        [InlineData("これは別のウィンドウで選択したテキストです。", "ja", false)]
        public async System.Threading.Tasks.Task DetectedLanguageAndWhetherTheWriterSupportsIt(string text, string language, bool writer)
        {
            // DetectLanguage returns a language code; per the data, the writer supports English
            // but not Russian or Japanese.
            var detected = await LangDetection.DetectLanguage(text);

            Assert.Equal(language, detected);
            Assert.Equal(writer, LangDetection.IsWriterLanguageSupported(detected));
        }

        [Theory]
        [InlineData("{\"version\":\"1.2.0.0\",\"url\":\"https://x/setup.exe\"}", true)]
        [InlineData("{\"version\":\"1.1.0.0\"}", false)]
        [InlineData(null, false)]
        [InlineData("<html>not found</html>", false)]
        public void UpdateIsOfferedOnlyForANewerVersion(string feed, bool offered)
        {
            var update = Updater.FindUpdate(feed, new Version(1, 1, 0, 0));

            Assert.Equal(offered, update != null);
        }

        [Fact]
        public void HotkeyMessageDecodesKeyAndModifiers()
        {
            // For WM_HOTKEY the low word of lParam holds the modifiers and the high word the
            // virtual key: 0x0043 is C, and 0x0006 is Shift (4) | Control (2).
            var info = HotkeyInfo.GetFromMessage(HotKeyManager.WM_HOTKEY, new IntPtr(0x00430006));

            Assert.Equal(Keys.C, info.Key);
            Assert.Equal(KeyModifiers.Control | KeyModifiers.Shift, info.Modifier);
            // Any other message, here WM_KEYDOWN (0x0100), gives null even with the same lParam.
            Assert.Null(HotkeyInfo.GetFromMessage(0x0100, new IntPtr(0x00430006)));
        }

        [Fact]
        public void EveryLocalizedStringAndTheTrayIconAreEmbedded()
        {
            // Read straight from the embedded resources: under Mono the program's assembly
            // attributes (WPF) keep a ResourceManager from opening it.
            var stream = typeof(LocalizationStrings).Assembly.GetManifestResourceStream("Velderix.Resources.LocalizationStrings.resources");
            // DeserializingResourceReader from System.Resources.Extensions can read entries that
            // are not strings, such as the icon.
            using (var reader = new DeserializingResourceReader(stream))
            {
                var resources = reader.Cast<DictionaryEntry>().ToDictionary(x => (string)x.Key, x => x.Value);
                // Each public static string or Icon property must have a non-null entry of the
                // same name, and the property name is the failure message.
                foreach (var property in typeof(LocalizationStrings).GetProperties(BindingFlags.Public | BindingFlags.Static)
                             .Where(p => p.PropertyType == typeof(string) || p.PropertyType == typeof(Icon)))
                {
                    Assert.True(resources.TryGetValue(property.Name, out var value) && value != null, property.Name);
                }
                // The tray icon is stored 16 pixels wide.
                Assert.Equal(16, ((Icon)resources["VelderixIconBg"]).Width);
            }
        }
    }
}
