// Stand-in for NetOffice.WordApi (see Core.cs): a document is its text, paragraphs end with "\r",
// and every range is live, so an edit moves the ranges after it, as in Word.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NetOffice.Exceptions;
using NetOffice.WordApi.Enums;

namespace NetOffice.WordApi.Enums
{
    public enum WdUnits
    {
        wdCharacter = 1,
        wdWord = 2,
        wdSentence = 3
    }

    public enum WdProtectionType
    {
        wdNoProtection = -1,
        wdAllowOnlyRevisions = 0,
        wdAllowOnlyComments = 1,
        wdAllowOnlyFormFields = 2,
        wdAllowOnlyReading = 3
    }
}

namespace NetOffice.WordApi
{
    public class Application : COMObject
    {
        public UndoRecord UndoRecord { get; } = new UndoRecord();
    }

    /// <summary>
    /// Groups the edits in between into one undo step; the stand-in has no undo, so it only keeps
    /// the open group's name.
    /// </summary>
    public class UndoRecord : COMObject
    {
        private string _customRecordName;

        public void StartCustomRecord(string name)
        {
            _customRecordName = name;
        }

        public void EndCustomRecord()
        {
            _customRecordName = null;
        }
    }

    public class Document : COMObject
    {
        private readonly StringBuilder _text;
        private readonly List<WeakReference<Range>> _ranges = new List<WeakReference<Range>>();
        internal readonly List<Hyperlink> hyperlinks = new List<Hyperlink>();
        internal readonly List<Comment> comments = new List<Comment>();

        /// <summary>
        /// A document of this text, with one window; it always ends with a paragraph mark.
        /// </summary>
        public Document(string text) : this(text.EndsWith("\r") ? text : text + "\r", true)
        {
        }

        private Document(string text, bool withWindow)
        {
            _text = new StringBuilder(text);
            Windows = new Windows();
            if (withWindow)
            {
                Windows.items.Add(new Window(this));
            }
        }

        /// <summary>
        /// The text of a comment, which lives outside the document.
        /// </summary>
        internal static Range CommentText(string text) => new Document(text, false).Content;

        /// <summary>
        /// Each document makes its own Application in this stub, unlike Word, where every document
        /// returns the one running Word application.
        /// </summary>
        public Application Application { get; } = new Application();

        /// <summary>
        /// ReadOnly and ProtectionType can be set directly in this stub; in Word both are
        /// read-only, and protection changes only through Protect and Unprotect.
        /// </summary>
        public bool ReadOnly { get; set; }

        public WdProtectionType ProtectionType { get; set; } = WdProtectionType.wdNoProtection;

        /// <summary>
        /// Always empty in this stub, unlike Word, which lists the document's tables of contents.
        /// </summary>
        public TablesOfContents TablesOfContents { get; } = new TablesOfContents();

        public Paragraphs Paragraphs => Content.Paragraphs;

        public Windows Windows { get; }

        public Window ActiveWindow => Windows[1];

        public Range Content => new Range(this, 0, _text.Length);

        /// <summary>
        /// A null end is the end of the document.
        /// </summary>
        public Range Range(object start, object end)
        {
            return new Range(this, start as int? ?? 0, end as int? ?? _text.Length);
        }

        internal int Length => _text.Length;

        internal string GetText(int start, int end) => _text.ToString(start, end - start);

        internal void Track(Range range)
        {
            _ranges.Add(new WeakReference<Range>(range));
        }

        /// <summary>
        /// Replaces [start, end) and moves the live ranges (Edits.Map).
        /// </summary>
        internal void Replace(int start, int end, string text)
        {
            _text.Remove(start, end - start).Insert(start, text);
            int Map(int position, bool isStart) => Edits.Map(position, isStart, start, end, text.Length);

            _ranges.RemoveAll(x => !x.TryGetTarget(out _));
            foreach (var reference in _ranges)
            {
                if (reference.TryGetTarget(out var range))
                {
                    range.SetRange(Map(range.Start, true), Map(range.End, false));
                }
            }
        }
    }

    public class Windows : COMObjectCollection<Window>
    {
        internal Windows() : base(Enumerable.Empty<Window>())
        {
        }

        public int Count => items.Count;

        /// <summary>
        /// 1-based.
        /// </summary>
        public Window this[object index]
        {
            get
            {
                var i = (int)index;
                if (i < 1 || i > items.Count)
                {
                    throw new PropertyGetCOMException("The requested member of the collection does not exist.");
                }
                return items[i - 1];
            }
        }
    }

