using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Ralvotor.Core;
using Ralvotor.Core.Kernel;
using Ralvotor.Core.Model;
using Ralvotor.Core.Preferences;
using Ralvotor.Core.Shell;

namespace Ralvotor.App.ViewModels;

/// <summary>
/// One tab's view of the conversation it owns. Instances are independent and
/// come and go with their tabs; the kernel stays one, above them all. Each tab
/// also owns its own input draft, because a tab keeps its own task and its own
/// unsent text is that task's, not the bar's.
/// </summary>
public sealed partial class TabState : ObservableObject, IDisposable
{
    private readonly KernelLink kernel;

    public TabState(KernelLink kernel, TaskItem? task = null)
    {
        this.kernel = kernel;
        DraftModel  = NewTaskDefaults.Model(kernel.Mirror.Catalog);
        DraftThink  = NewTaskDefaults.Think(kernel.Mirror.Catalog);
        DraftMode   = NewTaskDefaults.Mode;
        DraftFolder = RalvotorPaths.DefaultFolder;
        Loc.Changed += Refresh;
        kernel.Mirror.Catalog.PropertyChanged += CatalogChanged;
        SelectedTask = task;
    }

    [ObservableProperty] public partial TaskItem? SelectedTask { get; set; }

    // Untouched new tasks should follow new conversation defaults as soon as
    // the kernel publishes the catalog. Settings remains the source; these are
    // only the current bar's projection.
    [ObservableProperty] public partial ModelOption DraftModel { get; set; }
    [ObservableProperty] public partial ThinkLevel  DraftThink { get; set; }
    [ObservableProperty] public partial RunMode     DraftMode { get; set; }
    [ObservableProperty] public partial string      DraftFolder { get; set; }
    [ObservableProperty] public partial bool        DraftPlan { get; set; }

    public ObservableCollection<ImageAttachment> Attachments => Inbox.Attachments;

    public TabInbox Inbox { get; } = new();
    public event Action? Sent;

    // ── Projections ───────────────────────────────────────────────────────
    public ModelOption Model   => SelectedTask?.Model ?? DraftModel;
    public ThinkLevel  Think   => SelectedTask?.Think ?? DraftThink;
    public RunMode     Mode    => SelectedTask?.Mode ?? DraftMode;
    public string      Folder  => SelectedTask?.Folder ?? DraftFolder;
    public bool        PlanFirst => SelectedTask?.Planning ?? DraftPlan;
    public bool        IsBusy  => SelectedTask?.IsBusy ?? false;

    public string Header      => SelectedTask is { } t ? (t.IsBusy ? "● " : "") + t.Title : "Ralvotor";
    public string SpokenName  => SelectedTask is null
        ? Loc.L("新任务", "New task")
        : (SelectedTask.IsBusy
            ? Loc.L($"{SelectedTask.Title}，{SelectedTask.StatusLabel}", $"{SelectedTask.Title}, {SelectedTask.StatusLabel.ToLowerInvariant()}")
            : SelectedTask.Title);
    public string Setup       => Loc.L($"{Model.Name} · 思考 {Kinds.Label(Think)} · {Kinds.Label(Mode)}模式", $"{Model.Name} · {Kinds.Label(Think)} thinking · {Kinds.Label(Mode)} mode");
    public string FolderLabel => RalvotorPaths.Label(Folder);

