using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Velderix.OfficeAddin.Helpers {
    /// <summary>
    /// One sentence of a Word document or a PowerPoint text frame. Text is what it held when it
    /// was read (trimmed of spaces, paragraph and cell marks); Start and End follow the document.
    /// </summary>
    public class XRange : IDisposable {
        private static readonly char[] trimChars = "\r\n\v\t\a\f \u00A0".ToCharArray();
        private XRange _textOnly;

        public XRange(NetOffice.WordApi.Range range) {
            Range = range;
            Snapshot();
        }

        public XRange(NetOffice.PowerPointApi.TextRange textRange) {
            TextRange = textRange;
            Snapshot();
        }

        public string Id { get; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Null when the text could not be read.
        /// </summary>
        public string Text { get; private set; }

        public string RawText { get; private set; }

        public NetOffice.WordApi.Range Range { get; }

        public NetOffice.PowerPointApi.TextRange TextRange { get; }

        public bool IsWord => Range != null;

        /// <summary>
        /// Word: 0-based in the document; PowerPoint: 1-based in the text frame.
        /// </summary>
        public int Start => IsWord ? Range.Start : TextRange.Start;

        public int End => IsWord ? Range.End : TextRange.Start + TextRange.Length;

        public int Length => End - Start;

        /// <summary>
        /// PowerPoint: the shape that holds the text.
        /// </summary>
        public NetOffice.PowerPointApi.Shape Shape => (TextRange?.Parent as NetOffice.PowerPointApi.TextFrame)?.Parent as NetOffice.PowerPointApi.Shape;

        public NetOffice.PowerPointApi.Slide Slide => Shape?.Parent as NetOffice.PowerPointApi.Slide;

        /// <summary>
        /// The text was edited since it was read.
        /// </summary>
        public bool HasChanges {
            get {
                try {
                    return !Deleted && ReadRawText().Trim(trimChars) != Text;
                }
                catch (COMException) {
                    return false;
                }
            }
        }

        /// <summary>
        /// The sentence is gone from the document.
        /// </summary>
        public bool Deleted {
            get {
                try {
                    return Length == 0 && !string.IsNullOrEmpty(RawText);
                }
                catch (COMException) {
                    return true;
                }
            }
        }

        /// <summary>
        /// The sentence under a cursor (at its start, or inside it), or one a selection overlaps;
        /// in PowerPoint, in the same shape.
        /// </summary>
        public bool InSelection(XRange selection) {
            if (!IsWord && selection.Shape != Shape) {
                return false;
            }
            return selection.Length == 0
                ? selection.Start >= Start && selection.Start < End
                : selection.Start < End && selection.End > Start;
        }

        /// <summary>
        /// The text between this sentence's leading and trailing spaces and marks.
        /// </summary>
        public string RestoreTextFormatting(string text) {
            return Leading(RawText) + text + Trailing(RawText);
        }

        /// <summary>
        /// After the sentence was replaced: its text is read again.
        /// </summary>
        public void ApplyChanges() {
            Snapshot();
        }

        /// <summary>
        /// The sentence without its leading and trailing spaces and marks, for highlighting.
        /// </summary>
        public XRange GetRangeTextOnly {
            get {
                if (_textOnly == null) {
                    var raw = RawText ?? "";
                    var lead = Leading(raw).Length;
                    var length = Math.Max(0, raw.Length - lead - Trailing(raw).Length);
                    if (IsWord) {
                        var range = Range.Duplicate;
                        range.SetRange(Start + lead, Start + lead + length);
                        _textOnly = new XRange(range);
                    }
                    else {
                        _textOnly = new XRange(TextRange.Characters(lead + 1, length));
                    }
                }
                return _textOnly;
            }
        }

        public void Select() {
            if (IsWord) {
                Range.Select();
            }
            else {
                TextRange.Select();
            }
        }

        public void Dispose() {
            Range?.Dispose();
            TextRange?.Dispose();
        }

        private string ReadRawText() => IsWord ? Range.Text : TextRange.Text;

        private void Snapshot() {
            _textOnly = null;
            try {
                RawText = ReadRawText() ?? "";
                Text = RawText.Trim(trimChars);
            }
            catch (COMException) {
                RawText = Text = null;
            }
        }

        private static string Leading(string text) => new string((text ?? "").TakeWhile(x => trimChars.Contains(x)).ToArray());

        private static string Trailing(string text) => new string((text ?? "").Reverse().TakeWhile(x => trimChars.Contains(x)).Reverse().ToArray());
    }
}
