// Stand-in for NetOffice.PowerPointApi (see Core.cs): a presentation of slides, whose shapes hold a
// text frame or a table of cell shapes. Text ranges are 1-based positions in their text frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NetOffice.Exceptions;
using NetOffice.OfficeApi.Enums;
using NetOffice.PowerPointApi.Enums;

namespace NetOffice.PowerPointApi.Enums
{
    public enum PpSelectionType
    {
        ppSelectionNone = 0,
        ppSelectionSlides = 1,
        ppSelectionShapes = 2,
        ppSelectionText = 3
    }
}

namespace NetOffice.PowerPointApi
{
    public class Application : COMObject
    {
        public DocumentWindow ActiveWindow { get; } = new DocumentWindow();
    }

    public class DocumentWindow : COMObject
    {
        public Selection Selection { get; } = new Selection();
    }

    public class Selection : COMObject
    {
        private TextRange _textRange;
        private Shape _shape;

        public PpSelectionType Type { get; private set; } = PpSelectionType.ppSelectionNone;

        /// <summary>
        /// The selected text, or the whole text of the selected shape.
        /// </summary>
        public TextRange TextRange
        {
            get
            {
                if (Type == PpSelectionType.ppSelectionText)
                {
                    return _textRange;
                }
                if (Type == PpSelectionType.ppSelectionShapes && _shape.HasTextFrame == MsoTriState.msoTrue)
                {
                    return _shape.TextFrame.TextRange;
                }
                throw new PropertyGetCOMException("Nothing appropriate is currently selected.");
            }
        }

        internal void Set(PpSelectionType type, TextRange textRange = null, Shape shape = null)
        {
            Type = type;
            _textRange = textRange;
            _shape = shape;
        }
    }

    public class Presentation : COMObject
    {
        public Presentation(params Slide[] slides)
        {
            Slides = new Slides(slides);
            foreach (var slide in slides)
            {
                slide.Presentation = this;
            }
        }

        public Slides Slides { get; }

        /// <summary>
        /// Each presentation here has its own Application, whose single window and selection belong
        /// to that presentation alone. In PowerPoint, all open presentations share the one running
        /// Application and its windows.
        /// </summary>
        public Application Application { get; } = new Application();

        /// <summary>
        /// This stub lets ReadOnly be set, whereas PowerPoint's Presentation.ReadOnly can only be
        /// read.
        /// </summary>
        public MsoTriState ReadOnly { get; set; } = MsoTriState.msoFalse;
    }

    public class Slides : COMObjectCollection<Slide>
    {
        internal Slides(IEnumerable<Slide> items) : base(items)
        {
        }
    }

    public class Slide : COMObject
    {
        public Slide(params Shape[] shapes)
        {
            Shapes = new Shapes(shapes);
            foreach (var shape in shapes)
            {
                shape.SetSlide(this);
            }
        }

        internal Presentation Presentation { get; set; }

        public Shapes Shapes { get; }

        public void Select()
        {
            Presentation.Application.ActiveWindow.Selection.Set(PpSelectionType.ppSelectionSlides);
        }
    }

    public class Shapes : COMObjectCollection<Shape>
    {
        internal Shapes(IEnumerable<Shape> items) : base(items)
        {
        }
    }

    public class Shape : COMObject
    {
        /// <summary>
        /// A text box; "\r" separates its paragraphs.
        /// </summary>
        public Shape(string text)
        {
            TextFrame = new TextFrame(this, text);
        }

        public Shape(Table table)
        {
            Table = table;
        }

        public MsoTriState HasTextFrame => TextFrame != null ? MsoTriState.msoTrue : MsoTriState.msoFalse;

        public TextFrame TextFrame { get; }

        public MsoTriState HasTable => Table != null ? MsoTriState.msoTrue : MsoTriState.msoFalse;

        public Table Table { get; }

        /// <summary>
        /// The slide; a table cell's shape has its table's slide.
        /// </summary>
        public object Parent { get; private set; }

        internal void SetSlide(Slide slide)
        {
            Parent = slide;
            foreach (var cell in Table?.Rows.SelectMany(row => row.Cells) ?? Enumerable.Empty<Cell>())
            {
                cell.Shape.SetSlide(slide);
            }
        }

        public void Select()
        {
            ((Slide)Parent).Presentation.Application.ActiveWindow.Selection.Set(PpSelectionType.ppSelectionShapes, shape: this);
        }
    }

