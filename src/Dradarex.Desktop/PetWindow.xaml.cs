/*
 * A small always-present desktop window that opens the app's other windows through callbacks
 * supplied by its owner. Pressing the mouse captures it and records the start point. Moving past
 * the system drag threshold drags the window, clamped to the virtual screen. Releasing without a
 * drag counts as a click and opens notes. Closing is refused unless AllowExit is set, and the
 * close request is routed to the exit callback instead.
 */
using System.Windows;
using System.Windows.Media;

namespace Dradarex.Desktop;

public partial class PetWindow : Window
{
    readonly Action openNotes;
    readonly Action openPapers;
    readonly Action exit;
    readonly Action openTimetable;
    readonly Action openTravel;
    readonly Action openAssistantSettings;
    /// <summary>
    /// The press point in screen coordinates (device-independent units), or null when no press is
    /// active. Clearing it on capture loss ends a drag.
    /// </summary>
    Point? start;
    double originalLeft;
    double originalTop;
    bool dragged;

    /// <summary>
    /// The owner must set this to true before calling Close. Otherwise the close is cancelled and
    /// the exit callback is queued instead.
    /// </summary>
    public bool AllowExit { get; set; }

    public PetWindow(Action openNotes, Action openPapers, Action exit, Action? openTimetable = null, Action? openTravel = null, Action? openAssistantSettings = null)
    {
        InitializeComponent();
        this.openNotes = openNotes;
        this.openPapers = openPapers;
        this.exit = exit;
        // Optional actions default to no-ops, so their menu items do nothing rather than throw.
        this.openTimetable = openTimetable ?? delegate { };
        this.openTravel = openTravel ?? delegate { };
        this.openAssistantSettings = openAssistantSettings ?? delegate { };
        // Places the window 42 units in from the right edge of the work area and 18 units below
        // its top.
        Left = SystemParameters.WorkArea.Right - Width - 42;
        Top = SystemParameters.WorkArea.Top + 18;
        // Rocks the window between -4 and 4 degrees, taking 1.8 s each way, forever.
        Sway.BeginAnimation(RotateTransform.AngleProperty, new System.Windows.Media.Animation.DoubleAnimation(-4, 4, TimeSpan.FromSeconds(1.8)) { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever, EasingFunction = new System.Windows.Media.Animation.SineEase() });
        Closing += (_, e) =>
        {
            if (!AllowExit)
            {
                e.Cancel = true;
                // BeginInvoke runs exit after the Closing handler has returned, instead of
                // re-entering it during the close.
                Dispatcher.BeginInvoke(exit);
            }
        };
        LostMouseCapture += (_, _) => start = null;
    }

    Point ScreenPoint(System.Windows.Input.MouseEventArgs e)
    {
        // Converts device pixels to device-independent units so the drag delta matches the units
        // of Left and Top. If the window has no presentation source, the raw point is used.
        var point = PointToScreen(e.GetPosition(this));
        return PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice.Transform(point) ?? point;
    }

    void OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        start = ScreenPoint(e);
        originalLeft = Left;
        originalTop = Top;
        dragged = false;
        CaptureMouse();
    }

    void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (start is not Point point || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
        var current = ScreenPoint(e);
        var delta = current - point;
        // A move smaller than the system drag distance on both axes is ignored, so a slightly
        // shaky click still opens notes. Once dragged is set, every later move drags.
        if (!dragged && Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        dragged = true;
        // Keeps the whole window inside the virtual screen that spans all monitors. For example,
        // with the screen starting at 0, a width of 1920 and a window width of 200, Left stays
        // within [0, 1720].
        Left = Math.Clamp(originalLeft + delta.X, SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - Width);
        Top = Math.Clamp(originalTop + delta.Y, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - Height);
    }

    void OnMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Read before ReleaseMouseCapture, because releasing capture can raise LostMouseCapture,
        // which sets start to null.
        var activated = start is not null;
        ReleaseMouseCapture();
        start = null;
        if (activated && !dragged) openNotes();
    }

    void OpenNotes(object sender, RoutedEventArgs e) => openNotes();
    void OpenPapers(object sender, RoutedEventArgs e) => openPapers();
    void OpenTravel(object sender, RoutedEventArgs e) => openTravel();
    void OpenAssistantSettings(object sender, RoutedEventArgs e) => openAssistantSettings();
    void OpenTimetable(object sender, RoutedEventArgs e) => openTimetable();
    void ExitPet(object sender, RoutedEventArgs e) => exit();
}
