/*
 * Shows one teaching week of a stored timetable as a grid of course and personal-plan cards. It
 * also lets the user import, restore and export courses, set the term, and edit personal plans and
 * class periods. An import is parsed into `pending` and only merged into `table` once the user
 * confirms. Each edit changes `table`, saves it through `store`, and on failure puts the earlier
 * values back. `Refresh` then rebuilds every control from `table`; the `refreshing` flag stops the
 * week selector from feeding its own changes back into `SetWeek`. While the plan editor is open,
 * week navigation is locked, because a "this week only" plan takes the week being viewed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dradarex.Core;
using Microsoft.Win32;

namespace Dradarex.Desktop;

public partial class TimetableWindow : Window
{
    /// <summary>
    /// Day labels indexed by `day - 1` for days 1–7. Day 1 falls on the Monday that `SaveTerm`
    /// requires for `SemesterStart`, since each date is worked out as start plus `day - 1`.
    /// </summary>
    private static readonly string[] Days = ["周一", "周二", "周三", "周四", "周五", "周六", "周日"];
    /// <summary>
    /// Eight course backgrounds. `DrawBoard` picks one by a course's position among distinct
    /// display titles, modulo the length, so sessions of the same course share a color.
    /// </summary>
    private static readonly string[] Colors = ["#E7F0EB", "#E5EDF8", "#F5EBD9", "#EDE8F4", "#F7E6E5", "#E1EFF3", "#EBEEDC", "#F1E6EF"];

    private readonly TimetableStore store;
    private readonly Action openSchool;
    /// <summary>
    /// The live model. Week, term, plan and period edits change it in place; confirming an import
    /// or a restore replaces it whole.
    /// </summary>
    private Timetable table;
    /// <summary>
    /// A parsed import waiting for confirmation. While it is set, `ShowPlans` and `OpenPeriods`
    /// refuse to open their editors.
    /// </summary>
    private Timetable? pending;
    /// <summary>
    /// Set only while `Refresh` fills `WeekSelect`, so `SelectWeek` does not treat that change as a
    /// user choice and save and redraw a second time.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// The Id that `ReadPlan` gives the plan it builds. `ResetPlan` makes a fresh GUID, so saving a
    /// new plan appends it, while a selected plan keeps its Id and saving replaces it.
    /// </summary>
    private string editingPlanId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// True while form fields are filled in code, so `PlanChanged` skips the conflict check until
    /// the form is complete.
    /// </summary>
    private bool editingPlan;

    public TimetableWindow(TimetableStore store, Action? openSchool = null)
    {
        // A no-op default lets `OpenSchool` call the delegate without a null check.
        this.openSchool = openSchool ?? (() => { });
        this.store = store;
        table = store.Load();
        // The controls exist only after `InitializeComponent`, so the table is loaded first and
        // `Refresh` runs last.
        InitializeComponent();
        // The window shrinks to leave a 48 px margin inside the work area. For example, a designed
        // height of 900 on an 800 px work area becomes 752.
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 48);
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 48);
        Refresh();
    }

    public Timetable CurrentTable => table;

    public bool HasPendingImport => pending is not null;

    public void ChooseImport()
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择课表扩展导出的 JSON 或 CSV",
            Filter = "课表文件 (*.json;*.csv;*.tsv)|*.json;*.csv;*.tsv|所有文件 (*.*)|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;
        // Any earlier preview is cleared first, so a read or parse failure leaves no stale import
        // that could still be confirmed.
        pending = null;
        PreviewList.ItemsSource = null;
        PreviewPanel.Visibility = Visibility.Collapsed;
        try
        {
            // The size is checked before reading. A file over 10 MB throws, and the catch below
            // reports it in the status bar.
            if (new FileInfo(dialog.FileName).Length > 10 * 1024 * 1024)
                throw new InvalidDataException("课表文件超过 10 MB，请确认选择的是课表数据文件。");
            // The file name without its extension becomes the default table name.
            PreviewText(File.ReadAllText(dialog.FileName), Path.GetFileNameWithoutExtension(dialog.FileName));
        }
        catch (Exception ex)
        {
            Error("无法导入课表", ex);
        }
    }

    public void PreviewText(string text, string name = "我的课表")
    {
        pending = null;
        PreviewList.ItemsSource = null;
        PreviewPanel.Visibility = Visibility.Collapsed;
        // If parsing throws, the exception reaches the caller with `pending` already null and the
        // preview hidden.
        Timetable parsed = TimetableImporter.Parse(text, name);
        PlanPanel.Visibility = PeriodsPanel.Visibility = Visibility.Collapsed;
        // Closing the plan panel unlocks week navigation, as ClosePlans does.
        Refresh();
        // `pending` is set only after a parse succeeded and after `Refresh`.
        pending = parsed;
        PreviewList.ItemsSource = parsed.Events;
        // Courses are counted by distinct title and arrangements by event. For example, three
        // events with two titles give 2 courses and 3 arrangements.
        PreviewSummary.Text = $"「{parsed.Name}」· {parsed.Events.Select(c => c.Title).Distinct().Count()} 门课程 / {parsed.Events.Count} 条授课安排，{parsed.ClassPeriods.Count} 节作息。仅替换课程，保留个人日程和已设置的学期；原课表自动备份。";
        ConfirmEveryWeek.IsChecked = false;
        // The every-week checkbox appears only when some event has blank weeks, and
        // `ConfirmImport` will not proceed until it is ticked.
        ConfirmEveryWeek.Visibility = parsed.Events.Any(c => string.IsNullOrWhiteSpace(c.Weeks)) ? Visibility.Visible : Visibility.Collapsed;
        PreviewPanel.Visibility = Visibility.Visible;
        Status.Text = "请核对课程、时间、教师、地点和周次；取消不会修改当前课表。";
    }

    private void Import(object sender, RoutedEventArgs e) => ChooseImport();

    private void OpenSchool(object sender, RoutedEventArgs e) => openSchool();

    private void CancelImport(object sender, RoutedEventArgs e)
    {
        // Only the preview is discarded; `table` and the saved data are left untouched.
        pending = null;
        PreviewList.ItemsSource = null;
        PreviewPanel.Visibility = Visibility.Collapsed;
        Status.Text = "已取消导入，当前课表保持原样。";
    }

    private void ConfirmImport(object sender, RoutedEventArgs e)
    {
        if (pending is null) return;
        // An import with blank weeks is held back until the user confirms that those courses meet
        // every week.
        if (pending.Events.Any(c => string.IsNullOrWhiteSpace(c.Weeks)) && ConfirmEveryWeek.IsChecked != true)
        {
            Status.Text = "请先核对并勾选周次留空的课程每周都上课。";
            return;
        }
        try
        {
            // Blank weeks are filled with the every-week marker, which `SelectPlan` and `ReadPlan`
            // also use, on the pending sessions themselves, so the merged table carries it.
            foreach (CourseSession course in pending.Events.Where(c => string.IsNullOrWhiteSpace(c.Weeks)))
                course.Weeks = "每周";
            // The merge builds a new Timetable. `table` is replaced only after the save succeeds,
            // so a failed save keeps the current table.
            Timetable merged = Timetable.MergeImport(table, pending);
            if (!table.HasSavedTerm)
                merged.SelectedWeek = Math.Clamp(merged.CurrentWeek(DateTime.Today), 1, merged.TotalWeeks);
            // The `true` flag is passed only here and in `Restore`, the two paths that replace the
            // course list wholesale; every other save passes `false`.
            store.Save(merged, true);
            table = merged;
            pending = null;
            PreviewPanel.Visibility = Visibility.Collapsed;
            PreviewList.ItemsSource = null;
            Refresh();
            Status.Text = $"已导入 {table.Events.Count} 条授课安排，课表已保存到本机。关闭窗口后挂挂继续运行。";
        }
        catch (Exception ex)
        {
            Error("保存失败，原课表已保留", ex);
        }
    }

    private void Refresh()
    {
        // Setting `SelectedIndex` below raises `SelectionChanged`; this flag makes `SelectWeek`
        // ignore that change.
        refreshing = true;
        TableName.Text = table.Name;
        StartDate.SelectedDate = table.SemesterStart;
        WeeksInput.Text = table.TotalWeeks.ToString();
        WeekSelect.ItemsSource = Enumerable.Range(1, table.TotalWeeks).Select(n => $"第 {n} 周").ToArray();
        // The items list weeks 1..TotalWeeks, so the index is the week minus one.
        WeekSelect.SelectedIndex = table.SelectedWeek - 1;
        // Navigation is enabled only when the plan panel is closed, and the previous and next
        // buttons also stop at the first and last week.
        bool browsing = PlanPanel.Visibility != Visibility.Visible;
        PreviousButton.IsEnabled = table.SelectedWeek > 1 && browsing;
        NextButton.IsEnabled = table.SelectedWeek < table.TotalWeeks && browsing;
        WeekSelect.IsEnabled = browsing;
        RestoreButton.IsEnabled = store.HasBackup;
        // Week n starts `(n-1)*7` days after `SemesterStart` and ends 6 days later. For example,
        // week 3 covers days 14 to 20.
        DateRange.Text = table.SemesterStart is { } start
            ? $"{start.AddDays((table.SelectedWeek - 1) * 7):yyyy/MM/dd} – {start.AddDays((table.SelectedWeek - 1) * 7 + 6):MM/dd}"
            : "设置第 1 周周一后，可自动定位本周";
        // The empty hint shows only when there are neither courses nor personal plans.
        EmptyState.Visibility = table.Events.Count == 0 && table.PersonalPlans.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DrawBoard();
        refreshing = false;
    }

    private void DrawBoard()
    {
        // The whole board is rebuilt on every call: children, rows and columns of both the grid
        // and its header.
        Board.Children.Clear();
        Board.ColumnDefinitions.Clear();
        Board.RowDefinitions.Clear();
        BoardHeader.Children.Clear();
        BoardHeader.ColumnDefinitions.Clear();

        // The week's plans are kept apart because the axis needs them separately. Merged with the
        // week's courses, they drive both the axis and the placement of cards on each day.
        List<CourseSession> plans = table.PlansForWeek(table.SelectedWeek).ToList();
        List<CourseSession> sessions = table.ForWeek(table.SelectedWeek).Concat(plans).ToList();
        // The axis maps minutes to pixel offsets. `Position(end) - Position(start)` gives each
        // card's or ruler row's height, and `Position(start)` gives its top margin.
        TimetableAxis axis = TimetableAxis.Build(sessions, table.ClassPeriods, plans);
        Board.RowDefinitions.Add(new RowDefinition { Height = new GridLength(axis.Height) });
        // Column 0 is the 92 px time ruler in both the grid and the header, so the day headers
        // line up with the day columns.
        Board.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
        BoardHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });

        // The corner shows the month of the week's Monday once a term start is set; otherwise it
        // shows a plain label.
        DateTime? weekStart = table.SemesterStart?.AddDays((table.SelectedWeek - 1) * 7);
        BoardHeader.Children.Add(new TextBlock
        {
            Text = weekStart is { } first ? $"{first:MM}月" : "节次",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        });

        var ruler = new Grid { Height = axis.Height, ClipToBounds = true };
        Board.Children.Add(ruler);
        // Ruler rows come from the configured class periods. Without them, they come from distinct
        // imported course periods, and failing that from the axis segments that have height.
        if (table.ClassPeriods.Count > 0)
        {
            foreach (ClassPeriod period in table.ClassPeriods)
                AddRuler(ruler, axis, period.Start, period.End, $"第{period.Number}节", period.Label);
        }
        else
        {
            // `table.Events.Contains` leaves personal plans out, and `DistinctBy` turns the same
            // period repeated on several days into one ruler row.
            List<CourseSession> periodRows = sessions
                .Where(c => c.Period.Length > 0 && table.Events.Contains(c))
                .DistinctBy(c => (c.Start, c.End, c.Period))
                .ToList();
            foreach (CourseSession course in periodRows)
                AddRuler(ruler, axis, course.Start, course.End, course.Period);
            if (periodRows.Count == 0)
            {
                foreach (TimeSegment segment in axis.Segments.Where(s => s.Height > 0))
                    AddRuler(ruler, axis, segment.Start, segment.End, "时段");
            }
        }
        // The hint appears when courses exist but no class periods have been set.
        PeriodsHint.Visibility = table.Events.Count > 0 && table.ClassPeriods.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Day d goes in grid column d, since column 0 holds the ruler.
        for (int day = 1; day <= 7; day++)
        {
            Board.ColumnDefinitions.Add(new ColumnDefinition());
            BoardHeader.ColumnDefinitions.Add(new ColumnDefinition());
            // Without a term start the date is null, so the header shows no day number and no
            // "today" marker.
            DateTime? date = table.SemesterStart?.AddDays((table.SelectedWeek - 1) * 7 + day - 1);
            bool today = date?.Date == DateTime.Today;

            var heading = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            heading.Children.Add(new TextBlock
            {
                Text = Days[day - 1] + (today ? " · 今天" : ""),
                FontSize = 14,
                TextAlignment = TextAlignment.Center,
                Foreground = Brush(today ? "#26334A" : "#647082")
            });
            var dateText = new TextBlock
            {
                Text = date is { } dayDate ? $"{dayDate:dd}" : "",
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = Brush(today ? "#FFFFFF" : "#647082")
            };
            heading.Children.Add(new Border
            {
                Background = today ? Brush("#3F4A5D") : Brushes.Transparent,
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(9, 3, 9, 3),
                Margin = new Thickness(0, 4, 0, 0),
                Child = dateText
            });
            var header = new Border { Background = Brushes.Transparent, Margin = new Thickness(3, 0, 3, 8), Child = heading };
            Grid.SetColumn(header, day);
            BoardHeader.Children.Add(header);

            List<CourseSession> daySessions = sessions.Where(c => c.Day == day).ToList();
            var column = new Grid
            {
                Height = axis.Height,
                Background = Brushes.Transparent,
                Margin = new Thickness(3, 0, 3, 0),
                ClipToBounds = true
            };
            Grid.SetColumn(column, day);
            Board.Children.Add(column);

            // `Place` gives each session a lane and a lane count. Overlapping sessions split their
            // cell into that many equal columns.
            foreach ((CourseSession course, int lane, int lanes) in TimetableAxis.Place(daySessions))
            {
                bool personal = table.PersonalPlans.Contains(course);
                // Intervals are half-open, so back-to-back sessions do not conflict. For example,
                // 08:00–08:45 and 08:45–09:30 give 525 < 525, which is false.
                bool conflict = daySessions.Any(c => !ReferenceEquals(c, course) && c.Start < course.End && course.Start < c.End);
                var content = new StackPanel();
                const string ink = "#24332F";
                double height = axis.Position(course.End) - axis.Position(course.Start);
                // Extra lines appear only on cards tall enough to hold them: the conflict badge at
                // 70 px, the personal label at 110, the location at 100 and the clock at 145.
                if (conflict && height >= 70)
                {
                    content.Children.Add(new Border
                    {
                        Background = Brush("#FFFFFF"),
                        CornerRadius = new CornerRadius(3),
                        Padding = new Thickness(4, 1, 4, 1),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(0, 0, 0, 4),
                        Child = Text("冲突", 10, "#AF354A", true)
                    });
                }
                if (personal && height >= 110)
                    content.Children.Add(Text("个人日程", 10, ink));
                TextBlock title = Text(DisplayTitle(course.Title), lanes > 1 ? 13 : 16, ink, true);
                // The title height is kept between 18 px and the card height minus 16, capped at
                // 54 for personal plans and 100 for courses. For example, a 60 px course card gets
                // min(44, 100) = 44.
                title.MaxHeight = Math.Max(18, Math.Min(height - 16, personal ? 54 : 100));
                content.Children.Add(title);
                if (height >= 100 && course.Location.Length > 0)
                    content.Children.Add(Text("@" + course.Location, lanes > 1 ? 11 : 14, ink));
                if (height >= 145)
                    content.Children.Add(Text(course.Clock, 10, ink));

                // `IndexOf` returns -1 for titles not among the courses, such as personal plans,
                // and `Math.Max` turns that into 0. Personal cards use their own background
                // anyway.
                int colorIndex = Math.Max(0, table.Events.Select(c => DisplayTitle(c.Title)).Distinct().ToList().IndexOf(DisplayTitle(course.Title)));
                // The same text serves as the tooltip and as the course detail dialog.
                string details = $"{(personal ? "个人日程" : "课程")} · {course.Title}\n{course.DayLabel} {course.Clock}\n{course.Period}\n教师：{course.Teacher}\n地点：{course.Location}\n周次：{course.Weeks}"
                                 + (conflict ? "\n与本周其他安排有时间冲突" : "");
                var card = new Border
                {
                    Tag = course,
                    Background = Brush(personal ? "#FFF1D6" : Colors[colorIndex % Colors.Length]),
                    BorderBrush = Brush(conflict ? "#C96B72" : "#CDDAD3"),
                    BorderThickness = new Thickness(conflict ? 2 : 1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(7),
                    Margin = new Thickness(2, 3, 2, 3),
                    Child = content,
                    ClipToBounds = true,
                    ToolTip = details,
                    Cursor = Cursors.Hand
                };
                AutomationProperties.SetName(card, (personal ? "个人日程 · " : "课程 · ") + course.Title);
                if (personal)
                {
                    // Clicking a personal card opens the plan editor and selects that plan in the
                    // list.
                    card.MouseLeftButtonUp += (_, _) =>
                    {
                        ShowPlans();
                        PlanList.SelectedItem = course;
                    };
                }
                else
                {
                    card.MouseLeftButtonUp += (_, _) =>
                        MessageBox.Show(this, details, "课程详情", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // Each cell is as tall as the session on the axis, with at least 1 pixel, and is
                // offset from the top by the start position; overlapping sessions share it in
                // equal lanes.
                var cell = new Grid
                {
                    Height = Math.Max(1, height),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, axis.Position(course.Start), 0, 0)
                };
                // One column per lane; the card goes into its own lane, so overlapping cards sit
                // side by side.
                for (int i = 0; i < lanes; i++)
                    cell.ColumnDefinitions.Add(new ColumnDefinition());
                Grid.SetColumn(card, lane);
                cell.Children.Add(card);
                column.Children.Add(cell);
            }
        }

        // The default hint is written only when `Status` is empty, so a message already set is
        // kept.
        if (table.Events.Count + table.PersonalPlans.Count > 0 && string.IsNullOrEmpty(Status.Text))
        {
            Status.Text = table.ClassPeriods.Count > 0
                ? $"已使用扩展作息：{table.ClassPeriods.Count} 节。黄色为个人日程；冲突安排并排显示并标红。"
                : "尚无完整作息；已按实际时间对齐。更新配套扩展并重新发送，可带入之前填过的节次作息。";
        }
    }

    /// <summary>
    /// Formats minutes as HH:mm. For example, 570 gives 09:30 and 1440 gives 24:00.
    /// </summary>
    private static string Clock(int minute) => $"{minute / 60:00}:{minute % 60:00}";

    /// <summary>
    /// Strips a trailing code of six or more digits in half- or full-width parentheses. For
    /// example, "Math (123456)" becomes "Math", so card colors and labels ignore such codes.
    /// </summary>
    private static string DisplayTitle(string title) => Regex.Replace(title, @"\s*[（(]\d{6,}[)）]\s*$", "");

    /// <summary>
    /// Rows under 65 px are compact and show one time range. Taller rows show start and end lines,
    /// worded as class times when `accessibleLabel` is given, which only class periods pass.
    /// </summary>
    private static void AddRuler(Grid ruler, TimetableAxis axis, int start, int end, string label, string? accessibleLabel = null)
    {
        double height = axis.Position(end) - axis.Position(start);
        bool compact = height < 65;
        var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var heading = new TextBlock
        {
            Text = label,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            FontSize = compact ? 10 : accessibleLabel is null ? 12 : 17,
            Foreground = Brush("#273247")
        };
        if (accessibleLabel is not null)
            AutomationProperties.SetName(heading, accessibleLabel);
        content.Children.Add(heading);

        // Compact rows get a single "start–end" line; taller rows get one line for the start and
        // one for the end.
        string[] lines = compact
            ? [Clock(start) + "–" + Clock(end)]
            : [(accessibleLabel is null ? "开始" : "上课") + " " + Clock(start), (accessibleLabel is null ? "结束" : "下课") + " " + Clock(end)];
        foreach (string line in lines)
        {
            content.Children.Add(new TextBlock
            {
                Text = line,
                TextAlignment = TextAlignment.Center,
                FontSize = compact ? 10 : 13,
                Foreground = Brush("#687488"),
                Margin = new Thickness(0, compact ? 0 : 3, 0, 0)
            });
        }

        // Placed on the shared axis like the cards, so each label lines up with the sessions it
        // spans.
        ruler.Children.Add(new Border
        {
            Background = Brushes.Transparent,
            Child = content,
            Height = height,
            Margin = new Thickness(0, axis.Position(start), 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = $"{label} · 开始 {Clock(start)} · 结束 {Clock(end)}"
        });
    }

    private static SolidColorBrush Brush(string color) => new((Color)ColorConverter.ConvertFromString(color));

    private static TextBlock Text(string text, int size, string color, bool bold = false) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = Brush(color),
        TextWrapping = TextWrapping.Wrap,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Margin = new Thickness(0, 0, 0, 3)
    };

    private void SelectWeek(object sender, SelectionChangedEventArgs e)
    {
        // A negative index means nothing is selected, such as while the items are replaced.
        if (!refreshing && WeekSelect.SelectedIndex >= 0)
            SetWeek(WeekSelect.SelectedIndex + 1);
    }

    /// <summary>
    /// `SetWeek` clamps its argument, so stepping past the first or last week stays in range.
    /// </summary>
    private void Previous(object sender, RoutedEventArgs e) => SetWeek(table.SelectedWeek - 1);

    private void Next(object sender, RoutedEventArgs e) => SetWeek(table.SelectedWeek + 1);

    private void ThisWeek(object sender, RoutedEventArgs e)
    {
        // "This week" needs a term start to work out the week.
        if (table.SemesterStart is null)
        {
            Status.Text = "请先设置第 1 周周一，并保存学期设置。";
            return;
        }
        int week = table.CurrentWeek(DateTime.Today);
        // A today outside the term is refused rather than clamped, so the view does not jump to an
        // edge week.
        if (week < 1 || week > table.TotalWeeks)
        {
            Status.Text = "今天不在本学期内，请手动选择教学周。";
            return;
        }
        SetWeek(week);
    }

    private void SetWeek(int week)
    {
        // Week changes are blocked while plans are being edited, because "this week only" plans
        // take `SelectedWeek`.
        if (PlanPanel.Visibility == Visibility.Visible)
        {
            Status.Text = "编辑日程时使用当前查看周；回到课表后可切换教学周。";
            return;
        }
        int previous = table.SelectedWeek;
        table.SelectedWeek = Math.Clamp(week, 1, table.TotalWeeks);
        try
        {
            store.Save(table, false);
            Refresh();
            Status.Text = $"第 {table.SelectedWeek} 周 · {table.ForWeek(table.SelectedWeek).Count()} 条授课安排";
        }
        catch (Exception ex)
        {
            // When the save fails, the previous week is put back and the board redrawn, so the
            // screen matches the stored data.
            table.SelectedWeek = previous;
            Refresh();
            Error("教学周保存失败", ex);
        }
    }

    private void SaveTerm(object sender, RoutedEventArgs e)
    {
        // The term length must be a whole number from 1 to 52.
        if (!int.TryParse(WeeksInput.Text, out int weeks) || weeks < 1 || weeks > 52)
        {
            Status.Text = "学期周数应为 1–52 的整数。";
            return;
        }
        // An empty start date is allowed and clears the start; a set date must be a Monday,
        // because dates are worked out as start plus `day - 1`.
        if (StartDate.SelectedDate is { } monday && monday.DayOfWeek != DayOfWeek.Monday)
        {
            Status.Text = "请选择第 1 周周一，避免课程日期错位。";
            return;
        }
        // A snapshot of the four term fields, restored if the save throws. No `Refresh` runs on
        // failure, so the inputs keep what was typed.
        var previous = (table.TotalWeeks, table.SemesterStart, table.SelectedWeek, table.TermConfigured);
        table.TotalWeeks = weeks;
        table.SemesterStart = StartDate.SelectedDate;
        // The selected week is pulled inside the new length. For example, week 18 in a term
        // shortened to 16 becomes 16.
        table.SelectedWeek = Math.Min(table.SelectedWeek, weeks);
        table.TermConfigured = true;
        try
        {
            store.Save(table, false);
            Refresh();
            Status.Text = "学期设置已保存。";
        }
        catch (Exception ex)
        {
            (table.TotalWeeks, table.SemesterStart, table.SelectedWeek, table.TermConfigured) = previous;
            Error("学期设置保存失败", ex);
        }
    }

    private void Export(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "导出课表",
            FileName = "dradarex-timetable.json",
            Filter = "JSON 课表 (*.json)|*.json"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The export carries a version number and writes the start date as yyyy-MM-dd, or an
            // empty string when none is set.
            var document = new
            {
                Version = 3,
                table.Events,
                table.PersonalPlans,
                table.ClassPeriods,
                SemesterStart = table.SemesterStart?.ToString("yyyy-MM-dd") ?? "",
                table.TotalWeeks,
                table.Name
            };
            File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(document, DataStore.JsonOptions));
            Status.Text = "课程、个人日程和作息已导出。";
        }
        catch (Exception ex)
        {
            Error("导出失败", ex);
        }
    }

    private void Restore(object sender, RoutedEventArgs e)
    {
        try
        {
            Timetable backup = store.ReadBackup();
            // The backup is merged into the current table, and the current personal plans are then
            // kept explicitly, so only the courses go back.
            Timetable restored = Timetable.MergeImport(table, backup);
            restored.PersonalPlans = table.PersonalPlans;
            store.Save(restored, true);
            table = restored;
            pending = null;
            PreviewPanel.Visibility = Visibility.Collapsed;
            Refresh();
            Status.Text = "已恢复上次导入前的课程，保留当前日程和学期设置。";
        }
        catch (Exception ex)
        {
            Error("恢复失败，当前课表已保留", ex);
        }
    }

    private void OpenPlans(object sender, RoutedEventArgs e) => ShowPlans();

    private void ShowPlans()
    {
        // Plans cannot be edited while an import waits for confirmation.
        if (HasPendingImport)
        {
            Status.Text = "请先确认或取消课程导入，再编辑个人日程。";
            return;
        }
        PeriodsPanel.Visibility = Visibility.Collapsed;
        PlanPanel.Visibility = Visibility.Visible;
        // Navigation stays locked until `Refresh` runs again, as it does in `ClosePlans` and
        // `OpenPeriods`.
        WeekSelect.IsEnabled = PreviousButton.IsEnabled = NextButton.IsEnabled = false;
        PlanList.ItemsSource = table.PersonalPlans;
        if (table.PersonalPlans.Count > 0)
        {
            // Selecting the first plan fills the form through `SelectPlan`; with no plans,
            // `ResetPlan` shows a blank form.
            PlanList.SelectedIndex = 0;
            return;
        }
        ResetPlan();
    }

    private void ClosePlans(object sender, RoutedEventArgs e)
    {
        PlanPanel.Visibility = Visibility.Collapsed;
        // `Refresh` runs with the plan panel closed and so turns week navigation back on.
        Refresh();
    }

    private void NewPlan(object sender, RoutedEventArgs e)
    {
        // Clearing the selection first keeps `SelectPlan` from reloading an old plan over the
        // blank form.
        PlanList.SelectedIndex = -1;
        ResetPlan();
    }

    private void ResetPlan()
    {
        // Every field is set with checks held off, then `UpdatePlanConflict` runs once. The fresh
        // Id makes the next save add a new plan.
        editingPlan = true;
        editingPlanId = Guid.NewGuid().ToString("N");
        PlanTitle.Text = "";
        PlanLocation.Text = "";
        PlanDay.SelectedIndex = 0;
        PlanStart.Text = "12:00";
        PlanEnd.Text = "13:00";
        PlanRepeat.SelectedIndex = 0;
        PlanWeeks.Text = "";
        DeletePlanButton.IsEnabled = false;
        editingPlan = false;
        UpdatePlanConflict();
    }

    private void SelectPlan(object sender, SelectionChangedEventArgs e)
    {
        if (PlanList.SelectedItem is not CourseSession plan) return;
        editingPlan = true;
        editingPlanId = plan.Id;
        PlanTitle.Text = plan.Title;
        PlanLocation.Text = plan.Location;
        PlanDay.SelectedIndex = plan.Day - 1;
        PlanStart.Text = Clock(plan.Start);
        PlanEnd.Text = Clock(plan.End);
        // Repeat mode 0 means the weeks equal the viewed week, 1 means every week, and 2 means
        // custom. For example, weeks "5" gives mode 0 while viewing week 5 but mode 2 with text
        // "5" while viewing week 6.
        PlanRepeat.SelectedIndex = plan.Weeks == table.SelectedWeek.ToString() ? 0 : plan.Weeks == "每周" ? 1 : 2;
        PlanWeeks.Text = plan.Weeks;
        DeletePlanButton.IsEnabled = true;
        editingPlan = false;
        UpdatePlanConflict();
    }

    private void PlanChanged(object sender, RoutedEventArgs e)
    {
        // The null check covers the summary control not being set yet when the handler first
        // fires.
        if (!editingPlan && PlanConflictSummary is not null)
            UpdatePlanConflict();
    }

    private static int ReadClock(string value)
    {
        // NFKC normalization turns full-width digits and colons into ASCII. For example, "０９：３０"
        // becomes "09:30", which gives 570.
        string[] parts = value.Normalize(NormalizationForm.FormKC).Trim().Split(':');
        // "24:00" is accepted as 1440, but any other hour-24 time, such as 24:30, is rejected.
        if (parts.Length != 2 || !int.TryParse(parts[0], out int hour) || !int.TryParse(parts[1], out int minute)
            || hour < 0 || hour > 24 || minute < 0 || minute > 59 || hour == 24 && minute != 0)
            throw new InvalidDataException("请输入有效的 24 小时时间，例如 09:30。");
        return hour * 60 + minute;
    }

    private CourseSession ReadPlan()
    {
        if (string.IsNullOrWhiteSpace(PlanTitle.Text))
            throw new InvalidDataException("请填写日程名称。选择星期、起止时间和发生周次后，即可检查课程冲突。");
        // Mode 0 stores the viewed week's number, mode 1 the every-week marker, and any other mode
        // the trimmed custom text.
        string weeks = PlanRepeat.SelectedIndex switch
        {
            0 => table.SelectedWeek.ToString(),
            1 => "每周",
            _ => PlanWeeks.Text.Trim()
        };
        if (string.IsNullOrEmpty(weeks))
            throw new InvalidDataException("请填写指定周次，例如 3,5 或 1-16(单周)。");
        var parsed = WeekPattern.Parse(weeks);
        // At least one week must fall within the term; custom weeks may not go past it. For
        // example, with 16 weeks, "3,5" is accepted but "15-18" is rejected.
        if (!parsed.Any(w => w <= table.TotalWeeks)
            || PlanRepeat.SelectedIndex == 2 && weeks != "每周" && parsed.Any(w => w > table.TotalWeeks))
            throw new InvalidDataException($"日程周次应在本学期 1–{table.TotalWeeks} 周内。");
        var plan = new CourseSession
        {
            Id = editingPlanId,
            Title = PlanTitle.Text.Trim(),
            Location = PlanLocation.Text.Trim(),
            Day = PlanDay.SelectedIndex + 1,
            Start = ReadClock(PlanStart.Text),
            End = ReadClock(PlanEnd.Text),
            Weeks = weeks
        };
        // The start must be before 24:00 and the end strictly after the start, so equal times are
        // rejected; an end of 24:00 is allowed.
        if (plan.Day < 1 || plan.Day > 7 || plan.Start >= 1440 || plan.End <= plan.Start)
            throw new InvalidDataException("请选择星期，并确保结束时间晚于开始时间。");
        return plan;
    }

    private void UpdatePlanConflict()
    {
        // The week text box is editable only in custom mode.
        PlanWeeks.IsEnabled = PlanRepeat.SelectedIndex == 2;
        try
        {
            CourseSession plan = ReadPlan();
            // Only a valid plan reaches the conflict check. Each conflict lists its shared weeks
            // within the term, sorted.
            List<CourseSession> conflicts = table.ConflictsWith(plan).ToList();
            DateTime? date = table.SemesterStart?.AddDays((table.SelectedWeek - 1) * 7 + plan.Day - 1);
            PlanConflictSummary.Foreground = Brush(conflicts.Count > 0 ? "#9E3441" : "#527565");
            // The week-and-date prefix appears only for "this week only" plans, with the date
            // shown when a term start is set.
            string prefix = PlanRepeat.SelectedIndex != 0
                ? ""
                : $"第 {table.SelectedWeek} 周 {plan.DayLabel}{(date is { } day ? $"（{day:yyyy-MM-dd}）" : "")} · ";
            PlanConflictSummary.Text = prefix + (conflicts.Count == 0
                ? "与本学期课程和其他日程没有时间冲突。"
                : "有时间冲突（仍可保存）：\n" + string.Join("\n", conflicts.Select(c =>
                    $"{c.Title} · {c.Clock} · 共同周次 {string.Join(',', WeekPattern.Parse(c.Weeks).Intersect(WeekPattern.Parse(plan.Weeks)).Where(w => w <= table.TotalWeeks).Order())}")));
            SavePlanButton.IsEnabled = true;
        }
        catch (Exception ex) when (ex is InvalidDataException or FormatException)
        {
            PlanConflictSummary.Foreground = Brush("#687E72");
            PlanConflictSummary.Text = ex.Message;
            SavePlanButton.IsEnabled = false;
        }
    }

    private void SavePlan(object sender, RoutedEventArgs e)
    {
        // The earlier list is kept so a failed save can put it back.
        List<CourseSession> previous = table.PersonalPlans;
        try
        {
            CourseSession plan = ReadPlan();
            // The plan with the same Id is removed and the new one appended, so an edited plan
            // moves to the end of the list.
            table.PersonalPlans = previous.Where(p => p.Id != plan.Id).Append(plan).ToList();
            store.Save(table, false);
            Refresh();
            // The list is rebound because `PersonalPlans` is now a new list object.
            PlanList.ItemsSource = table.PersonalPlans;
            PlanList.SelectedItem = plan;
            Status.Text = "日程已保存，回到课表即可看到。黄色为个人日程，时间冲突会标红。";
        }
        catch (Exception ex)
        {
            table.PersonalPlans = previous;
            Error("日程保存失败", ex);
        }
    }

    private void DeletePlan(object sender, RoutedEventArgs e)
    {
        if (PlanList.SelectedItem is not CourseSession plan) return;
        List<CourseSession> previous = table.PersonalPlans;
        try
        {
            // Plans are removed by Id, and the form then resets to a new, unsaved plan.
            table.PersonalPlans = previous.Where(p => p.Id != plan.Id).ToList();
            store.Save(table, false);
            PlanList.ItemsSource = table.PersonalPlans;
            ResetPlan();
            Refresh();
            Status.Text = "已删除个人日程。";
        }
        catch (Exception ex)
        {
            table.PersonalPlans = previous;
            Error("日程删除失败", ex);
        }
    }

    private void OpenPeriods(object sender, RoutedEventArgs e)
    {
        if (HasPendingImport)
        {
            Status.Text = "请先确认或取消课程导入，再调整作息。";
            return;
        }
        PlanPanel.Visibility = Visibility.Collapsed;
        PeriodsPanel.Visibility = Visibility.Visible;
        // `Refresh` runs after the plan panel closes, which re-enables week navigation.
        Refresh();
        // The rows are written in the same "number,HH:mm,HH:mm" form that `SavePeriods` parses,
        // sorted by number.
        PeriodRows.Text = string.Join(Environment.NewLine, table.ClassPeriods
            .OrderBy(p => p.Number)
            .Select(p => $"{p.Number},{Clock(p.Start)},{Clock(p.End)}"));
    }

    private void ClosePeriods(object sender, RoutedEventArgs e)
    {
        // Closing discards unsaved text, which is rebuilt from `table` on the next open.
        PeriodsPanel.Visibility = Visibility.Collapsed;
    }

    private void SavePeriods(object sender, RoutedEventArgs e)
    {
        List<ClassPeriod> previous = table.ClassPeriods;
        try
        {
            // Blank lines are skipped, full-width commas are accepted, and each row must have
            // exactly three fields; the rows are then sorted by period number.
            List<ClassPeriod> periods = PeriodRows.Text
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(row =>
                {
                    string[] parts = row.Replace('，', ',').Split(',');
                    if (parts.Length != 3 || !int.TryParse(parts[0].Trim(), out int number))
                        throw new InvalidDataException("每行需填写节次,开始,结束，例如 1,08:00,08:45。");
                    return new ClassPeriod { Number = number, Start = ReadClock(parts[1]), End = ReadClock(parts[2]) };
                })
                .OrderBy(p => p.Number)
                .ToList();
            if (periods.Count == 0)
                throw new InvalidDataException("请至少填写一节作息；扩展中的作息也可以随课程发送到挂挂。");
            // Only periods that pass validation are assigned. A throw here or a failed save leaves
            // `previous` in place.
            Timetable.ValidatePeriods(periods);
            table.ClassPeriods = periods;
            store.Save(table, false);
            PeriodsPanel.Visibility = Visibility.Collapsed;
            Refresh();
            Status.Text = $"已保存 {periods.Count} 节作息。";
        }
        catch (Exception ex)
        {
            table.ClassPeriods = previous;
            Error("作息保存失败", ex);
        }
    }

    private void Error(string title, Exception ex)
    {
        // Errors are reported only in the status bar, as the title followed by the exception
        // message.
        Status.Text = title + "：" + ex.Message;
    }
}
