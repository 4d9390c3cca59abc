namespace Ralvotor.Core.Updates;

/// <summary>
/// The updater's states and rules, apart from the package that does the work: a check finds a
/// release, downloads it with progress, and offers a restart into it, or applies it after exit.
/// Every change is announced through <c>dispatch</c>, the surfaces' thread.
/// </summary>
public sealed class UpdateFlow
{
    /// <summary>How long after a check began the next scheduled one is due, so the hourly tick finds it due.</summary>
    private static readonly TimeSpan Every = TimeSpan.FromHours(1);

    private readonly IUpdateSource? source;
    private readonly OffReason off;
    private readonly Action<Action> dispatch;
    private DateTimeOffset? checkedAt;
    private string? error;

    public UpdateFlow(IUpdateSource? source, OffReason off, Action<Action> dispatch)
    {
        this.source = source;
        this.off = off;
        this.dispatch = dispatch;
        // A release staged by an earlier run is ready at once.
        Version = source?.Downloaded;
        Phase = source is null ? UpdatePhase.Off : Version is null ? UpdatePhase.Idle : UpdatePhase.Ready;
    }

    /// <summary>Raised on the surfaces' thread after any change.</summary>
    public event Action? Changed;

    public UpdatePhase Phase { get; private set; }

    /// <summary>The release found or staged.</summary>
    public string? Version { get; private set; }

    /// <summary>The download's progress, 0 to 100.</summary>
    public double Progress { get; private set; }

    public bool CanCheck => Phase is UpdatePhase.Idle or UpdatePhase.UpToDate or UpdatePhase.Failed;

    public bool CanRestart => Phase == UpdatePhase.Ready;

    /// <summary>What time it is -- replaceable so the hour can be driven without real waiting.</summary>
    public Func<DateTimeOffset> Clock { get; set; } = static () => DateTimeOffset.UtcNow;

    /// <summary>Whether a scheduled check should run: one can, and none began within the hour.</summary>
    public bool IsDue => CanCheck && (checkedAt is not { } at || Clock() - at >= Every);

    /// <summary>What the updater is doing, in the language in force; empty when there is nothing to say.</summary>
    public string Status => Phase switch
    {
        UpdatePhase.Checking => Localizer.L("正在检查更新…", "Checking for updates…"),
        UpdatePhase.UpToDate => Localizer.L("已经是最新版本。", "Ralvotor is up to date."),
        UpdatePhase.Downloading => Localizer.L($"正在下载 {Version}… {Progress:0}%", $"Downloading {Version}… {Progress:0}%"),
        UpdatePhase.Ready => Localizer.L($"{Version} 已下载好，重新启动就会更新。", $"{Version} is ready; restart Ralvotor to update."),
        UpdatePhase.Failed => Localizer.L("检查更新没有成功：" + error, "The update check failed: " + error),
        _ => "",
    };

    /// <summary>Why updates are off, for the footer; null while they are on.</summary>
    public string? Note => Phase != UpdatePhase.Off ? null : off switch
    {
        OffReason.Debug => Localizer.L("调试版不会自动更新。", "A debug build does not update itself."),
        OffReason.NotInstalled => Localizer.L("这份 Ralvotor 不是用安装程序装的，不会自动更新。", "This copy of Ralvotor was not installed by Setup, so it does not update itself."),
        _ => null,
    };

    /// <summary>Looks for a release, and downloads the one it finds.</summary>
    public async Task CheckAsync()
    {
        if (!CanCheck || source is null) return;
        checkedAt = Clock();
        Set(UpdatePhase.Checking);
        try
        {
            string? found = await source.FindAsync(CancellationToken.None);
            if (found is null)
            {
                Set(UpdatePhase.UpToDate);
                return;
            }
            Log.Write("update: found " + found);
            dispatch(() => { Version = found; Progress = 0; });
            Set(UpdatePhase.Downloading);
            await source.DownloadAsync(percent => dispatch(() =>
            {
                Progress = Math.Clamp(percent, 0, 100);
                Changed?.Invoke();
            }), CancellationToken.None);
            Log.Write("update: " + found + " is downloaded");
            Set(UpdatePhase.Ready);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            Log.Write("update: the check failed: " + failure.Message);
            dispatch(() => error = failure.Message);
            Set(UpdatePhase.Failed);
        }
    }

    /// <summary>Restarts into the staged release.</summary>
    public void RestartNow()
    {
        if (!CanRestart || source is null) return;
        Log.Write("update: restarting into " + Version);
        source.ApplyAndRestart();
    }

    /// <summary>Lets a staged release be put in place once Ralvotor has exited.</summary>
    public void BeforeExit()
    {
        if (Phase != UpdatePhase.Ready || source is null) return;
        Log.Write("update: " + Version + " goes in after exit");
        source.ApplyAfterExit();
    }

    private void Set(UpdatePhase phase) => dispatch(() =>
    {
        Phase = phase;
        Changed?.Invoke();
    });
}
