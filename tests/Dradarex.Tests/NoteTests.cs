using Dradarex.Core;

namespace Dradarex.Tests;

public sealed class NoteTests
{
    [Fact]
    public void EditedDraftsSaveAndLoadBack()
    {
        var store = new DataStore(Directory.CreateTempSubdirectory().FullName);
        Assert.Empty(store.LoadNotes());
        // As NotesWindow builds them: one draft per stored note, and a new Note for 新建.
        var loaded = new NoteDraft(new Note { Title = "交作业", Content = "第三章", Time = "2026-12-14 09:30", Remind = true });
        var added = new NoteDraft(new Note());
        var changes = new List<string?>();
        loaded.PropertyChanged += (_, e) => changes.Add(e.PropertyName);
        added.PropertyChanged += (_, e) => changes.Add(e.PropertyName);
        Assert.Equal((new DateTime(2026, 12, 14), "09:30"), (loaded.Date, loaded.Clock));

        loaded.Clock = "09:30";
        loaded.Clock = "8:05";
        added.Title = "买书";
        added.Remind = true;
        added.Date = new DateTime(2026, 12, 20);
        added.Clock = "18:00";
        Assert.Equal(["Clock", "Title", "Remind", "Date", "Clock"], changes);

        store.SaveNotes([loaded.ToNote(), added.ToNote(), new NoteDraft(new Note { Title = "随手记" }).ToNote()]);
        var notes = store.LoadNotes();
        Assert.Equal([("交作业", "第三章", "2026-12-14 08:05", true), ("买书", "", "2026-12-20 18:00", true), ("随手记", "", "", false)],
            notes.Select(n => (n.Title, n.Content, n.Time, n.Remind)));
    }

    [Fact]
    public void ReminderNeedsADateAndAClock()
    {
        var draft = new NoteDraft(new Note { Title = "开会" }) { Remind = true, Clock = "10:00" };
        Assert.Contains("开会", Assert.Throws<InvalidDataException>(draft.ToNote).Message);
        draft.Date = new DateTime(2026, 12, 14);
        draft.Clock = "25:00";
        Assert.Throws<InvalidDataException>(draft.ToNote);
    }

    [Fact]
    public void DueRuleIsAfterExclusiveAndNowInclusive()
    {
        var note = new Note { Time = "2026-12-14 09:30", Remind = true };
        var at = new DateTime(2026, 12, 14, 9, 30, 0);
        Assert.True(note.IsDue(at.AddSeconds(-30), at));
        Assert.False(note.IsDue(at, at.AddSeconds(30)));
        Assert.False(note.IsDue(at.AddMinutes(-1), at.AddSeconds(-1)));
        Assert.False(new Note { Time = note.Time }.IsDue(at.AddMinutes(-1), at));
    }
}
