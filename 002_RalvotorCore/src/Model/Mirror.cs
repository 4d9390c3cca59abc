/*
 * Keeps UI-side copies of tasks, transcripts, catalog, account, runtime and command list in step
 * with the sidecar's JSON messages. ApplySnapshot rebuilds everything and resets Seq. ApplyPatch
 * accepts only the next sequence number, then routes its ops through ApplyOps, which dispatches to
 * ApplyTask, ApplyLines and SetValue. Newly created tasks wait in pending until a "tasks" op or
 * snapshot places them in Tasks. lineIndex maps each task's line ids to TranscriptLine objects so
 * later upserts edit the same rows. Sync reconciles observable collections by reference, moving
 * existing row objects instead of recreating them.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Ralvotor.Core.Shell;

namespace Ralvotor.Core.Model;

/// <summary>
/// The pi sidecar's mirror inside the UI: apply its snapshots and patches to keep the task list
/// and transcripts identical to pi's. The one place that understands the store's format.
/// </summary>
public sealed partial class Mirror : ObservableObject
{
    /// <summary>A patch either applies or exposes a gap; a gap gets a fresh snapshot.</summary>
    public enum PatchResult { Applied, Gap }

    /// <summary>
    /// Creation is a patch too; tasks shared with the list must not survive a snapshot, so
    /// pending creations stay out of <c>tasks</c> until the list op arrives.
    /// </summary>
    private readonly Dictionary<string, TaskItem> pending = [];
    /// <summary>
    /// Per task id, a map from line id to its TranscriptLine, including lines not yet shown in the
    /// task's Lines; a snapshot empties it and an "order" in a lines op prunes ids it no longer
    /// lists.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, TranscriptLine>> lineIndex = new();

    public ObservableCollection<TaskItem> Tasks { get; } = [];
    public ModelCatalog Catalog { get; } = new();
    public AccountState Account { get; } = new();
    public RuntimeStatus Runtime { get; } = new();

    [ObservableProperty] public partial IReadOnlyList<PiCommand> Commands { get; set; }

    /// <summary>
    /// Starts as an empty list so readers see a non-null value before any "commands" value arrives.
    /// </summary>
    public Mirror() => Commands = [];

    /// <summary>Pi's sequence number; patches continue from here.</summary>
    public int Seq { get; private set; }

    /// <summary>A task reported that it is loaded.</summary>
    public event Action<TaskItem>? Loaded;

    /// <summary>The sidecar sent a remote value.</summary>
    public event Action<JsonElement>? RemoteValue;

    /// <summary>
    /// Searches the visible list first, then pending creations, with a linear scan; a null id
    /// yields null, so callers can pass Json.Str results straight in.
    /// </summary>
    public TaskItem? FindTask(string? id) =>
        id is null ? null : Tasks.FirstOrDefault(task => task.Id == id) ?? pending.GetValueOrDefault(id);

    /// <summary>At front, like pi's own insert.</summary>
    public void Insert(TaskItem task) => Tasks.Insert(0, task);

    /// <summary>
    /// Drops the task from all three places it can live, so a later op with the same id starts over
    /// with a fresh TaskItem; ids not present are simply ignored.
    /// </summary>
    public void Remove(TaskItem task)
    {
        Tasks.Remove(task);
        pending.Remove(task.Id);
        lineIndex.Remove(task.Id);
    }

    public void ApplySnapshot(JsonElement snapshot)
    {
        // Values are applied before any task ops, so the catalog is already loaded when ApplyTask
        // resolves a task's model spec through Catalog.From; absent keys leave the current value
        // untouched.
        if (Json.Field(snapshot, "values") is { } values)
        {
            foreach (var key in new[] { "catalog", "commands", "account", "runtime", "remote" })
            {
                if (Json.Has(values, key, out var value))
                {
                    SetValue(key, value);
                }
            }
        }

        // Emptying the index makes the snapshot's lines ops build fresh TranscriptLine objects;
        // because Sync matches by reference, rows from before the snapshot are replaced rather
        // than reused.
        lineIndex.Clear();
        var order = new List<string>();
        foreach (var entry in Json.Items(snapshot, "tasks"))
        {
            var ops = Json.Field(entry, "ops");
            if (ops is { } value)
            {
                ApplyOps(value, initial: true);
            }

            // An entry without an id still has its ops applied, but it is never put into the
            // order, so any task it created stays pending and is dropped when pending is cleared
            // below.
            var id = Json.Str(entry, "id");
            if (id is null)
            {
                continue;
            }
            order.Add(id);

            // A snapshot entry without lines leaves the task's transcript empty.
            if (!(ops is { } op && Json.Items(op).Any(each => Json.Str(each, "op") == "lines")))
            {
                // Lines were never resent for this task, so any transcript left from before the
                // snapshot is cleared and the view is told.
                var existing = FindTask(id);
                if (existing is { Lines.Count: > 0 })
                {
                    existing.Lines.Clear();
                    existing.TranscriptChanged();
                }
            }
        }

        // Tasks and pending creations merged by id; if an id appears twice, GroupBy keeps the
        // Tasks copy because it comes first.
        var known = Tasks.Concat(pending.Values)
            .GroupBy(task => task.Id)
            .ToDictionary(group => group.Key, group => group.First());
        // Ids in the snapshot order that match no known task are skipped, and any task not named
        // in the order leaves Tasks.
        Sync(Tasks, new ReadOnlyCollection<TaskItem>([.. order.Select(id => known.GetValueOrDefault(id)).OfType<TaskItem>()]));
        // Creations the snapshot did not list are discarded; those it listed now live in Tasks.
        pending.Clear();
        // A snapshot without a seq resets it to 0, so the next numbered patch must carry seq 1.
        Seq = Json.Int(snapshot, "seq") ?? 0;
    }

    /// <summary>Returns <see cref="PatchResult.Gap"/> when a snapshot is needed.</summary>
    public PatchResult ApplyPatch(JsonElement patch)
    {
        // Patches without a seq skip the check and leave Seq unchanged. Example: with Seq 41, seq
        // 42 applies and sets Seq to 42, while 41 or 44 returns Gap without applying any op and
        // leaves Seq at 41.
        if (Json.Int(patch, "seq") is { } seq)
        {
            if (seq != Seq + 1)
            {
                return PatchResult.Gap;
            }
            Seq = seq;
        }
        if (Json.Field(patch, "ops") is { } ops)
        {
            ApplyOps(ops, initial: false);
        }
        return PatchResult.Applied;
    }

    /// <summary>
    /// Ops run in array order, so a "task" op creating a task can be followed in the same batch by
    /// its "lines" op. Unknown op names and ops whose guard fails, such as lines for an unknown
    /// task, are silently skipped.
    /// </summary>
    public void ApplyOps(JsonElement ops, bool initial)
    {
        foreach (var op in Json.Items(ops))
        {
            switch (Json.Str(op, "op"))
            {
                case "task" when Json.Str(op, "id") is { } id && Json.Field(op, "fields") is { } fields:
                    ApplyTask(id, fields);
                    break;

                case "lines" when FindTask(Json.Str(op, "task")) is { } task:
                    ApplyLines(task, Json.Items(op, "upsert"), Json.Field(op, "order"));
                    break;

                case "tasks":
                    // The order becomes the exact contents of Tasks: pending tasks it names are
                    // moved in and dropped from pending, tasks it omits leave Tasks, and pending
                    // ids it does not name stay pending.
                    var order = Json.Strings(op, "order");
                    var known = Tasks.Concat(pending.Values)
                        .GroupBy(each => each.Id)
                        .ToDictionary(group => group.Key, group => group.First());
                    Sync(Tasks, new ReadOnlyCollection<TaskItem>([.. order.Select(each => known.GetValueOrDefault(each)).OfType<TaskItem>()]));
                    foreach (var id in order)
                    {
                        pending.Remove(id);
                    }
                    break;

                case "removed" when Json.Str(op, "id") is { } id && FindTask(id) is { } task:
                    Remove(task);
                    break;

                case "set" when Json.Str(op, "key") is { } key && Json.Has(op, "value", out var value):
                    SetValue(key, value);
                    break;
            }
        }
    }

    /// <summary>
    /// An unknown id creates a TaskItem from the fields, with fallbacks for missing values, and
    /// parks it in pending. The loop then applies every field, including the ones already passed to
    /// the constructor. For most fields an unusable value keeps the current one. Fields such as
    /// activity, session paths or cost instead reset to null, false or 0.
    /// </summary>
    private void ApplyTask(string id, JsonElement fields)
    {
        var task = FindTask(id);
        if (task is null)
        {
            // The task's model is resolved against the current catalog; a missing or unresolvable
            // spec falls back to the catalog's default option.
            var model = Json.Field(fields, "model") is { } spec ? Catalog.From(spec) : null;
            task = new TaskItem(
                id,
                Json.Str(fields, "title") ?? "",
                Json.Str(fields, "folder") ?? RalvotorPaths.DefaultFolder,
                model ?? Catalog.DefaultOption,
                Kinds.Parse<ThinkLevel>(Json.Str(fields, "think")) ?? ThinkLevel.Medium,
                Kinds.Parse<RunMode>(Json.Str(fields, "mode")) ?? default);
            pending[id] = task;
        }

        foreach (var property in fields.EnumerateObject())
        {
            var value = property.Value;
            switch (property.Name)
            {
                case "title": task.Title = Json.AsString(value) ?? task.Title; break;
                case "status": task.Status = Kinds.Parse<TaskState>(Json.AsString(value)) ?? task.Status; break;
                case "folder": task.Folder = Json.AsString(value) ?? task.Folder; break;
                case "model": task.Model = Catalog.From(value) ?? task.Model; break;
                case "think": task.Think = Kinds.Parse<ThinkLevel>(Json.AsString(value)) ?? task.Think; break;
                case "mode": task.Mode = Kinds.Parse<RunMode>(Json.AsString(value)) ?? task.Mode; break;
                // Only numeric values count, read as Unix epoch milliseconds; the cast to long
                // drops any fractional part.
                case "updatedAt" when Json.AsNumber(value) is { } updated:
                    task.UpdatedAt = DateTimeOffset.FromUnixTimeMilliseconds((long)updated);
                    break;
                // Unlike updatedAt, a non-numeric value here clears the run start to null.
                case "runStarted":
                    task.RunStarted = Json.AsNumber(value) is { } started
                        ? DateTimeOffset.FromUnixTimeMilliseconds((long)started) : null;
                    break;
                case "activity": task.Activity = Json.AsString(value); break;
                case "contextPercent": task.ContextPercent = Json.AsNumber(value); break;
                case "planning": task.Planning = Json.AsBool(value) ?? false; break;
                case "planProgress": task.PlanProgress = Json.AsString(value); break;
                case "statuses":
                    // Status entries lacking either a key or a text are dropped rather than
                    // defaulted.
                    task.Statuses = new ReadOnlyCollection<StatusText>([.. Json.Items(value)
                        .Where(entry => Json.Str(entry, "key") is not null && Json.Str(entry, "text") is not null)
                        .Select(entry => new StatusText(Json.Str(entry, "key")!, Json.Str(entry, "text")!))]);
                    break;
                case "widgets":
                    task.Widgets = new ReadOnlyCollection<Widget>([.. Json.Items(value).Where(entry => Json.Str(entry, "key") is not null)
                        .Select(entry => new Widget(Json.Str(entry, "key")!, Json.Strings(entry, "lines"),
                            Json.Bool(entry, "below") ?? false))]);
                    break;
                case "history": task.History = new ReadOnlyCollection<string>([.. Json.Items(value).Select(Json.AsString).OfType<string>()]); break;
                case "sessionFile": task.SessionFile = Json.AsString(value); break;
                case "sessionFolder": task.SessionFolder = Json.AsString(value); break;
                case "cost": task.Cost = Json.AsNumber(value) ?? 0; break;
                case "contextFiles": task.ContextFiles = new ReadOnlyCollection<string>([.. Json.Items(value).Select(Json.AsString).OfType<string>()]); break;
                case "isLoaded":
                    // A non-boolean value counts as loaded. Loaded fires every time the field
                    // arrives as true, even if the task was already loaded.
                    task.IsLoaded = Json.AsBool(value) ?? true;
                    if (task.IsLoaded) Loaded?.Invoke(task);
                    break;
                case "isLoading": task.IsLoading = Json.AsBool(value) ?? false; break;
            }
        }
    }

    /// <summary>
    /// Upserts only touch the per-task index. A line reaches task.Lines only when an "order" lists
    /// it, so a new line sent without an order stays hidden until a later order names it.
    /// TranscriptChanged is raised on every call, order or not.
    /// </summary>
    private void ApplyLines(TaskItem task, IEnumerable<JsonElement> upsert, JsonElement? order)
    {
        if (!lineIndex.TryGetValue(task.Id, out var index))
        {
            index = [];
            lineIndex[task.Id] = index;
        }

        foreach (var entry in upsert)
        {
            if (Json.Str(entry, "id") is not { } id)
            {
                continue;
            }
            // An unknown id, or "full": true, creates a new line object. With "full", the old row
            // in Lines is replaced by reference the next time an order is synced. Apply then
            // processes every property again, including text.
            if (!index.TryGetValue(id, out var line) || Json.Bool(entry, "full") is true)
            {
                line = new TranscriptLine(Kinds.Parse<LineKind>(Json.Str(entry, "kind")) ?? LineKind.Note,
                    Json.Str(entry, "text") ?? "", id);
                index[id] = line;
            }
            Apply(entry, line);
        }

        if (order is { } ids)
        {
            // Non-string ids are ignored, and ids not in the index are skipped when building the
            // new Lines.
            var keep = Json.Items(ids).Select(Json.AsString).OfType<string>().ToList();
            Sync(task.Lines, new ReadOnlyCollection<TranscriptLine>([.. keep.Select(id => index.GetValueOrDefault(id)).OfType<TranscriptLine>()]));
            var kept = keep.ToHashSet();
            // Materialised before removing so the index is not changed while its keys are being
            // enumerated.
            foreach (var gone in index.Keys.Where(id => !kept.Contains(id)).ToList())
            {
                index.Remove(gone);
            }
        }
        task.TranscriptChanged();
    }

    /// <summary>
    /// Properties are applied in JSON order. Plain keys replace a value, while the "...Append" keys
    /// concatenate onto the current text, so {"text":"ab","textAppend":"c"} gives "abc". An append
    /// that is not a string adds nothing.
    /// </summary>
    private static void Apply(JsonElement entry, TranscriptLine line)
    {
        foreach (var property in entry.EnumerateObject())
        {
            var value = property.Value;
            switch (property.Name)
            {
                case "text": line.Text = Json.AsString(value) ?? ""; break;
                case "textAppend": line.Text += Json.AsString(value); break;
                case "hint": line.Hint = Json.AsString(value) ?? ""; break;
                case "hintAppend": line.Hint += Json.AsString(value); break;
                case "detail": line.Detail = Json.AsString(value) ?? ""; break;
                case "detailAppend": line.Detail += Json.AsString(value); break;
                case "isRunning": line.IsRunning = Json.AsBool(value) ?? false; break;
                case "isExpanded": line.IsExpanded = Json.AsBool(value) ?? false; break;
                case "failed": line.Failed = Json.AsBool(value) ?? false; break;
                case "queued": line.Queued = Json.AsBool(value) ?? false; break;
                case "later": line.Later = Json.AsBool(value) ?? false; break;
                case "answered": line.Answered = Json.AsBool(value); break;
                case "url": line.Url = Json.AsString(value); break;
                case "images": line.Images = Images(value); break;
                case "entryID": line.EntryId = Json.AsString(value); break;
                case "isDiff": line.IsDiff = Json.AsBool(value) ?? false; break;
                case "fullDetail": line.FullDetail = Json.AsString(value); break;
                case "tone": line.Tone = Kinds.Parse<Tone>(Json.AsString(value)) ?? default; break;
                case "accountLink": line.AccountLink = Json.AsString(value); break;
                case "question":
                    // A non-object clears the question. An object updates the existing Question in
                    // place, so anything holding it sees the change. All five of its fields are
                    // overwritten, and missing ones become null or false.
                    if (value.ValueKind != JsonValueKind.Object)
                    {
                        line.Question = null;
                    }
                    else
                    {
                        var question = line.Question ?? new Question();
                        question.Options = Json.Strings(value, "options");
                        question.TakesText = Json.Bool(value, "takesText") ?? false;
                        question.Prefill = Json.Str(value, "prefill");
                        question.Deadline = Json.Time(value, "deadline");
                        question.Answer = Json.Str(value, "answer");
                        line.Question = question;
                        line.QuestionChanged();
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Attachments without a file are dropped; the source stays null when absent.
    /// </summary>
    public static IReadOnlyList<ImageAttachment> Images(JsonElement value) =>
        new ReadOnlyCollection<ImageAttachment>([.. Json.Items(value).Where(image => Json.Str(image, "file") is not null)
            .Select(image => new ImageAttachment(Json.Str(image, "file")!, Json.Str(image, "source")))]);

    /// <summary>
    /// Unknown keys are ignored. Catalog, account, runtime and remote values are used only when
    /// they are JSON objects. Command entries lacking a name or source are dropped, and a missing
    /// note becomes empty.
    /// </summary>
    private void SetValue(string key, JsonElement value)
    {
        switch (key)
        {
            case "commands":
                Commands = new ReadOnlyCollection<PiCommand>([.. Json.Items(value)
                    .Where(entry => Json.Str(entry, "name") is not null && Json.Str(entry, "source") is not null)
                    .Select(entry => new PiCommand(Json.Str(entry, "name")!, Json.Str(entry, "note") ?? "", Json.Str(entry, "source")!))]);
                break;
            case "catalog" when value.ValueKind == JsonValueKind.Object:
                Catalog.Take(value);
                break;
            case "account" when value.ValueKind == JsonValueKind.Object:
                Account.Take(value);
                break;
            case "runtime" when value.ValueKind == JsonValueKind.Object:
                Runtime.Take(value);
                break;
            case "remote" when value.ValueKind == JsonValueKind.Object:
                RemoteValue?.Invoke(value);
                break;
        }
    }

    /// <summary>
    /// Only visible tasks are told; creations still waiting in pending are not.
    /// </summary>
    public void LanguageChanged()
    {
        foreach (var task in Tasks)
        {
            task.LanguageChanged();
        }
    }

    /// <summary>
    /// Only appends when the target starts with the current items; otherwise the collection is
    /// reordered without rebuilding the rows themselves, so their identity survives.
    /// </summary>
    public static void Sync<T>(ObservableCollection<T> list, IReadOnlyList<T> target)
        where T : class
    {
        // Fast path when the current items are an exact prefix of the target: [A,B] against
        // [A,B,C] just appends C. Otherwise items not in the target are removed, then each target
        // position either moves a later match forward or inserts. For example, [A,B,C] against
        // [C,A] removes B to give [A,C], then moves C to the front.
        if (list.Count <= target.Count && Enumerable.Range(0, list.Count).All(i => ReferenceEquals(list[i], target[i])))
        {
            for (var i = list.Count; i < target.Count; i++)
            {
                list.Add(target[i]);
            }
            return;
        }

        // Uses reference identity, so an object that is equal but distinct counts as a different
        // row; this also means ModelOption's Id-based equality would not apply here.
        var desired = new HashSet<T>(target, ReferenceEqualityComparer.Instance);
        for (var i = list.Count - 1; i >= 0; i--)
        {
            if (!desired.Contains(list[i]))
            {
                list.RemoveAt(i);
            }
        }
        for (var i = 0; i < target.Count; i++)
        {
            if (i >= list.Count || !ReferenceEquals(list[i], target[i]))
            {
                var existing = -1;
                for (var j = i + 1; j < list.Count; j++)
                {
                    if (ReferenceEquals(list[j], target[i]))
                    {
                        existing = j;
                        break;
                    }
                }
                if (existing >= 0)
                {
                    list.Move(existing, i);
                }
                else
                {
                    list.Insert(i, target[i]);
                }
            }
        }
    }
}
