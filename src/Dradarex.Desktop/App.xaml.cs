/*
 * Creates the data stores and the loopback timetable bridge at startup, shows the pet window whose
 * menu callbacks open the other windows, and polls note reminders every 20 seconds. The notes and
 * timetable windows are single instances that are forgotten when closed. The bridge callbacks run
 * on the UI thread, so imports and term reads use the open timetable window. Errors while opening
 * a window are shown in a message box instead of ending the app.
 */
using System.Windows;
using System.Windows.Threading;
using Dradarex.Core;

namespace Dradarex.Desktop;

/// <summary>Starts the pet and owns the stores, the bridge and the windows its menu opens.</summary>
public partial class App : Application
{
    private readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dradarex");
    private readonly BrowserLauncher launcher = new();
    private DataStore data = null!;
    private TimetableStore store = null!;
    private TimetableBridge bridge = null!;
    private PetWindow pet = null!;
    private NotesWindow? notes;
    private TimetableWindow? timetable;
    /// <summary>
    /// Starts at launch time, so reminders that fell due while the app was closed are not shown.
    /// </summary>
    private DateTime lastReminderCheck = DateTime.Now;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        data = new DataStore(folder);
        store = new TimetableStore(folder);
        bridge = new TimetableBridge(Receive, TimetableBridge.DefaultPort, ReadTerm);
        pet = new PetWindow(OpenNotes, OpenPapers, ExitApp, () => Report(() => ShowTimetable()), OpenTravel, OpenAssistantSettings);
        pet.Show();
        var reminders = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        reminders.Tick += (_, _) => CheckReminders();
        reminders.Start();
    }

    private void OpenNotes() => Report(() =>
    {
        if (notes is null)
        {
            notes = new NotesWindow(data.LoadNotes(), data.SaveNotes);
            // Clearing the field on close makes the next open build a fresh window with notes
            // reloaded from disk.
            notes.Closed += (_, _) => notes = null;
            notes.Show();
        }
        notes.Activate();
    });

    private void OpenPapers() => Report(() => new PapersWindow(data.LoadPaperSettings(), data.SavePaperSettings).Show());

    private void OpenAssistantSettings() => Report(() => new AssistantSettingsWindow(folder).Show());

    /// <summary>Opens the saved assistant address in a browser app window; with none saved, asks for one.</summary>
    private void OpenTravel() => Report(() =>
    {
        var address = AssistantSettingsWindow.ReadAddress(folder);
        if (address.Length == 0) new AssistantSettingsWindow(folder).Show();
        else launcher.OpenApp(address);
    });

    private TimetableWindow ShowTimetable()
    {
        if (timetable is null)
        {
            timetable = new TimetableWindow(store, () => new SchoolImportWindow(folder, bridge.Connect, launcher).Show());
            timetable.Closed += (_, _) => timetable = null;
            timetable.Show();
        }
        if (timetable.WindowState == WindowState.Minimized) timetable.WindowState = WindowState.Normal;
        timetable.Activate();
        return timetable;
    }

    /// <summary>Runs on the UI thread; what it throws goes back to the bridge as 400 or 409.</summary>
    private Task Receive(string text) => Dispatcher.InvokeAsync(() =>
    {
        var window = ShowTimetable();
        // A second import while a preview is waiting is refused rather than replacing it, and the
        // bridge answers 409.
        if (window.HasPendingImport) throw new ImportPreviewBusyException();
        window.PreviewText(text, "教务系统课表");
    }).Task;

    private Task<TimetableTerm> ReadTerm() => Dispatcher.InvokeAsync(() =>
    {
        // Prefers the open window's current table over the file on disk.
        var table = timetable?.CurrentTable ?? store.Load();
        return new TimetableTerm(table.SemesterStart?.ToString("yyyy-MM-dd") ?? "", table.TotalWeeks, table.TermConfigured);
    }).Task;

    private void CheckReminders()
    {
        var now = DateTime.Now;
        try
        {
            // Notes are reloaded from disk on each tick, so saved edits apply at once, and each
            // note shows only on the tick whose interval holds its time.
            foreach (var note in data.LoadNotes().Where(n => n.IsDue(lastReminderCheck, now)))
                new ReminderWindow(note).Show();
        }
        catch (Exception error) when (error is InvalidDataException or IOException) { }
        // Advanced even after a read error, so reminders due during a failed tick are skipped
        // rather than shown later.
        lastReminderCheck = now;
    }

    private void ExitApp()
    {
        pet.AllowExit = true;
        bridge.Dispose();
        Shutdown();
    }

    private static void Report(Action open)
    {
        try { open(); }
        catch (Exception error) { MessageBox.Show(error.Message, "挂挂", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
}
