/*
 * An editable copy of a Note for data binding. It splits the note's time into a date and an HH:mm
 * clock string and raises PropertyChanged only when a value really changes. ToNote builds a fresh
 * Note and carries Content over from the original, which is left untouched.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;

namespace Dradarex.Core;

/// <summary>记事窗口编辑中的记事；保存时才生成新的 Note。</summary>
public sealed class NoteDraft : INotifyPropertyChanged
{
    private readonly Note original;
    private string title;
    private bool remind;
    private DateTime? date;
    private string clock = "";

    public NoteDraft(Note note)
    {
        original = note;
        title = note.Title;
        remind = note.Remind;
        // A blank or unparseable Time leaves date null and clock empty, so both fields start out
        // unset.
        if (note.When is { } time) (date, clock) = (time.Date, time.ToString("HH:mm"));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Title { get => title; set => Set(ref title, value); }
    public bool Remind { get => remind; set => Set(ref remind, value); }
    public DateTime? Date { get => date; set => Set(ref date, value); }
    public string Clock { get => clock; set => Set(ref clock, value); }

    public Note ToNote()
    {
        // Accepts "9:05" as well as "09:05"; a blank clock or any other form makes hasClock false.
        var hasClock = DateTime.TryParseExact(Clock.Trim(), ["HH:mm", "H:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var time);
        // Without a reminder, a missing date or clock is allowed and saves Time as empty; for
        // example, a date with clock "9.05" saves no time.
        if (Remind && (Date is null || !hasClock))
            throw new InvalidDataException($"提醒「{Title}」需要填写日期和 HH:mm 时间。");
        return new Note
        {
            Title = Title,
            Content = original.Content,
            Remind = Remind,
            Time = Date is { } day && hasClock ? day.Date.Add(time.TimeOfDay).ToString(Note.TimeFormat, CultureInfo.InvariantCulture) : ""
        };
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