    public class TextFrame : COMObject
    {
        internal string text;
        private readonly List<WeakReference<TextRange>> _ranges = new List<WeakReference<TextRange>>();

        internal TextFrame(Shape parent, string text)
        {
            Parent = parent;
            this.text = text;
        }

        public object Parent { get; }

        public MsoTriState HasText => text.Length > 0 ? MsoTriState.msoTrue : MsoTriState.msoFalse;

        public TextRange TextRange => new TextRange(this, 1, text.Length);

        internal void Track(TextRange range)
        {
            _ranges.Add(new WeakReference<TextRange>(range));
        }

        /// <summary>
        /// Replaces the text from start (1-based) up to end and moves the live ranges (Edits.Map).
        /// </summary>
        internal void Replace(int start, int end, string value)
        {
            text = text.Substring(0, start - 1) + value + text.Substring(end - 1);
            _ranges.RemoveAll(x => !x.TryGetTarget(out _));
            foreach (var reference in _ranges)
            {
                if (reference.TryGetTarget(out var range))
                {
                    var rangeStart = Edits.Map(range.Start, true, start, end, value.Length);
                    range.Set(rangeStart, Edits.Map(range.Start + range.Length, false, start, end, value.Length) - rangeStart);
                }
            }
        }
    }

    /// <summary>
    /// A stretch of a text frame's text. Enumerating it gives the sentences or words it was
    /// split into (Sentences(), Words()), else itself.
    /// </summary>
    public class TextRange : COMObject, IEnumerable<object>
    {
        private readonly TextFrame _frame;
        private readonly List<TextRange> _items;

        internal TextRange(TextFrame frame, int start, int length, List<TextRange> items = null)
        {
            _frame = frame;
            Set(start, length);
            _items = items;
            frame.Track(this);
        }

        public int Start { get; private set; }

        public int Length { get; private set; }

        public object Parent => _frame;

        /// <summary>
        /// Setting it replaces the text, keeping the range's closing paragraph mark; the range then
        /// covers the new text. The other ranges of the frame follow the edit.
        /// </summary>
        public string Text
        {
            get => _frame.text.Substring(Start - 1, Length);
            set
            {
                if (Text.EndsWith("\r") && !value.EndsWith("\r"))
                {
                    value += "\r";
                }
                _frame.Replace(Start, Start + Length, value);
                Length = value.Length;
            }
        }

        internal void Set(int start, int length)
        {
            Start = start;
            Length = length;
        }

        /// <summary>
        /// The characters from start (1-based, in this range) on.
        /// </summary>
        public TextRange Characters(object start, object length)
        {
            return new TextRange(_frame, Start + (int)start - 1, (int)length);
        }

        public TextRange Sentences() => Split(TextUnits.Sentences(Text));

        public TextRange Words() => Split(TextUnits.Words(Text));

        public void Select()
        {
            var shape = (Shape)_frame.Parent;
            ((Slide)shape.Parent).Presentation.Application.ActiveWindow.Selection.Set(PpSelectionType.ppSelectionText, this);
        }

        private TextRange Split(IEnumerable<Tuple<int, int>> units)
        {
            return new TextRange(_frame, Start, Length, units.Select(x => new TextRange(_frame, Start + x.Item1, x.Item2 - x.Item1)).ToList());
        }

        public IEnumerator<object> GetEnumerator() => (_items ?? new List<TextRange> { this }).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Table : COMObject
    {
        /// <summary>
        /// A table of these rows of cell texts.
        /// </summary>
        public Table(params string[][] rows)
        {
            Rows = new Rows(rows.Select(cells => new Row(new CellRange(cells.Select(text => new Cell(new Shape(text)))))));
        }

        public Rows Rows { get; }
    }

    public class Rows : COMObjectCollection<Row>
    {
        internal Rows(IEnumerable<Row> items) : base(items)
        {
        }
    }

    public class Row : COMObject
    {
        internal Row(CellRange cells)
        {
            Cells = cells;
        }

        public CellRange Cells { get; }
    }

    public class CellRange : COMObjectCollection<Cell>
    {
        internal CellRange(IEnumerable<Cell> items) : base(items)
        {
        }
    }

    public class Cell : COMObject
    {
        internal Cell(Shape shape)
        {
            Shape = shape;
        }

        public Shape Shape { get; }
    }
}