    public class Window : COMObject
    {
        public Window(Document document)
        {
            Selection = new Selection(document);
        }

        public Selection Selection { get; }

        /// <summary>
        /// Always 0 in this stub, unlike Word, where it is the window's handle.
        /// </summary>
        public int Hwnd { get; }

        /// <summary>
        /// There is no screen to scroll.
        /// </summary>
        public void ScrollIntoView(object obj)
        {
        }
    }

    public class Selection : COMObject
    {
        private int _start;
        private int _end;

        public Selection(Document document)
        {
            Document = document;
        }

        public Document Document { get; }

        /// <summary>
        /// A new range each time; moving it moves the selection.
        /// </summary>
        public Range Range => new Range(Document, _start, _end) { owner = this };

        internal void Set(int start, int end)
        {
            _start = start;
            _end = end;
        }
    }

    public class Range : COMObject
    {
        private readonly Document _document;
        private int _start;
        private int _end;
        internal Selection owner;

        internal Range(Document document, int start, int end)
        {
            _document = document;
            SetRange(start, end);
            document.Track(this);
        }

        public int Start
        {
            get => _start;
            set => SetRange(value, Math.Max(value, _end));
        }

        public int End
        {
            get => _end;
            set => SetRange(Math.Min(_start, value), value);
        }

        /// <summary>
        /// Setting it replaces the range's text, with the other ranges' hyperlinks and comments
        /// wholly inside it; the range then covers the new text.
        /// </summary>
        public string Text
        {
            get => _document.GetText(_start, _end);
            set
            {
                var start = _start;
                _document.hyperlinks.RemoveAll(x => x.Range != this && x.Range.InRange(this));
                _document.comments.RemoveAll(x => x.Scope != this && x.Scope.InRange(this));
                _document.Replace(_start, _end, value ?? "");
                SetRange(start, start + (value ?? "").Length);
            }
        }

        public Range Duplicate => new Range(_document, _start, _end);

        /// <summary>
        /// Each range object gets its own blank format, and setting one only stores it, unlike
        /// Word, where setting ParagraphFormat applies the formatting to the range.
        /// </summary>
        public ParagraphFormat ParagraphFormat { get; set; } = new ParagraphFormat();

        public Find Find => new Find(this);

        public Hyperlinks Hyperlinks => new Hyperlinks(this, _document.hyperlinks.Where(x => Overlaps(x.Range)));

        public Comments Comments => new Comments(_document.comments.Where(x => Overlaps(x.Scope)));

        /// <summary>
        /// The paragraphs the range touches.
        /// </summary>
        public Paragraphs Paragraphs => new Paragraphs(Units(0, _document.Length, TextUnits.Paragraphs(_document.GetText(0, _document.Length)))
            .Where(x => Overlaps(x) || (x.Start <= _start && _start < x.End))
            .Select(x => new Paragraph(x)));

        public Sentences Sentences => new Sentences(Units(_start, _end, TextUnits.Sentences(Text)).ToList());

        internal Document Document => _document;

        public void SetRange(int start, int end)
        {
            _start = Math.Max(0, Math.Min(start, _document.Length));
            _end = Math.Max(_start, Math.Min(end, _document.Length));
        }

        /// <summary>
        /// True when this range lies inside the other.
        /// </summary>
        public bool InRange(Range range) => _start >= range._start && _end <= range._end;

        public void InsertAfter(string text)
        {
            var start = _start;
            var end = _end;
            _document.Replace(end, end, text);
            SetRange(start, end + text.Length);
        }

        /// <summary>
        /// Collapses the range to its end.
        /// </summary>
        public int Move()
        {
            SetRange(_end, _end);
            owner?.Set(_start, _end);
            return 1;
        }

        /// <summary>
        /// Grows the range to whole words or sentences.
        /// </summary>
        public int Expand(object unit)
        {
            var length = _end - _start;
            var whole = _document.GetText(0, _document.Length);
            var units = (WdUnits)unit == WdUnits.wdSentence ? TextUnits.Sentences(whole) : TextUnits.Words(whole);
            var covering = units.Where(x => x.Item1 < Math.Max(_end, _start + 1) && x.Item2 > _start).ToList();
            if (covering.Count > 0)
            {
                SetRange(Math.Min(_start, covering.First().Item1), Math.Max(_end, covering.Last().Item2));
            }
            return _end - _start - length;
        }

        public void Select()
        {
            _document.ActiveWindow.Selection.Set(_start, _end);
        }

