using System;
using System.Linq;

namespace QuickSearchCore
{
    /// <summary>
    /// The numbers are sent to the popup page as the last argument of velderixTranslate.
    /// </summary>
    public enum QSModes
    {
        Translation = 0,
        Correction = 1,
        Shortcut = 2,
        Sticky = 3
    }

    public enum QSSources
    {
        None = 0,
        QSSource_TextSelection = 1,
        QuickSearchKey = QSSource_TextSelection,
        QSSource_Hotkey = 2,
        HotkeyApp = 3,
        NotFromQuickSearchKey = 4
    }

    /// <summary>
    /// One selection in another program: its text, where it came from and where it is on the
    /// screen (pixels).
    /// </summary>
    public class QuickSearchData
    {
        private static readonly char[] Hyphens = { '-', '\u2010', '\u2011' };

        public static bool UseQSForShortcut { get; set; } = true;

        public string Text { get; set; }

        /// <summary>
        /// The text as it was first selected, before the reselection or the copy changed Text.
        /// </summary>
        public string InitialText { get; set; }

        /// <summary>
        /// The paragraph that holds the selection; SelectionOffset is where Text starts in it, or
        /// -1 when unknown.
        /// </summary>
        public string Sentence { get; set; }

        public int SelectionOffset { get; set; } = -1;

        /// <summary>
        /// The process name of the source program, such as "msedge".
        /// </summary>
        public string AppName { get; set; }

        public string BrowserUrl { get; set; }

        public string BrowserTitle { get; set; }

        public string DomainName
        {
            get
            {
                if (!Uri.TryCreate(BrowserUrl ?? "", UriKind.Absolute, out var uri) &&
                    !Uri.TryCreate("http://" + BrowserUrl, UriKind.Absolute, out uri))
                {
                    return null;
                }
                var host = uri.Host;
                return host.StartsWith("www.") ? host.Substring(4) : host;
            }
        }

        public string AppOrDomainNameForSettings => string.IsNullOrEmpty(DomainName) ? AppName : DomainName;

        public string AppOrDomainNameForGA => AppName;

        public string DetectedLanguage { get; set; }

        /// <summary>
        /// The source window.
        /// </summary>
        public IntPtr Hwnd { get; set; }

        public bool IsSelectionReadOnly { get; set; }

        /// <summary>
        /// The selection lies on one line.
        /// </summary>
        public bool IsOneSelection => FirstSelectionTop == LastSelectionTop;

        /// <summary>
        /// The selection is one part of a hyphenated word, such as "known" in "well-known".
        /// </summary>
        public bool IsFullHyphenWord
        {
            get
            {
                var word = GetFullHyphenWord(out _);
                return word != null && word != Text;
            }
        }

        /// <summary>
        /// Chinese, Japanese or Korean text.
        /// </summary>
        public bool IsHieroglyph => (Text ?? "").Any(c =>
            (c >= '\u3040' && c <= '\u30FF') || (c >= '\u3400' && c <= '\u4DBF') ||
            (c >= '\u4E00' && c <= '\u9FFF') || (c >= '\uAC00' && c <= '\uD7AF') || (c >= '\uF900' && c <= '\uFAFF'));

        public int FirstSelectionTop { get; set; }

        public int FirstSelectionHeight { get; set; }

        public int LastSelectionTop { get; set; }

        public int LastSelectionHeight { get; set; }

        public int LastSelectionLeft { get; set; }

        public QSSources QSSource { get; set; }

        public QSModes QSMode { get; set; }

        /// <summary>
        /// The whole hyphenated word in Sentence around a one-word selection, and where it starts;
        /// null when the selection is not a word of letters.
        /// </summary>
        public string GetFullHyphenWord(out int start)
        {
            start = SelectionOffset;
            var text = Text?.Trim();
            if (string.IsNullOrEmpty(text) || !text.All(char.IsLetter) || Sentence == null || SelectionOffset < 0 ||
                SelectionOffset + Text.Length > Sentence.Length || Sentence.Substring(SelectionOffset, Text.Length) != Text)
            {
                return null;
            }

            start = SelectionOffset + Text.IndexOf(text, StringComparison.Ordinal);
            int end = start + text.Length;
            while (start > 1 && Hyphens.Contains(Sentence[start - 1]) && char.IsLetter(Sentence[start - 2]))
            {
                start -= 2;
                while (start > 0 && char.IsLetter(Sentence[start - 1])) start--;
            }
            while (end < Sentence.Length - 1 && Hyphens.Contains(Sentence[end]) && char.IsLetter(Sentence[end + 1]))
            {
                end += 2;
                while (end < Sentence.Length && char.IsLetter(Sentence[end])) end++;
            }
            return Sentence.Substring(start, end - start);
        }

        /// <summary>
        /// After the source program reselected the whole hyphenated word, Text becomes that word.
        /// </summary>
        public void PrepareSelectionForReplace()
        {
            if (InitialText == null)
            {
                InitialText = Text;
            }
            if (IsFullHyphenWord)
            {
                Text = GetFullHyphenWord(out var start);
                SelectionOffset = start;
            }
        }

        /// <summary>
        /// Fits the page's text to the selection it replaces: the selection's leading and trailing
        /// white space stay, and a selection that starts with a capital keeps it.
        /// </summary>
        public string PrepareTextToReplace(string text)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(Text))
            {
                return text;
            }

            var trimmed = text.Trim();
            var original = Text.Trim();
            if (trimmed.Length > 0 && char.IsUpper(original[0]) && char.IsLower(trimmed[0]))
            {
                trimmed = char.ToUpper(trimmed[0]) + trimmed.Substring(1);
            }
            var leading = Text.Substring(0, Text.Length - Text.TrimStart().Length);
            var trailing = Text.Substring(Text.TrimEnd().Length);
            return leading + trimmed + trailing;
        }
    }
}
