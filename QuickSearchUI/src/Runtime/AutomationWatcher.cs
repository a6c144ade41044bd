using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Automation.Text;
using QuickSearchCore;

namespace QuickSearchRuntime.Services
{
    /// <summary>
    /// Watches the mouse with a low-level hook: a drag or a double click in another program is
    /// followed by a look at its selection, and the icon is shown next to it; a click elsewhere
    /// hides the icon, the Edge alert and the popup.
    /// </summary>
    internal sealed class AutomationWatcher : IAutomationWatcher
    {
        private const int SelectionDelayMs = 300;
        private const int DragDistance = 4;

        private readonly SelectionSource _selectionSource;
        private readonly IQuickSearchUiService _uiService;
        private readonly QuickSearchModuleOptions _options;
        private readonly Timer _selectionTimer;
        private readonly NativeMethods.HookProc _proc;
        private IntPtr _hook = IntPtr.Zero;
        private NativeMethods.POINT _downPoint;
        private NativeMethods.POINT _lastUpPoint;
        private DateTime _lastUp;
        private bool _byDoubleClick;
        private DateTime _skipSelectionsUntil;
        private TextPatternRange _selection;

        public AutomationWatcher(SelectionSource selectionSource, IQuickSearchUiService uiService, QuickSearchModuleOptions options)
        {
            _selectionSource = selectionSource;
            _uiService = uiService;
            _options = options;
            _selectionTimer = new Timer(_ => OnSelectionFinished());
            // Kept in a field, so the delegate lives as long as the hook that calls it.
            _proc = HookProc;
        }

        public QuickSearchData CurrentQuickSearchData { get; set; } = new QuickSearchData();

        public QSAvailabilityHelper AvailabilityHelper { get; set; }

        /// <summary>
        /// Installs the hook on the UI thread, whose message loop runs it.
        /// </summary>
        public void Start()
        {
            _options.Dispatcher.Invoke(() =>
            {
                Stop();
                _hook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, _proc, NativeMethods.GetModuleHandle(null), 0);
            });
        }

        public void Stop()
        {
            StopTimers();
            if (_hook != IntPtr.Zero)
            {
                NativeMethods.UnhookWindowsHookEx(_hook);
                _hook = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Windows drops a hook that was too slow, and after a resume; this installs it again.
        /// </summary>
        public void ReactivateQuickSearch()
        {
            Start();
        }

        public void StopTimers()
        {
            _selectionTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// The selection about to change is the add-in's own (it highlights or replaces a sentence):
        /// no icon for a selection that ends in the next second.
        /// </summary>
        public void SkipSelectionChange()
        {
            _skipSelectionsUntil = DateTime.Now.AddSeconds(1);
        }

        /// <summary>
        /// Reselects the whole hyphenated word in the source program.
        /// </summary>
        public void SelectCurrentRange()
        {
            var data = CurrentQuickSearchData;
            var word = data.GetFullHyphenWord(out var start);
            if (_selection == null || word == null)
            {
                return;
            }
            try
            {
                var range = _selection.Clone();
                range.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, start - data.SelectionOffset);
                range.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, start + word.Length - data.SelectionOffset - data.Text.Length);
                range.Select();
            }
            catch (Exception)
            {
                // The source program no longer offers the range; the selection stays as it is.
            }
        }

        /// <summary>
        /// Copies the selection from the source program. A hotkey's text is already the copy.
        /// </summary>
        public void UpdateTextUsingClipboard(QSModes mode)
        {
            if (mode == QSModes.Shortcut)
            {
                return;
            }
            var text = _selectionSource.CopySelection();
            if (!string.IsNullOrEmpty(text))
            {
                CurrentQuickSearchData.Text = text;
            }
        }

        private IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam)
        {
            // Only the left button matters; every mouse move passes through here too.
            if (code >= 0 && (wParam == (IntPtr)NativeMethods.WM_LBUTTONDOWN || wParam == (IntPtr)NativeMethods.WM_LBUTTONUP))
            {
                var info = (NativeMethods.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(NativeMethods.MSLLHOOKSTRUCT));
                if (wParam == (IntPtr)NativeMethods.WM_LBUTTONDOWN)
                {
                    _downPoint = info.pt;
                    OnMouseDown(info.pt);
                }
                else
                {
                    var now = DateTime.Now;
                    var isDrag = Math.Abs(info.pt.X - _downPoint.X) > DragDistance || Math.Abs(info.pt.Y - _downPoint.Y) > DragDistance;
                    var isDoubleClick = (now - _lastUp).TotalMilliseconds <= NativeMethods.GetDoubleClickTime() &&
                                        Math.Abs(info.pt.X - _lastUpPoint.X) <= DragDistance && Math.Abs(info.pt.Y - _lastUpPoint.Y) <= DragDistance;
                    _lastUp = now;
                    _lastUpPoint = info.pt;
                    if ((isDrag || isDoubleClick) && !IsOwnWindow(info.pt))
                    {
                        _byDoubleClick = isDoubleClick && !isDrag;
                        // The selection is read once the program has finished making it.
                        _selectionTimer.Change(SelectionDelayMs, Timeout.Infinite);
                    }
                }
            }
            return NativeMethods.CallNextHookEx(_hook, code, wParam, lParam);
        }

        /// <summary>
        /// A click outside this program's windows ends the selection: the icon, the Edge alert and
        /// the popup (unless it is sticky) go. The hook must return quickly, so the work is queued.
        /// </summary>
        private void OnMouseDown(NativeMethods.POINT point)
        {
            if (IsOwnWindow(point))
            {
                return;
            }
            _options.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_uiService.IsIconVisible)
                {
                    _uiService.HideIcon();
                }
                if (_options.IsEdgeAlertVisible?.Invoke() == true)
                {
                    _options.HideEdgeAlert?.Invoke();
                }
                if (CurrentQuickSearchData.QSMode != QSModes.Sticky && _uiService.IsWindowVisible)
                {
                    _uiService.HideWindow();
                }
            }));
        }

        /// <summary>
        /// The root window counts: the popup's page is a child window of the browser's process.
        /// </summary>
        private static bool IsOwnWindow(NativeMethods.POINT point) =>
            NativeMethods.IsOwnWindow(NativeMethods.GetAncestor(NativeMethods.WindowFromPoint(point), NativeMethods.GA_ROOT));

        /// <summary>
        /// Runs on a pool thread after a drag or a double click.
        /// </summary>
        private void OnSelectionFinished()
        {
            if (DateTime.Now < _skipSelectionsUntil || _options.ShutdownHandle?.WaitOne(0) == true)
            {
                return;
            }

            var data = _selectionSource.ReadSelection(out var selection);
            if (data == null || (AvailabilityHelper != null && !AvailabilityHelper.IsAvailable(data.AppName, data.DomainName, _byDoubleClick)))
            {
                return;
            }
            SetCurrentSelection(data, selection);
            _uiService.ShowIcon(data.IsSelectionReadOnly);
        }

        /// <summary>
        /// The data and the range it was read from, which SelectCurrentRange moves.
        /// </summary>
        internal void SetCurrentSelection(QuickSearchData data, TextPatternRange selection)
        {
            _selection = selection;
            CurrentQuickSearchData = data;
        }
    }
}
