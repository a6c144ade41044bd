using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using QuickSearchCore;

namespace QuickSearchRuntime.Services
{
    /// <summary>
    /// Reads the selection of the foreground program through UI Automation or the clipboard, and
    /// replaces it by pasting.
    /// </summary>
    internal sealed class SelectionSource : ISelectionSource
    {
        private const byte VK_C = 0x43;
        private const byte VK_V = 0x56;
        private static readonly string[] Browsers = { "msedge", "chrome", "firefox", "opera", "brave" };

        public System.Drawing.Point? GetMousePosition()
        {
            return NativeMethods.GetCursorPos(out var point) ? new System.Drawing.Point(point.X, point.Y) : (System.Drawing.Point?)null;
        }

        public bool ReplaceTextSelection(QuickSearchData data, string text)
        {
            return data != null && ReplaceTextSelection(data.Hwnd, text);
        }

        /// <summary>
        /// Pastes the text over the selection in the window, then puts the clipboard's text back.
        /// </summary>
        public bool ReplaceTextSelection(IntPtr hwnd, string text)
        {
            if (hwnd == IntPtr.Zero || text == null)
            {
                return false;
            }
            var previous = NativeMethods.GetClipboardText();
            if (!NativeMethods.SetClipboardText(text))
            {
                return false;
            }
            NativeMethods.SetForegroundWindow(hwnd);
            Thread.Sleep(50);
            NativeMethods.SendCtrlChord(VK_V);
            if (previous != null)
            {
                Task.Delay(500).ContinueWith(_ => NativeMethods.SetClipboardText(previous));
            }
            return true;
        }

        /// <summary>
        /// The foreground program's selection; its text is the clipboard's as it is (useClipboard),
        /// or copied from the program. Null when there is no text.
        /// </summary>
        public QuickSearchData GetTextSelection(bool useClipboard) => GetTextSelection(useClipboard, out _);

        /// <summary>
        /// The same, with the range its data was read from; null when it has none.
        /// </summary>
        public QuickSearchData GetTextSelection(bool useClipboard, out TextPatternRange selection)
        {
            var data = ReadSelection(out selection);
            if (data == null)
            {
                selection = null;
            }
            data = data ?? FromForegroundWindow() ?? new QuickSearchData();
            var text = useClipboard ? NativeMethods.GetClipboardText() : CopySelection();
            if (!string.IsNullOrEmpty(text))
            {
                data.Text = text;
                data.InitialText = data.InitialText ?? text;
            }
            return string.IsNullOrWhiteSpace(data.Text) ? null : data;
        }

        /// <summary>
        /// Sends Ctrl+C to the foreground program and returns what it copied, leaving the earlier
        /// clipboard text in place. Null when nothing was copied.
        /// </summary>
        public string CopySelection()
        {
            var previous = NativeMethods.GetClipboardText();
            var sequence = NativeMethods.GetClipboardSequenceNumber();
            NativeMethods.SendCtrlChord(VK_C);
            for (int i = 0; i < 20 && NativeMethods.GetClipboardSequenceNumber() == sequence; i++)
            {
                Thread.Sleep(25);
            }
            if (NativeMethods.GetClipboardSequenceNumber() == sequence)
            {
                return null;
            }
            var text = NativeMethods.GetClipboardText();
            if (previous != null)
            {
                NativeMethods.SetClipboardText(previous);
            }
            return text;
        }

        /// <summary>
        /// The selection in the focused element of the foreground program, through UI Automation:
        /// text, paragraph, position and read-only state. Null for this program's own windows and
        /// when nothing can be read.
        /// </summary>
        public QuickSearchData ReadSelection(out TextPatternRange selection)
        {
            selection = null;
            var data = FromForegroundWindow();
            if (data == null)
            {
                return null;
            }
            try
            {
                var element = AutomationElement.FocusedElement;
                for (int i = 0; element != null && i < 5 && !element.TryGetCurrentPattern(TextPattern.Pattern, out _); i++)
                {
                    element = TreeWalker.ControlViewWalker.GetParent(element);
                }
                if (element == null || !(element.GetCurrentPattern(TextPattern.Pattern) is TextPattern textPattern))
                {
                    return null;
                }
                selection = textPattern.GetSelection().FirstOrDefault();
                var text = selection?.GetText(-1);
                if (string.IsNullOrWhiteSpace(text))
                {
                    return null;
                }
                data.Text = data.InitialText = text;

                var paragraph = selection.Clone();
                paragraph.ExpandToEnclosingUnit(TextUnit.Paragraph);
                data.Sentence = paragraph.GetText(-1);
                var before = paragraph.Clone();
                before.MoveEndpointByRange(TextPatternRangeEndpoint.End, selection, TextPatternRangeEndpoint.Start);
                data.SelectionOffset = before.GetText(-1).Length;

                var rectangles = selection.GetBoundingRectangles();
                if (rectangles.Length > 0)
                {
                    var first = rectangles.First();
                    var last = rectangles.Last();
                    data.FirstSelectionTop = (int)first.Top;
                    data.FirstSelectionHeight = (int)first.Height;
                    data.LastSelectionTop = (int)last.Top;
                    data.LastSelectionHeight = (int)last.Height;
                    data.LastSelectionLeft = (int)last.Left;
                }

                // A web page is read-only unless its element says it takes input.
                var isDocument = element.Current.ControlType == ControlType.Document;
                data.IsSelectionReadOnly = element.TryGetCurrentPattern(ValuePattern.Pattern, out var value)
                    ? ((ValuePattern)value).Current.IsReadOnly
                    : isDocument && Browsers.Contains(data.AppName);
                return data;
            }
            catch (Exception)
            {
                // The element went away or does not answer.
                selection = null;
                return null;
            }
        }

        /// <summary>
        /// The foreground program, placed at the mouse; null for this program's own windows.
        /// </summary>
        private QuickSearchData FromForegroundWindow()
        {
            var hwnd = NativeMethods.GetForegroundWindow();
            if (NativeMethods.IsOwnWindow(hwnd))
            {
                return null;
            }
            NativeMethods.GetWindowThreadProcessId(hwnd, out var processId);
            var mouse = GetMousePosition() ?? System.Drawing.Point.Empty;
            var data = new QuickSearchData
            {
                Hwnd = hwnd,
                AppName = Process.GetProcessById((int)processId).ProcessName,
                QSSource = QSSources.QuickSearchKey,
                FirstSelectionTop = mouse.Y - 10,
                FirstSelectionHeight = 20,
                LastSelectionTop = mouse.Y - 10,
                LastSelectionHeight = 20,
                LastSelectionLeft = mouse.X
            };
            if (Browsers.Contains(data.AppName))
            {
                data.BrowserTitle = NativeMethods.GetWindowTitle(hwnd);
                data.BrowserUrl = ReadAddressBar(hwnd);
            }
            return data;
        }

        /// <summary>
        /// The browser's address bar: the first edit field of its window.
        /// </summary>
        private static string ReadAddressBar(IntPtr hwnd)
        {
            try
            {
                var edit = AutomationElement.FromHandle(hwnd)
                    .FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));
                return edit != null && edit.TryGetCurrentPattern(ValuePattern.Pattern, out var value)
                    ? ((ValuePattern)value).Current.Value
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
