using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralvotor.Core.Model;

/// <summary>A picture attached to a line: the file it was read from and where it came from, shown
/// by the file name of its source (or of the file when there is none). Immutable: it is shown, not
/// edited.</summary>
public sealed record ImageAttachment(string File, string? Source)
{
    /// <summary>
    /// Source wins whenever it is non-null, so an empty Source yields an empty name rather than
    /// falling back to File.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Source ?? File);
}

/// <summary>
/// One entry in the conversation log: what someone said or did in a window (AGENTS.md → Transcript
/// lines). A window's activity is a time-ordered sequence of these; the window shows the moving
/// tail of it. One type with a kind, instead of one per line type — they differ only in how they
/// look (and what they do when clicked) and nothing generic needs to know which is which. The
/// kind is immutable; every display property is observable — the text grows while a line runs, the
/// running mark comes and goes, and a question line flips into its answer.
/// </summary>
public sealed partial class TranscriptLine : ObservableObject
{
    public TranscriptLine(LineKind kind, string text, string? id)
    {
        Kind = kind;
        Id = id;
        Text = text;
        // Hint, Detail and Images start empty rather than null so that the Has and Shows
        // properties can read Length and Count without null checks.
        Hint = "";
        Detail = "";
        Images = [];
    }

    /// <summary>Machine-readable identity; null for a narration line.</summary>
    public string? Id { get; }

    /// <summary>The kind of line — decides how a window draws it; immutable.</summary>
    public LineKind Kind { get; }

    /// <summary>
    /// Text carries no dependent notifications because nothing derived here reads it.
    /// </summary>
    [ObservableProperty] public partial string Text { get; set; }

    /// <summary>One line saying what this step amounted to, for the log to show beside it - the
    /// change that took, or what was found out. Shown only while there is no detail.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasHint), nameof(ShowsHint))]
    public partial string Hint { get; set; }

    /// <summary>What the step printed — its first few lines show below the hint
    /// (<see cref="DetailPreview"/>).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDetail), nameof(DetailPreview), nameof(ShowsHint))]
    public partial string Detail { get; set; }

    /// <summary>
    /// IsRunning and IsExpanded are independent of the derived properties; nothing here recomputes
    /// when they change.
    /// </summary>
    [ObservableProperty] public partial bool IsRunning { get; set; }
    [ObservableProperty] public partial bool IsExpanded { get; set; }

    /// <summary>True when the step (or the whole attempt this line is from) failed — the log marks
    /// it red.</summary>
    [ObservableProperty] public partial bool Failed { get; set; }

    /// <summary>This step is held and goes in after the current step (<see cref="QueuedNote"/>).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(QueuedNote))] public partial bool Queued { get; set; }

    /// <summary>Held until everything else is done rather than only the current step
    /// (<see cref="QueuedNote"/>).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(QueuedNote))] public partial bool Later { get; set; }