        private bool Overlaps(Range range) => range._start < _end && range._end > _start;

        private IEnumerable<Range> Units(int offset, int end, IEnumerable<Tuple<int, int>> units) =>
            units.Select(x => new Range(_document, offset + x.Item1, Math.Min(end, offset + x.Item2)));
    }

    public class ParagraphFormat : COMObject
    {
        /// <summary>
        /// Gives a new blank format rather than a copy, unlike Word, whose Duplicate keeps the
        /// original's settings.
        /// </summary>
        public ParagraphFormat Duplicate => new ParagraphFormat();
    }

    /// <summary>
    /// Searches the range (from a collapsed range, the rest of the document); a match becomes the
    /// range.
    /// </summary>
    public class Find : COMObject
    {
        private readonly Range _range;

        internal Find(Range range)
        {
            _range = range;
        }

        public string Text { get; set; }

        public bool MatchCase { get; set; }

        public bool Forward { get; set; } = true;

        public void ClearFormatting()
        {
        }

        public bool Execute()
        {
            if (string.IsNullOrEmpty(Text))
            {
                return false;
            }
            var end = _range.Start == _range.End ? _range.Document.Length : _range.End;
            var scope = _range.Document.GetText(_range.Start, end);
            var comparison = MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var index = Forward ? scope.IndexOf(Text, comparison) : scope.LastIndexOf(Text, comparison);
            if (index < 0)
            {
                return false;
            }
            _range.SetRange(_range.Start + index, _range.Start + index + Text.Length);
            return true;
        }
    }

    public class Paragraphs : COMObjectCollection<Paragraph>
    {
        internal Paragraphs(IEnumerable<Paragraph> paragraphs) : base(paragraphs)
        {
        }

        public int Count => items.Count;

        /// <summary>
        /// An index outside 1..Count throws ArgumentOutOfRangeException here, unlike Word, which
        /// raises a COM error for a missing member.
        /// </summary>
        public Paragraph this[int index] => items[index - 1];
    }

    public class Paragraph : COMObject
    {
        internal Paragraph(Range range)
        {
            Range = range;
        }

        public Range Range { get; }
    }

    public class Sentences : COMObject
    {
        private readonly List<Range> _sentences;

        internal Sentences(List<Range> sentences)
        {
            _sentences = sentences;
        }

        public int Count => _sentences.Count;

        /// <summary>
        /// 1-based.
        /// </summary>
        public Range this[int index] => _sentences[index - 1];
    }

    public class TablesOfContents : COMObjectCollection<TableOfContents>
    {
        internal TablesOfContents() : base(Enumerable.Empty<TableOfContents>())
        {
        }
    }

    public class TableOfContents : COMObject
    {
        internal TableOfContents(Range range)
        {
            Range = range;
        }

        public Range Range { get; }
    }

    public class Hyperlinks : COMObjectCollection<Hyperlink>
    {
        private readonly Range _range;

        internal Hyperlinks(Range range, IEnumerable<Hyperlink> hyperlinks) : base(hyperlinks)
        {
            _range = range;
        }

        public int Count => items.Count;

        /// <summary>
        /// 1-based.
        /// </summary>
        public Hyperlink this[object index] => items[(int)index - 1];

        public Hyperlink Add(object anchor, object address)
        {
            var link = new Hyperlink(((Range)anchor).Duplicate, (string)address);
            _range.Document.hyperlinks.Add(link);
            items.Add(link);
            return link;
        }
    }

    public class Hyperlink : COMObject
    {
        internal Hyperlink(Range range, string address)
        {
            Range = range;
            Address = address;
        }

        public Range Range { get; }

        public string Address { get; }

        /// <summary>
        /// The link's text in the document.
        /// </summary>
        public string TextToDisplay
        {
            get => Range.Text;
            set => Range.Text = value;
        }
    }

    public class Comments : COMObjectCollection<Comment>
    {
        internal Comments(IEnumerable<Comment> comments) : base(comments)
        {
        }

        public Comment Add(Range range, object text)
        {
            var comment = new Comment(range.Duplicate, Document.CommentText((string)text));
            range.Document.comments.Add(comment);
            items.Add(comment);
            return comment;
        }
    }

    public class Comment : COMObject
    {
        internal Comment(Range scope, Range range)
        {
            Scope = scope;
            Range = range;
        }

        /// <summary>
        /// The commented text in the document.
        /// </summary>
        public Range Scope { get; }

        /// <summary>
        /// The comment's own text.
        /// </summary>
        public Range Range { get; }
    }
}
