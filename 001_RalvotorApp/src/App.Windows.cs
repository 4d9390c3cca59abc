using Ralvotor.Core;
using Ralvotor.App.ViewModels;
using Ralvotor.Core.Model;
using Ralvotor.Core.Shell;
using Ralvotor.App.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Dispatching;
using Windows.Graphics;
using Ralvotor.Core.Kernel;
using System.Text.Json.Nodes;

using Microsoft.UI.Windowing;

namespace Ralvotor.App;

/// <summary>
/// The windows themselves: opening them, keeping track of what tasks each one shows, bringing
/// one forward, and a whole window moving to another - the shell's own knowledge about which
/// window holds which task.
/// </summary>
public partial class App
{
    /// <summary>Opens another window, optionally starting at a task (its first tab), and
    /// remembers the layout like any other window creation does. The window opened minimized
    /// at start goes through <see cref="Opened"/> directly.</summary>
    public MainWindow OpenWindow(TaskItem? task = null, MainWindow? from = null)
        => Opened(new MainWindow(task, from));

    /// <summary>A window with a tab moved in, rather than a fresh one: what a tab dragged out
    /// into its own window opens.</summary>
    public MainWindow OpenWindow(TabState moved, MainWindow from)
        => Opened(new MainWindow(moved, from));

    /// <summary>A window with its tabs already restored from the saved layout (`RestoreLayout`):
    /// opening one is, apart from where its tabs come from, the same as
    /// <see cref="OpenWindow(TaskItem?, MainWindow?)"/> - the same place where its close and its
    /// questions are wired.</summary>
    private MainWindow OpenWindow(WindowToOpen restored) => Opened(new MainWindow(restored));

    /// <summary>Wires a window into the rest of the app: it announces a change of tabs and
    /// of the current task, and is forgotten when it is closed - also while quitting.</summary>
    /// <param name="minimized">Shows the window minimized instead of activating it (Ralvotor
    /// started at sign-in).</param>
    private MainWindow Opened(MainWindow window, bool minimized = false)
    {
        // The window is added to the list before it is shown, so that anything its activation sets
        // off can already find it.
        windows.Add(window);
        windowOpened = true;
        Views.Preferences.AppPreferences.Track(window);
        // Handles both a normal close and a close while quitting; only a normal close records the
        // window's tabs for reopening.
        window.Closed += (_, _) =>
        {
            // A window closing takes its tabs with it: unless it was the last one, its tasks
            // are remembered for reopening (with `App.ReopenClosedTab`).
            if (!quitting && windows.Count > 1)
                foreach (var state in window.TabStates) NoteTabClosed(state.SelectedTask);
            windows.Remove(window);

            // Cleared here so that later lookups fall back to another window.
            if (ReferenceEquals(LastActive, window)) LastActive = null; // do not hold on to a gone MainWindow
            TabsChanged?.Invoke();
            // Saving with no windows left would write an empty layout; Quit saves before it closes
            // the last ones.
            if (windows.Count > 0) SaveLayout();
            // Runs after the window is removed, so the count it checks no longer includes this
            // window.
            EndIfDone();
        };
        if (minimized) window.ShowMinimized();
        else window.Activate();
        // A new window counts as a change of tabs: its tabs are saved and its busy dot is shown.
        NoteTabsChanged();
        return window;
    }

    /// <summary>Hands text (and images) given back for a task to the inbox of the first tab
    /// that shows that task, if any (see `Core/Shell/Leftovers.cs`).</summary>
    internal void GiveBack(TaskItem? task, string text, IReadOnlyList<ImageAttachment> images)
    {
        // A task with no tab showing it passes a null inbox on to the router.
        Leftovers.Route(task, text, images,
            windows.SelectMany(window => window.TabStates).FirstOrDefault(tab => ReferenceEquals(tab.SelectedTask, task)!)?.Inbox);
    }
}
