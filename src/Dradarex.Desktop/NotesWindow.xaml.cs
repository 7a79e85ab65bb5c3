/*
 * Edits notes through NoteDraft wrappers and marks the window dirty on any draft property change,
 * addition or removal. A save passes the converted notes to the injected callback. The list's
 * selection becomes the editor's DataContext, and when nothing is selected an empty-state panel
 * shows instead. Closing with unsaved changes asks Yes/No/Cancel; Cancel, or Yes followed by a
 * failed save, keeps the window open.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Dradarex.Core;

namespace Dradarex.Desktop;

public partial class NotesWindow : Window
{
    private readonly ObservableCollection<NoteDraft> drafts;
    private readonly Action<List<Note>> save;
    /// <summary>
    /// Set by any change and cleared only after the save callback returns without throwing.
    /// </summary>
    private bool dirty;
    public NotesWindow(IEnumerable<Note> notes, Action<List<Note>> save)
    {
        InitializeComponent();
        this.save = save;
        drafts = new ObservableCollection<NoteDraft>(notes.Select(n => new NoteDraft(n)));
        // Drafts created later are subscribed in AddNote, so edits to every draft set the dirty
        // flag.
        foreach (var draft in drafts) Observe(draft);
        NoteList.ItemsSource = drafts;
        NoteList.SelectedIndex = drafts.Count == 0 ? -1 : 0;
        UpdateEditor();
        Closing += (_, e) =>
        {
            if (!dirty) return;
            var result = MessageBox.Show(this, "是否保存对记事的修改？", "挂挂", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (result == MessageBoxResult.Cancel || (result == MessageBoxResult.Yes && !Save())) e.Cancel = true;
        };
    }
    private void Observe(NoteDraft draft) => draft.PropertyChanged += (_, _) => { dirty = true; Status.Text = "尚未保存"; };
    private void AddNote(object sender, RoutedEventArgs e)
    {
        // A new empty note counts as an unsaved change even before it is edited.
        var draft = new NoteDraft(new Note()); Observe(draft); drafts.Add(draft); NoteList.SelectedItem = draft; dirty = true; Status.Text = "尚未保存";
    }
    private void DeleteNote(object sender, RoutedEventArgs e)
    {
        if (NoteList.SelectedItem is not NoteDraft draft) return;
        if (MessageBox.Show(this, "删除事项「" + draft.Title + "」？", "挂挂", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // After a deletion, the selection resets to the first note, or to none when the list is
        // empty.
        drafts.Remove(draft); NoteList.SelectedIndex = drafts.Count == 0 ? -1 : 0; dirty = true; Status.Text = "尚未保存"; UpdateEditor();
    }
    private void SelectNote(object sender, SelectionChangedEventArgs e) => UpdateEditor();
    private void UpdateEditor()
    {
        // Returns early while the Editor element has not been created yet.
        if (Editor is null) return;
        Editor.DataContext = NoteList.SelectedItem;
        Editor.Visibility = NoteList.SelectedItem is null ? Visibility.Collapsed : Visibility.Visible;
        EmptyState.Visibility = NoteList.SelectedItem is null ? Visibility.Visible : Visibility.Collapsed;
    }
    private void SaveNotes(object sender, RoutedEventArgs e) => Save();
    private bool Save()
    {
        // Any exception from the callback is shown and yields false, which lets the Closing
        // handler cancel the close.
        try { save(drafts.Select(d => d.ToNote()).ToList()); dirty = false; Status.Text = $"已保存 · {DateTime.Now:HH:mm}"; return true; }
        catch (Exception e) { MessageBox.Show(this, "保存失败：" + e.Message, "挂挂", MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
    }
}