    private void TaskChanged(object? sender, PropertyChangedEventArgs args)
    {
        var name = args.PropertyName;
        // These properties change constantly while a reply streams and none feeds a projection, so
        // they are skipped to avoid refreshing the chrome on every tick.
        if (name is "Tick" or "Lines" or "History" or "UpdatedAt" or "StatusLabel") return;
        Refresh();
    }
    private void CatalogChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only a tab with no conversation yet follows catalog defaults; an existing task keeps its
        // own model and thinking level.
        if (args.PropertyName != nameof(ModelCatalog.DefaultOption) || SelectedTask is not null) return;
        var catalog = kernel.Mirror.Catalog;
        // The draft moves to the new defaults only as DraftFollowing decides from the old and new
        // defaults, so a choice the user made can survive a catalog change.
        Draft = DraftFollowing.AfterNewList(Draft, NewTaskDefaults.Before(catalog), NewTaskDefaults.Now(catalog), catalog);
    }

    /// <summary>
    /// The draft's model and thinking level, which travel together.
    /// </summary>
    public DraftSetup Draft { get => new(DraftModel, DraftThink); set { DraftModel = value.Model; DraftThink = value.Think; } }

    public void ResetDraft()
    {
        DraftModel = NewTaskDefaults.Model(kernel.Mirror.Catalog);
        DraftThink = NewTaskDefaults.Think(kernel.Mirror.Catalog);
        DraftMode  = NewTaskDefaults.Mode;
        DraftFolder = RalvotorPaths.DefaultFolder;
        DraftPlan = false;
    }

    // Also runs when the language changes, so the tab's chrome follows at once.
    private void Refresh()
    { OnPropertyChanged(nameof(Model));  OnPropertyChanged(nameof(Think));
      OnPropertyChanged(nameof(Mode)); OnPropertyChanged(nameof(Folder));
      OnPropertyChanged(nameof(PlanFirst));
      OnPropertyChanged(nameof(IsBusy)); OnPropertyChanged(nameof(Header)); OnPropertyChanged(nameof(SpokenName));
      OnPropertyChanged(nameof(Setup)); OnPropertyChanged(nameof(FolderLabel)); }

    public void Stop()
    { if (SelectedTask is { } t) kernel.Stop(t); }

    /// <summary>
    /// The mode the bar is showing right now. The option applies to the next
    /// message too, so it has to be recorded before the conversation is real.
    /// </summary>
    public void SetMode(RunMode mode)
    {
        if (SelectedTask is { } task) kernel.SetMode(task, mode);
        else DraftMode = mode;
    }

    /// <summary>
    /// A message that has not gone out goes back into the input, with the
    /// images it carried.
    /// </summary>
    public void GiveBack(string text, IReadOnlyList<ImageAttachment> images) => Inbox.GiveBack(text, images);

    public void Attach(ImageAttachment image) => Inbox.Attach(image);

    public bool Send(string prompt, bool later, IReadOnlyList<ImageAttachment> images)
    {
        var text = prompt.Trim();
        // Whitespace-only text with no images is not a message; nothing is created or sent, and
        // false tells the caller to keep the input.
        if ((text.Length == 0 && images.Count == 0) || !kernel.IsReady) return false;
        var task = SelectedTask;
        if (task is null)
        {
            // A prompt that is only an image still needs a title.
            var made = text.Length == 0 ? Loc.L("图片", "Image") : TaskItem.TitleFrom(text);
            // The conversation is created from the draft, so every setting the user chose before
            // the first message carries into it.
            task = kernel.Create(made, DraftFolder, DraftModel, DraftThink, DraftMode, DraftPlan);
            DraftPlan = false;   // spent on this conversation; do not carry into the next
            // Setting SelectedTask also hooks TaskChanged and takes any leftover input through
            // OnSelectedTaskChanged.
            SelectedTask = task; // a new conversation appears where the user made it
        }
        // The send happens after the task is selected so the tab already shows the conversation
        // the message lands in.
        kernel.Send(task, text, later, images);
        Sent?.Invoke();
        return true;
    }

    // Model/think/folder/plan all have two homes: before a task exists, the
    // tab's own draft; after, the task. Collapse the branch here, so the bar
    // and its callers never see which one they are editing.
    public void SetModel(ModelOption model) { if (SelectedTask is { } t) kernel.SetModel(t, model); else { DraftModel = model; DraftThink = model.Nearest(DraftThink); } }
    /// <summary>
    /// The level is snapped against the draft model for the same reason.
    /// </summary>
    public void SetThink(ThinkLevel level) { if (SelectedTask is { } t) kernel.SetThink(t, level); else DraftThink = DraftModel.Nearest(level); }
    public void SetFolder(string folder) { if (SelectedTask is { } t) kernel.SetFolder(t, folder); else DraftFolder = folder; }

    public void TogglePlan() { if (SelectedTask is { } t) kernel.TogglePlan(t); else DraftPlan = !DraftPlan; }

    /// <summary>
    /// Drop this tab's wiring at the moment it leaves the window. Without
    /// this the Loc handler and the TaskItem handler both keep the tab
    /// alive.
    /// </summary>
    public void Dispose()
    {
        Loc.Changed -= Refresh;
        kernel.Mirror.Catalog.PropertyChanged -= CatalogChanged;
        // Only the current task is still hooked; earlier ones were unhooked when the selection
        // moved.
        if (SelectedTask is { } task) task.PropertyChanged -= TaskChanged;
    }

    partial void OnSelectedTaskChanged(TaskItem? oldValue, TaskItem? newValue)
    {
        // Unhooking the old task first keeps a tab from refreshing for a conversation it no longer
        // shows.
        if (oldValue is not null) oldValue.PropertyChanged -= TaskChanged;
        if (newValue is not null)
        {
            newValue.PropertyChanged += TaskChanged;
            // The task arrived without its messages: show it now, hydrate once.
            kernel.LoadIfNeeded(newValue);
            // Input left behind for this task is moved into this tab's inbox when the task
            // arrives.
            Inbox.TakeLeftovers(newValue);
        }
        // Runs on clearing the selection too, so projections fall back to the draft values.
        Refresh();
    }
    partial void OnDraftModelChanged(ModelOption value) => Refresh();
    partial void OnDraftThinkChanged(ThinkLevel value) => Refresh();
    partial void OnDraftModeChanged(RunMode value) => Refresh();
    partial void OnDraftFolderChanged(string value) => Refresh();
    partial void OnDraftPlanChanged(bool value) => Refresh();
}
