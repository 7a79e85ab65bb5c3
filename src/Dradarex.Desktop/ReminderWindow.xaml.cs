/*
 * Shows one note as a pop-up in the bottom-right corner of the work area. It closes itself after a
 * timeout (12 s by default), Escape, or its close button. Hovering over it pauses the countdown.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Dradarex.Core;

namespace Dradarex.Desktop;

public partial class ReminderWindow : Window
{
    readonly DispatcherTimer timer;

    public ReminderWindow(Note note, TimeSpan? timeout = null)
    {
        InitializeComponent();
        Heading.Text = note.Title;
        Details.Text = note.Content;
        DueTime.Text = note.Time;
        var area = SystemParameters.WorkArea;
        Left = area.Right - Width - 8;
        Top = area.Bottom - Height - 8;
        timer = new DispatcherTimer { Interval = timeout ?? TimeSpan.FromSeconds(12) };
        timer.Tick += (_, _) => Close();
        Loaded += (_, _) => timer.Start();
        Closed += (_, _) => timer.Stop();
        MouseEnter += (_, _) => timer.Stop();
        // Stop followed by Start restarts the full interval, so leaving the window gives a fresh
        // timeout.
        MouseLeave += (_, _) => timer.Start();
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    void CloseReminder(object sender, RoutedEventArgs e) => Close();
}
