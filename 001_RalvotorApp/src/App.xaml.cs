using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using Ralvotor.App.Services;
using Ralvotor.App.ViewModels;
using Ralvotor.App.Views.Phone;
using Ralvotor.App.Views.Preferences;
using Ralvotor.Core;
using Ralvotor.Core.Kernel;
using Ralvotor.Core.Model;
using Ralvotor.Core.Preferences;
using Ralvotor.Core.Remote;
using Ralvotor.Core.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Ralvotor.App;

/// <summary>
/// The shell application. Launching it starts the kernel, which runs in this same process,
/// and opens the first window. The app owns every window and the flow between them; the
/// kernel itself is shared, since tasks really are app-wide.
/// </summary>
public partial class App : Application
{
    private static readonly string? BuiltGateway = typeof(App).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(each => each.Key == "RalvotorGateway")?.Value;

    /// <summary>The kernel every window talks to. Public so the settings window can host the
    /// pages that drive it; set once at launch.</summary>
    public static KernelLink? Kernel { get; private set; }

    public static new App Current => (App)Application.Current;

    public static string Version { get; } = AppVersion.Current;

    /// <summary>Milliseconds since this process started; the launch line in the log says it.</summary>
    public static double SinceStart =>
        (System.DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds;

    private readonly List<MainWindow> windows = [];
    public IReadOnlyList<MainWindow> Windows => windows;

    // The notification area icon.
    private TrayIcon? tray;

    // The taskbar buttons' badge: how many tasks wait, and whether a window's tasks run.
    private TaskbarBadge? badge;

    // The tasks this shell has hung its watchers on (below); pruned to the tasks that are
    // still around, so that the set does not grow with every task this session ever made.
    private readonly HashSet<TaskItem> watchedTasks = [];

    // The last status each task had, so a change is recognised as a change.
    private readonly Dictionary<TaskItem, TaskState> lastStatus = [];

    // Which waiting tasks are due a notice, and the tasks of recently closed tabs.
    private readonly WaitingNotices waitingNotices = new();
    private readonly ClosedTabs closedTabs = new();
    private bool quitting;

    /// <summary>Windows of the app other than a `MainWindow` (the settings window, in practice):
    /// while one is open, Ralvotor does not end.</summary>
    private readonly List<Window> otherWindows = [];

    // The task whose notice is up; clicking the notice brings that one forward, so that
    // "5 tasks waiting" (which does not name one task) cannot bring the wrong one forward.
    private TaskItem? noticeTask;

    // The notice that Ralvotor stays in the notification area is shown once per session.
    private bool backgroundNoticeShown;

    // The phone's remote control asks to pair through these prompts (`Views/Phone/PairPrompts.cs`).
    private PairPrompts? pairPrompts;

    /// <summary>The pair prompts that are up now (`Views/Phone/PairPrompts.cs`).</summary>
    internal IReadOnlyList<Views.Phone.PairPromptWindow> PairPromptsShown => pairPrompts?.Shown ?? [];

    // Whether any window has been opened yet; until then nothing ends the app.
    private bool windowOpened;

    // Whether the layout may be saved yet: not while the saved one is still being restored.
    private readonly LayoutKeeping keeping = new();

    public App()
    {
        RequestedTheme = RalvotorLook.AtLaunch() == Look.Light ? ApplicationTheme.Light : ApplicationTheme.Dark;
        InitializeComponent();
        UnhandledException += UiErrors.Caught;
    }

    /// <summary>
    /// Opens the settings window, at a page (and an anchor on it) if given.
    /// </summary>
    public void OpenSettings(string? page = null, string? anchor = null)
    {
        Log.Write($"app: settings asked for ({page ?? "last page"}{(anchor == null ? "" : $", {anchor}")})");
        SettingsWindow.Open(page, anchor);
    }

    /// <summary>Whether this build talks to a gateway, and so has a sign-in.</summary>
    public static bool UsesGateway => Gateway != null;

    /// <summary>Where the bundled resources are that the kernel reads (see
    /// `KernelLink.InitParams`); empty when there are none.</summary>
    public static string ResourcesFolder => BundledResources;

    /// <summary>Whether this build offers the remote control from the phone.</summary>
    public static bool OffersPhone { get; } = BuiltPhone;

    private static bool BuiltPhone =>
        typeof(App).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(each => each.Key == "RalvotorPhone")?.Value == "true";

    public static bool NeedsSignIn => Gateway != null && !Kernel!.Mirror.Account.IsSignedIn;

    public static bool IsDebug
    {
        get
        {
#if DEBUG
            return true;
#else
            return false;
#endif
        }
    }

    private static string? Gateway
    {
        get
        {
            if (!IsDebug) return BuiltGateway;
            string? url = Environment.GetEnvironmentVariable("RALVOTOR_GATEWAY_URL");
            return string.IsNullOrEmpty(url) ? null : url;
        }
    }

    private static string BundledResources
    {
        get
        {
            string bundled = Path.Combine(AppContext.BaseDirectory, "resources");
            if (File.Exists(Path.Combine(bundled, "ModelCatalog.json"))) return bundled;
            if (IsDebug && Environment.GetEnvironmentVariable("RALVOTOR_RESOURCES") is { Length: > 0 } dev) return dev;
            return "";
        }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Log.Open(Path.Combine(RalvotorPaths.Logs, "ralvotor.log"));
        Log.Write($"launch: Ralvotor {Version} ({(IsDebug ? "debug" : "release")}), {SinceStart:0} ms after the process started");
        var dispatcher = DispatcherQueue.GetForCurrentThread();
        Kernel = new KernelLink(new WindowsHost(), action => dispatcher.TryEnqueue(() => UiErrors.Guarded(action)));
        Kernel.ShownTasks = () => windows.SelectMany(window => window.ShownTasks);
        Kernel.GiveBack += GiveBack;
        Kernel.EditorText += (task, text) => GiveBack(task, text, []);
        Kernel.OpenRequested += Services.Shell.OpenWebPage;
        AppPreferences.Launching(Kernel);
        StartRemote(dispatcher);
        Kernel.StartAsync(KernelLink.InitParams("win/" + Version, Environment.MachineName, Gateway, IsDebug, BundledResources, OffersPhone));
        StartShell(dispatcher);
        ForegroundGuard.Watch(Kernel.Mirror.Runtime, dispatcher);
        Updater.Start(dispatcher);
        SystemDisplay.EnsureStarted();
        RalvotorLook.Start();
        Opened(new MainWindow((TaskItem?)null, null), StartupEntry.StartedAtSignIn(Environment.GetCommandLineArgs()));
    }

    private void StartRemote(DispatcherQueue dispatcher)
    {
        var remote = Kernel!.Remote;
        remote.Offered = OffersPhone;
        Log.Write("phone: remote control from the phone is " + (OffersPhone ? "offered" : "not offered in this build"));
        if (!OffersPhone) return;
        remote.UseSettings();
        var presence = new SystemPresence();
        remote.Presence = presence;
        remote.Power = new SystemPower(dispatcher);
        remote.Network = new SystemNetwork(dispatcher);
        remote.Ticker = new DispatcherTicker(dispatcher);
        pairPrompts = new PairPrompts(dispatcher, presence);
        remote.Prompts = pairPrompts;
        remote.IsBusy = () => Kernel!.Mirror.Tasks.Any(task => task.IsBusy);
    }

    private static void RemoteTasksChanged() => Kernel!.Remote.UpdateSleep();

    private static void StopRemote() => Kernel!.Remote.Power.AllowSleep();

    public static class SettingsPages
    {
        public const string General = "general";
        public const string Account = "account";
        public const string Usage = "usage";
        public const string Prices = "prices";
        public const string Skills = "skills";
        public const string Phone = "phone";
        public const string About = "about";
    }
}
