/*
 * Tests quick-search logic. QuickSearchData shapes a replacement to fit the selection, widens part
 * of a hyphenated word and recognises hieroglyphic text. QSAvailabilityHelper keeps excluded apps
 * and domains and the quick-search mode in a settings file, and new instances reload them. The
 * last test checks that the icon tooltip shows the registered global hotkey.
 */
using System.IO;
using QuickSearchCore;
using QuickSearchUI;
using Shared.Common.Enums;
using Shared.Common.Services;
using Velderix.Common.Services;
using Xunit;

namespace Velderix.Tests
{
    public class QuickSearchTests
    {
        [Fact]
        public void ReplacementKeepsTheSelectionsSpacesAndCapital()
        {
            var data = new QuickSearchData { Text = " Hello " };

            // The selection's leading and trailing spaces and its capital letter carry over: "
            // Hello " with "hola" gives " Hola ". A lowercase, unspaced selection instead drops
            // the replacement's own leading space.
            Assert.Equal(" Hola ", data.PrepareTextToReplace("hola"));
            Assert.Equal("hola", new QuickSearchData { Text = "hello" }.PrepareTextToReplace(" hola"));
        }

        [Fact]
        public void PartOfAHyphenatedWordIsWidenedToTheWholeWord()
        {
            // Offset 7 is where "known" starts in "A well-known fact.", after "A " and "well-", so
            // the selection is only part of a hyphenated word.
            var data = new QuickSearchData { Text = "known", Sentence = "A well-known fact.", SelectionOffset = 7 };
            Assert.True(data.IsFullHyphenWord);

            // Widening makes Text the whole hyphenated word, keeps the original selection in
            // InitialText and clears the flag.
            data.PrepareSelectionForReplace();

            Assert.Equal("well-known", data.Text);
            Assert.Equal("known", data.InitialText);
            Assert.False(data.IsFullHyphenWord);
            // At offset 13, after "A well-known ", the selected word has no hyphen, so the flag
            // stays false.
            Assert.False(new QuickSearchData { Text = "fact", Sentence = "A well-known fact.", SelectionOffset = 13 }.IsFullHyphenWord);
        }

        [Fact]
        public void HieroglyphTextIsRecognised()
        {
            // Japanese kana and kanji count as hieroglyphic; Latin letters with diacritics do not.
            Assert.True(new QuickSearchData { Text = "日本語のテキスト" }.IsHieroglyph);
            Assert.False(new QuickSearchData { Text = "Ünïcode text" }.IsHieroglyph);
        }

        [Fact]
        public void ExclusionsArePersistedAndDeleted()
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "settings.json");
            var helper = new QSAvailabilityHelper(new LocalStorageService(path));
            // In App mode the app name is stored; in Domain mode only the domain is stored, not
            // the browser's name.
            helper.DisableQSForAppOrDomain(QuickSearchModeEnum.App, "notepad", "");
            helper.DisableQSForAppOrDomain(QuickSearchModeEnum.Domain, "msedge", "example.org");

            var reloaded = new QSAvailabilityHelper(new LocalStorageService(path));
            // Exclusions are reloaded from the file in the order they were added. App names match
            // case-insensitively, and other domains in the same browser stay available.
            Assert.Equal(new[] { "notepad", "example.org" }, reloaded.ExcludedAppsAndDomains);
            Assert.False(reloaded.IsAvailable("NOTEPAD", null, false));
            Assert.False(reloaded.IsAvailable("msedge", "example.org", false));
            Assert.True(reloaded.IsAvailable("msedge", "example.com", false));

            // Here ExcludeUnsupportedApp removes notepad from the exclusions and saves that, as a
            // fresh instance shows.
            reloaded.ExcludeUnsupportedApp("notepad");
            Assert.True(new QSAvailabilityHelper(new LocalStorageService(path)).IsAvailable("notepad", null, false));
        }

        [Fact]
        public void QuickSearchModeFromTheSettingsIsApplied()
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "settings.json");
            var helper = new QSAvailabilityHelper(new LocalStorageService(path));
            // With no settings saved, quick search is available.
            Assert.True(helper.IsAvailable("notepad", null, true));

            // The second argument of SetQuickSearchMode governs calls that pass true as
            // IsAvailable's third argument, and the first argument governs calls that pass false;
            // each is stored and survives a reload.
            helper.SetQuickSearchMode(null, "false");
            Assert.False(helper.IsAvailable("notepad", null, true));
            Assert.True(helper.IsAvailable("notepad", null, false));

            helper.SetQuickSearchMode("false", null);
            var reloaded = new QSAvailabilityHelper(new LocalStorageService(path));
            Assert.False(reloaded.IsAvailable("notepad", null, false));
        }

        [Fact]
        public void IconTooltipShowsTheGlobalHotkey()
        {
            var hotkeys = new HotkeyService(2000, QuickSearchHotkeyDefinition.QSHotkeys);
            hotkeys.Register(VelderixHotkeys.Standard, "ctrl+alt+t");
            // TooltipsStrings.Instance is shared, so the hotkey service assigned here stays on it
            // for later code in the same run.
            TooltipsStrings.Instance.HotkeyService = hotkeys;

            // The tooltip shows the Standard key in its friendly form.
            Assert.Equal("Open Velderix: Ctrl+Alt+T", TooltipsStrings.Instance.IconTooltip);
        }
    }
}
