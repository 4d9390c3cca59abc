/*
 * Adapts one tab's TabState to the input bar's IInputHost contract. Model, thinking, mode, folder
 * and plan are read through the tab's projections, so they show the selected task's values or the
 * tab's draft when no task exists yet. Setters and Send also go through the tab, for the same
 * reason. Operations on an existing conversation, such as compacting, renaming, branching and
 * answering, go straight to App.Kernel. Those that act on the tab's own task do nothing when none
 * is selected. Branch and Duplicate hand the kernel Show, so a conversation they produce opens
 * against this tab.
 */
using Ralvotor.App.ViewModels;
using Ralvotor.Core;
using Ralvotor.Core.Input;
using Ralvotor.Core.Model;
using Microsoft.UI;
using Microsoft.Windows.Storage.Pickers;

namespace Ralvotor.App.Views.InputParts;

/// <summary>
/// The input surface's view of ONE tab. Stateless bar, current tab context.
/// <para>
/// The bar is told which conversation it is showing and reads and writes
/// everything through that tab's <see cref="TabState"/>, so the text and
/// images being composed stay with the tab when the user switches away.
/// </para>
/// </summary>
internal sealed class TabInputHost : IInputHost
{
    private readonly TabState tab;
    /// <summary>
    /// Called each time a picker is about to open; when it returns null, ChooseFolder shows no
    /// picker and changes nothing.
    /// </summary>
    private readonly Func<WindowId?> findWindow;

    public TabInputHost(TabState state, Func<WindowId?> window)
    { tab = state; findWindow = window; }

    public TabState State => tab;

    public TaskItem Task => tab.SelectedTask;
    public ModelOption Model => tab.Model;
    public ThinkLevel Think => tab.Think;
    public RunMode Mode => tab.Mode;
    public string Folder => tab.Folder;
    public bool PlanFirst => tab.PlanFirst;
    public IReadOnlyList<ModelOption> Models => App.Kernel.Mirror.Catalog.Options;
    public IReadOnlyList<PiCommand> PiCommands => App.Kernel.Mirror.Commands;
    public IList<ImageAttachment> Attachments { get => tab.Attachments; }
    public bool RemembersInput => !App.NeedsSignIn;

    public bool Send(string text, bool later, IReadOnlyList<ImageAttachment> images)
        => tab.Send(text, later, images);

    public void SetModel(ModelOption model) => tab.SetModel(model);
    public void SetThink(ThinkLevel level) => tab.SetThink(level);
    public void SetMode(RunMode mode) => tab.SetMode(mode);
    public void TogglePlan() => tab.TogglePlan();

    public async void ChooseFolder()
    {
        // A busy task keeps its folder, and the refusal is reported through Note instead of
        // opening the picker.
        if (tab.SelectedTask is { IsBusy: true })
        { Note(Loc.L("等这件事做完再换工作文件夹", "Wait until this is done to change the working folder")); return; }
        WindowId? owner = findWindow();
        if (owner is null) return;
        try
        {
            var picker = new FolderPicker(owner.Value) { CommitButtonText = Loc.L("在这里干活", "Work here") };
            if (System.IO.Directory.Exists(tab.Folder)) picker.SuggestedFolder = tab.Folder;
            var path = (await picker.PickSingleFolderAsync())?.Path;
            // A cancelled picker gives no path, which leaves the folder as it was.
            if (string.IsNullOrEmpty(path)) return;
            tab.SetFolder(path);
            // FolderLabel is read after SetFolder, so the message names the new folder rather than
            // the old one.
            Note(Loc.L($"工作文件夹换成了 {tab.FolderLabel}", $"Working folder changed to {tab.FolderLabel}"));
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or ArgumentException or InvalidOperationException)
        { Log.Write($"input: the folder picker failed: {ex.Message}"); }
    }

    public void Compact(string focus) { if (tab.SelectedTask is { } t) App.Kernel.Compact(t, focus); }
    public void ShowSession() { if (tab.SelectedTask is { } t) App.Kernel.Report(t); }
    public void Rename(TaskItem task, string name) => App.Kernel.Rename(task, name);
    /// <summary>
    /// Notes reach the kernel only for a selected task. On a fresh tab with no task, they are
    /// dropped, including the refusal and folder-change messages from ChooseFolder.
    /// </summary>
    public void Note(string text) { if (tab.SelectedTask is { } t) App.Kernel.Note(t, text); }

    public void Branch(TaskItem task, TranscriptLine line)
        => App.Kernel.Branch(task, line, Show);

    public void Duplicate(TaskItem task) => App.Kernel.Duplicate(task, Show);
    public void Export(TaskItem task) => App.Kernel.Export(task);

    public void CopyLastReply(TaskItem task) => App.Current.CopyLastReply(task);

    /// <summary>
    /// The call is forwarded only when a specific line is being answered or the task has an open
    /// question, so an approval with nothing pending never reaches the kernel.
    /// </summary>
    public void Answer(TaskItem task, bool ok, TranscriptLine? line = null)
    { if (line is not null || task.OpenQuestion is not null) App.Kernel.Answer(task, ok, line); }

    public void Stop() => tab.Stop();
    public void TakeBack()
    { if (tab.SelectedTask is { } t) App.Kernel.TakeBack(t); }

    /// <summary>A freshly made conversation comes into view where the user made it.</summary>
    private void Show(TaskItem task) => App.Current.ShowMade(task, tab);
}
