using Ralvotor.App.Services;
using Ralvotor.App.ViewModels;
using Ralvotor.Core;
using Ralvotor.Core.Kernel;
using Ralvotor.Core.Model;
using Ralvotor.Core.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Ralvotor.App;

/// <summary>
/// Knows which app windows there are.
/// </summary>
public partial class App
{
    /// <summary>
    /// Raised whenever a window opens, closes or changes its tabs; a window closing raises it too,
    /// after the window has left the list.
    /// </summary>
    public event System.Action? TabsChanged;

    // The MainWindow that was last in front.
    public MainWindow? LastActive { get; set; }

    /// <summary>Which of Ralvotor's pages a window shows now (see <see cref="WindowPages"/>).</summary>
    public static WindowPage PageNow => WindowPages.Now(
        Onboarded, UsesGateway, Kernel!.HasBeenReady, Kernel!.Problem != null, Kernel!.Mirror.Account.IsSignedIn);

    /// <summary>Whether the first-start tour has been gone through or dismissed. Stored as
    /// `onboarded` in the settings. A debug launch where the tour is skipped gets treated as
    /// gone through too, so that a dev session does not start with the tour in the way.</summary>
    private static bool Onboarded =>
        Settings.GetBool("onboarded", defaultValue: false) ||
        (IsDebug && Environment.GetEnvironmentVariable("RALVOTOR_SKIP_TOUR") == "1" &&
         Settings.Get("onboarded") == null);

    /// <summary>
    /// Runs during launch, after the kernel has been started and before the first window opens.
    /// </summary>
    private void StartShell(DispatcherQueue dispatcher)
    {
        // Closing the last window must not end Ralvotor: closing a window is not the same thing
        // as quitting the app (the same distinction the tray carries; see
        // `MainWindow.OnClosed`). Quit() below is the real way out.
        DispatcherShutdownMode = DispatcherShutdownMode.OnExplicitShutdown;

        tray = new TrayIcon(dispatcher);
        tray.ShowRequested += ShowRalvotor;
        tray.SettingsRequested += () => OpenSettings();
        tray.QuitRequested += Quit;
        tray.NoticeClicked += NoticeClicked;
        LoginItem.Refresh();

        badge = new TaskbarBadge();

        // Restoring has to wait until the kernel is ready, because saved tabs name tasks by id and
        // only the ready kernel can find them.
        Kernel!.BecameReady += RestoreLayout;
        Kernel.PropertyChanged += (_, args) =>
        {
            // Giving up changes whether Ralvotor has to stay open for its tasks, so the badge, the
            // tray and the end check are worked out again.
            if (args.PropertyName == nameof(KernelLink.HasGivenUp)) TaskStatesChanged();
        };
        Kernel.Mirror.Tasks.CollectionChanged += TasksChanged;
        // Also picks up the tasks that were already there before the collection handler was
        // attached.
        WatchTasks();
        Loc.Changed += TaskStatesChanged;
        Settings.Changed += SettingChanged;

        // The event may come in on a thread other than the UI thread, so the work is queued on the
        // dispatcher.
        SingleInstance.Activated += () => dispatcher.TryEnqueue(() =>
        {
            Log.Write("app: Ralvotor was started again; this one comes forward");
            ShowRalvotor();
        });
    }
}