    /// <summary>A question put to the user: true = confirm, false = deny, null = still waiting.
    /// While null the line is open and the user answers with Yes / No / Cancel, which write it here.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAnswered), nameof(IsOpen),
        nameof(AnswerText), nameof(ShowsYesNo), nameof(ShowsChoices), nameof(ShowsTextHint))]
    public partial bool? Answered { get; set; }

    /// <summary>The page the agent pointed at instead of printing the resource inline — shown as a
    /// link underneath the detail. Null when there is nothing to link.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCutShort))] public partial string? Url { get; set; }

    /// <summary>Pictures this line carries. Items are never added, removed or replaced; the whole
    /// collection is swapped instead, which is the one shape the bindings were told about.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasImages))]
    public partial IReadOnlyList<ImageAttachment> Images { get; set; }

    /// <summary>The agent's own id for this step, so that steps running at the same time can be
    /// told apart; null when there is none.</summary>
    [ObservableProperty] public partial string? EntryId { get; set; }

    /// <summary>Marks the line in the log as a diff.</summary>
    [ObservableProperty] public partial bool IsDiff { get; set; }

    /// <summary>The whole text of a cut-down line, for showing it when the line is opened. Null when
    /// there is nothing more to open.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCutShort))] public partial string? FullDetail { get; set; }

    /// <summary>The question this line puts to the user — its options, whether it takes text, and
    /// the answer given; null while nothing has been asked. Setting it ties the question to this line.</summary>
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(AnswerText), nameof(ShowsYesNo), nameof(ShowsChoices), nameof(ShowsTextHint))]
    public partial Question? Question { get; set; }

    /// <summary>How the line is marked: a warning or an error gets its marker (<see cref="ToneMark"/>).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ToneMark))] public partial Tone Tone { get; set; }

    /// <summary>A link to the account this line is about; null when there is none.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasAccountLink))]
    public partial string? AccountLink { get; set; }

    /// <summary>
    /// The Has properties are recomputed on every read and are raised through
    /// NotifyPropertyChangedFor on the property they depend on; a new derived property needs the
    /// same link added or the view keeps its stale value.
    /// </summary>
    public bool HasHint => Hint.Length > 0;
    public bool HasDetail => Detail.Length > 0;
    public bool HasImages => Images.Count > 0;
    public bool HasAccountLink => AccountLink is not null;
    /// <summary>
    /// Hint and detail never show together; once any detail arrives the hint is hidden, even if the
    /// detail holds only newlines and DetailPreview ends up empty.
    /// </summary>
    public bool ShowsHint => Hint.Length > 0 && Detail.Length == 0;

    /// <summary>True when opening the line would show something it could not say in full: a page to
    /// follow (Url) or the whole text (FullDetail).</summary>
    public bool IsCutShort => Url is not null || FullDetail is not null;

    /// <summary>The first few non-empty lines of <see cref="Detail"/> — all the log shows of a step's
    /// printouts.</summary>
    public string DetailPreview => string.Join('\n',
        Detail.Split('\n').Where(line => line.Length > 0).Take(3));

    /// <summary>One line saying when a held step goes in: after this step, or once everything is
    /// done.</summary>
    public string QueuedNote => Later
        ? Localizer.L("等全部做完后送达", "Goes in when everything is done")
        : Localizer.L("等这一步做完后送达", "Goes in after this step");

    /// <summary>Drawn with the running marker rather than done or failed.</summary>
    public bool IsOpen => Kind == LineKind.Ask && Answered is null;
    /// <summary>A question that has been confirmed or declined.</summary>
    public bool IsAnswered => Answered is not null;

    /// <summary>Still unanswered and the Question gives nothing to choose between or type: a bare
    /// yes or no.</summary>
    public bool ShowsYesNo => Answered is null && (Question is null || (Question.Options.Count == 0 && !Question.TakesText));

    /// <summary>Still unanswered and <see cref="Question"/> offers options to choose from.</summary>
    public bool ShowsChoices => Answered is null && Question?.Options is { Count: > 0 };

    /// <summary>Still unanswered and <see cref="Question"/> is an open question to answer in words:
    /// it takes text and gives no options.</summary>
    public bool ShowsTextHint => Answered is null && Question is { TakesText: true, Options.Count: 0 };

    /// <summary>The answer as the log shows it: a tick with the chosen answer (or Yes) when confirmed,
    /// otherwise a cross with the chosen answer, or No when no question was put and Canceled when one
    /// was.</summary>
    public string AnswerText
    {
        // The result is rebuilt on every read, so it follows the language at the time of reading;
        // LanguageChanged raises the change so bindings ask again.
        get
        {
            // Question.Answer is split by QuestionChoice.Parse and only its first part is shown;
            // when no answer is recorded, choice stays null and the fixed Yes, No or Canceled
            // wording is used instead.
            string? choice = Question?.Answer is { } answer ? QuestionChoice.Parse(answer).Item1 : null;
            // Only true counts as confirmed, so both false and a still-null Answered fall to the
            // cross branch; callers that show the answer are expected to check IsOpen or Answered
            // first.
            return Answered is true
                ? "✓ " + (choice ?? Localizer.L("可以", "Yes"))
                : "✗ " + (choice ?? (Question is null ? Localizer.L("不要", "No") : Localizer.L("取消了", "Canceled")));
        }
    }

    /// <summary>Warning gets a "!" ahead of its text, Error an "✗" — the marker the line otherwise
    /// goes without.</summary>
    public string ToneMark => Tone switch
    {
        Tone.Warning => "! ",
        Tone.Error => "✗ ",
        _ => "",
    };

    /// <summary>The wording that changes with the language — the queued note and the answer — is
    /// refreshed from here.</summary>
    internal void LanguageChanged()
    {
        // Localizer.L picks by the current language at read time, so nothing changes on its own
        // when the language switches; Hint, Detail and Text are not refreshed because they hold
        // ready-made text.
        OnPropertyChanged(nameof(QueuedNote));
        OnPropertyChanged(nameof(AnswerText));
    }

    /// <summary>Refreshes what depends on the current Question's contents after they change in
    /// place.</summary>
    internal void QuestionChanged()
    {
        // Question is not observable from here, so in-place edits to its options, text mode or
        // answer reach the bindings only through this call; replacing the whole Question is
        // already covered by its own notifications.
        OnPropertyChanged(nameof(AnswerText));
        OnPropertyChanged(nameof(ShowsYesNo));
        OnPropertyChanged(nameof(ShowsChoices));
        OnPropertyChanged(nameof(ShowsTextHint));
    }

    /// <summary>Opens or closes the line.</summary>
    public void ToggleExpanded() => IsExpanded = !IsExpanded;

    partial void OnQuestionChanged(Question? value)
    {
        // Setting Question to null leaves the old question's Line pointing here; only a new
        // non-null question is tied back to this line, which is how it can call QuestionChanged.
        if (value is not null)
            value.Line = this;
    }
}
