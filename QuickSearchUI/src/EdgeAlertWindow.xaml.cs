/*
 * Shows a single small window next to the end of the current text selection, created lazily
 * through Instance and never taking focus when shown. ShowEdgeAlertWindow stores the selection
 * data and placement service, positions and shows the window, sets its pixel size through the
 * placement service, briefly makes it topmost, then pulls it back inside the monitor's working
 * area. Escape, the close button, HideEdgeWindow and CloseEdgeWindow all close the window and
 * clear the static instance. Clearing it matters because a closed WPF window cannot be shown
 * again, so the next Instance access must build a new one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuickSearchCore;

namespace QuickSearchUI;

public partial class EdgeAlertWindow : Window
{
    /// <summary>
    /// Null until Instance is first read, and set back to null on every close path.
    /// </summary>
    private static EdgeAlertWindow? _instance = null;
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    private QuickSearchData? _qsData;
    private IWindowPlacementService? _windowPlacementService;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    public static extern nint SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    public static extern int GetWindowLong(nint hWnd, int nIndex);


    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var windowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // The handle exists only from this point on. The OR keeps every existing extended style
        // bit and adds no-activate, so showing or clicking the window leaves focus with the
        // application that owns the selection.
        SetWindowLong(windowHandle, GWL_EXSTYLE, GetWindowLong(windowHandle, GWL_EXSTYLE) | WS_EX_NOACTIVATE);
    }

    public static EdgeAlertWindow Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new EdgeAlertWindow();
            }

            return _instance;
        }
    }

    private void EdgeAlertWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            this.Close();
            _instance = null;
        }
    }

    public nint Handle
    {
        get
        {
            return new System.Windows.Interop.WindowInteropHelper(this).Handle;
        }
    }

    /// <summary>
    /// Dependency property of type string with a null default; the constructor replaces that
    /// default with white.
    /// </summary>
    public static readonly DependencyProperty BackgroundColorProperty =
        DependencyProperty.Register(nameof(BackgroundColor), typeof(string), typeof(EdgeAlertWindow), new PropertyMetadata(null));

    public string BackgroundColor
    {
        get => (string)GetValue(BackgroundColorProperty);
        set => SetValue(BackgroundColorProperty, value);
    }

    private void buttonClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
        _instance = null;
    }

    public EdgeAlertWindow()
    {
        InitializeComponent();
        BackgroundColor = "#FFFFFF";
    }


    public void ShowEdgeAlertWindow(QuickSearchData qsData, IWindowPlacementService windowPlacementService)
    {
        _qsData = qsData;
        _windowPlacementService = windowPlacementService;
        
        // Both fields are assigned before this check, so a null argument still overwrites earlier
        // values; FixOutsideWindowPosition then also returns early.
        if (_qsData == null || _windowPlacementService == null)
        {
            return;
        }
        
        if(IsVisible)
        {
            this.Hide();
        }
        // The window starts 15 units left of the last selected line and 15 units above its bottom.
        // For example, left 500, top 200 and height 20 give Left 485 and Top 205.
        Left = Convert.ToInt32(_qsData.LastSelectionLeft - 15);
        Top = Convert.ToInt32(_qsData.LastSelectionTop + _qsData.LastSelectionHeight - 15);
        Show();

        var placementInfo = _windowPlacementService.GetPlacementInfo(this, Handle);
        // Width and Height are device-independent and are scaled to pixels here. The vertical
        // scale is used for both: at 1.5, a width of 200 becomes 300 pixels.
        var width = Convert.ToInt32(Width * placementInfo.DpiScaleY);
        var height = Convert.ToInt32(Height * placementInfo.DpiScaleY);

        int positionLeft = Convert.ToInt32(_qsData.LastSelectionLeft - 15);
        int positionTop = Convert.ToInt32(_qsData.LastSelectionTop + _qsData.LastSelectionHeight - 15);
        
        // The same offsets as above are used, unscaled, as the position, while the size passed
        // here is the scaled pixel size.
        _windowPlacementService.SetWindowPos(Handle, _windowPlacementService.TopmostHandle, positionLeft, positionTop, width, height);

        // Switching Topmost on raises the window above others. Switching it off at once stops it
        // staying above every other window afterwards.
        Topmost = true;
        Topmost = false;

        FixOutsideWindowPosition();
    }

    private void FixOutsideWindowPosition()
    {
        if (_qsData == null || _windowPlacementService == null)
        {
            return;
        }
        
        var placementInfo = _windowPlacementService.GetPlacementInfo(this, Handle);

        // The working area is in pixels, so it is divided by the DPI scale: at scale 1.5 a left
        // edge of 300 pixels gives Left = 200.
        if (Left < placementInfo.WorkingAreaLeft / placementInfo.DpiScaleX)
        {
            Left = placementInfo.WorkingAreaLeft / placementInfo.DpiScaleX;
        }

        if (Left + Width > placementInfo.WorkingAreaRight / placementInfo.DpiScaleX)
        {
            Left = placementInfo.WorkingAreaRight / placementInfo.DpiScaleX - Width;
        }

        // If the top edge is above the working area, or the bottom edge (with 8 units of slack) is
        // below it, the window moves to sit above the first selected line. For example, a first
        // line at 900 pixels at scale 1.25 gives 720, and a height of 40 gives Top 680.
        if (Top < placementInfo.WorkingAreaTop / placementInfo.DpiScaleY ||
            Top + Height - 8 > placementInfo.WorkingAreaBottom / placementInfo.DpiScaleY)
        {
            Top = _qsData.FirstSelectionTop / placementInfo.DpiScaleY - Height;
        }
    }

    /// <summary>
    /// The null check avoids reading Instance here, because reading it would create a window only
    /// to close it.
    /// </summary>
    public static void HideEdgeWindow()
    {
        if (_instance == null)
        {
            return;
        }

        Instance.Close();
        _instance = null;
    }

    public static void CloseEdgeWindow()
    {
        if (_instance == null)
        {
            return;
        }

        Instance.Close();
        _instance = null;
    }

    /// <summary>
    /// False when no window currently exists.
    /// </summary>
    public static bool IsEdgeWindowVisible => _instance?.IsVisible ?? false;
}
