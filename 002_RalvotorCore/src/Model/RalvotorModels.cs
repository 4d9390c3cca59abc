/*
 * Holds the observable state of one task for data binding: its identity, run settings, status,
 * cost, context usage, transcript lines and leftover input. Setting Status or UpdatedAt also
 * raises change notifications for the derived IsBusy, IsRunning and StatusLabel properties. After
 * a culture switch, LanguageChanged must be called to refresh StatusLabel and each transcript
 * line. After transcript edits, TranscriptChanged must be called, since changes to Lines do not
 * notify Tick or OpenQuestion.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralvotor.Core.Model;

public sealed record Widget(string Key, IReadOnlyList<string> Lines, bool Below);

public sealed partial class TaskItem : ObservableObject
{
    public TaskItem(string id, string title, string folder, ModelOption model, ThinkLevel think, RunMode mode)
    {
        Id = id;
        Title = title;
        Folder = folder;
        Model = model;
        Think = think;
        Mode = mode;
        UpdatedAt = DateTimeOffset.Now;
        Statuses = [];
        Widgets = [];
        History = [];
        ContextFiles = [];
        // A task built through this constructor counts as loaded from the start.
        IsLoaded = true;
    }

    public string Id { get; }

    [ObservableProperty]
    public partial string Title { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy), nameof(IsRunning), nameof(StatusLabel))]
    public partial TaskState Status { get; set; }

    [ObservableProperty]
    public partial string Folder { get; set; }

    [ObservableProperty]
    public partial ModelOption Model { get; set; }

    [ObservableProperty]
    public partial ThinkLevel Think { get; set; }

    [ObservableProperty]
    public partial RunMode Mode { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLabel))]
    public partial DateTimeOffset UpdatedAt { get; set; }

    [ObservableProperty]
    public partial DateTimeOffset? RunStarted { get; set; }

    [ObservableProperty]
    public partial string? Activity { get; set; }

    [ObservableProperty]
    public partial double? ContextPercent { get; set; }

    [ObservableProperty]
    public partial double Cost { get; set; }

    [ObservableProperty]
    public partial bool Planning { get; set; }

    [ObservableProperty]
    public partial string? PlanProgress { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<StatusText> Statuses { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<Widget> Widgets { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<string> History { get; set; }

    [ObservableProperty]
    public partial string? SessionFile { get; set; }

    [ObservableProperty]
    public partial string? SessionFolder { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<string>? ContextFiles { get; set; }

    public ObservableCollection<TranscriptLine> Lines { get; } = [];

    public string? LeftoverText { get; set; }

    public List<ImageAttachment> LeftoverImages { get; } = [];

    [ObservableProperty]
    public partial bool IsLoaded { get; set; }

    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    public partial int Tick { get; set; }

    public bool IsBusy => Status is TaskState.Running or TaskState.Waiting;
    public bool IsRunning => Status == TaskState.Running;

    /// <summary>
    /// Computed on every read as the first open line, or null if there is none; bindings see a new
    /// value only when TranscriptChanged raises this property.
    /// </summary>
    public TranscriptLine? OpenQuestion => Lines.FirstOrDefault(line => line.IsOpen);

    public string StatusLabel => Status switch
    {
        TaskState.Running => Localizer.L("进行中", "Working"),
        TaskState.Waiting => Localizer.L("等你确认", "Waiting for you"),
        _ => ActivityLabel()
    };

    /// <summary>
    /// Compares the local date of UpdatedAt with today's local date. An update from today shows its
    /// short time, one from the previous calendar day shows Yesterday, and anything older shows the
    /// month and day in the Localizer culture.
    /// </summary>
    private string ActivityLabel()
    {
        var culture = Localizer.Culture;
        var updated = UpdatedAt.ToLocalTime();
        var today = DateTime.Today;
        if (updated.Date == today)
            return updated.ToString("t", culture);
        if (updated.Date == today.AddDays(-1))
            return Localizer.L("昨天", "Yesterday");
        return updated.ToString(culture.DateTimeFormat.MonthDayPattern, culture);
    }

    public static string TitleFrom(string text)
    {
        // Uses the first line that is not blank. If every line is blank, FirstOrDefault returns
        // null and the whole text is used instead.
        var line = text.Split(['\n', '\r']).FirstOrDefault(line => line.Trim().Length > 0) ?? text;
        var trimmed = line.Trim();
        var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(trimmed);
        var count = 0;
        var end = trimmed.Length;
        while (enumerator.MoveNext())
        {
            // Counts text elements rather than chars, so a surrogate pair or combining sequence is
            // never cut. When the 61st element starts, end takes its index. A 70-element line
            // therefore keeps 60 elements plus an ellipsis, while a line of exactly 60 is returned
            // unchanged.
            if (++count > 60)
            {
                end = enumerator.ElementIndex;
                break;
            }
        }
        return end < trimmed.Length ? trimmed[..end] + "…" : trimmed;
    }

    internal void LanguageChanged()
    {
        OnPropertyChanged(nameof(StatusLabel));
        foreach (var line in Lines)
            line.LanguageChanged();
    }

    internal void TranscriptChanged()
    {
        // Bumping Tick gives bindings a changing value to re-evaluate against after in-place
        // transcript edits.
        Tick++;
        OnPropertyChanged(nameof(OpenQuestion));
    }
}
