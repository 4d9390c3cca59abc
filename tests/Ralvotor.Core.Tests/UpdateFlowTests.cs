/*
 * Drives UpdateFlow through a scripted IUpdateSource whose found version, failure and download
 * each test sets. Every flow gets a dispatch that runs actions inline, so Changed handlers fire
 * before CheckAsync returns and can record each phase and progress value. The tests then assert
 * the status text and the CanCheck, CanRestart and IsDue flags. ScriptedSource writes restart and
 * after-exit calls into Did, so the order of RestartNow and BeforeExit can be checked.
 */
using Ralvotor.Core.Updates;

namespace Ralvotor.Core.Tests;

/// <summary>A release source whose answers the test sets.</summary>
internal sealed class ScriptedSource : IUpdateSource
{
    public string? Found { get; set; }
    public Exception? Fails { get; set; }
    public string? Downloaded { get; set; }
    public List<string> Did { get; } = [];

    /// <summary>
    /// A set Fails takes precedence over Found, so a test can make the next check fail without
    /// clearing the version.
    /// </summary>
    public Task<string?> FindAsync(CancellationToken cancel) =>
        Fails is { } failure ? Task.FromException<string?>(failure) : Task.FromResult(Found);

    /// <summary>
    /// Reports 40 and then 100 synchronously and ignores cancel; these are the two Downloading
    /// progress values the first test expects.
    /// </summary>
    public Task DownloadAsync(Action<int> progress, CancellationToken cancel)
    {
        progress(40);
        progress(100);
        Downloaded = Found;
        return Task.CompletedTask;
    }

    public void ApplyAndRestart() => Did.Add("restart");
    public void ApplyAfterExit() => Did.Add("after exit");
}

public class UpdateFlowTests
{
    [Fact]
    public async Task ACheckDownloadsWhatItFindsAndOffersARestart()
    {
        ScriptedSource source = new() { Found = "1.2.0" };
        List<(UpdatePhase, double)> seen = [];
        UpdateFlow flow = new(source, OffReason.NotInstalled, dispatch: action => action());
        flow.Changed += () => seen.Add((flow.Phase, flow.Progress));
        Assert.True(flow.IsDue);

        await flow.CheckAsync();
        // Checking and Downloading first appear at progress 0, each report adds an entry, and
        // Ready keeps the last value of 100.
        Assert.Equal([(UpdatePhase.Checking, 0), (UpdatePhase.Downloading, 0), (UpdatePhase.Downloading, 40), (UpdatePhase.Downloading, 100), (UpdatePhase.Ready, 100)], seen);
        Assert.Equal("1.2.0 is ready; restart Ralvotor to update.", flow.Status);
        Assert.True(flow.CanRestart);
        Assert.False(flow.CanCheck);
        flow.RestartNow();
        flow.BeforeExit();
        Assert.Equal(["restart", "after exit"], source.Did);
    }

    [Fact]
    public async Task NothingFoundIsUpToDateAndAFailureCanBeTriedAgain()
    {
        ScriptedSource source = new();
        UpdateFlow flow = new(source, OffReason.None, action => action());
        await flow.CheckAsync();
        Assert.Equal(UpdatePhase.UpToDate, flow.Phase);
        Assert.False(flow.IsDue);

        source.Fails = new IOException("no network");
        // The same flow is reused after reaching UpToDate; the exception message is appended to
        // the status text.
        await flow.CheckAsync();
        Assert.Equal((UpdatePhase.Failed, "The update check failed: no network"), (flow.Phase, flow.Status));
        Assert.True(flow.CanCheck);
        flow.BeforeExit();
        // After a failed check, BeforeExit records nothing.
        Assert.Empty(source.Did);
    }

    [Fact]
    public async Task TheNextCheckIsDueAnHourAfterTheLastOneBegan()
    {
        DateTimeOffset now = DateTimeOffset.UnixEpoch;
        UpdateFlow flow = new(new ScriptedSource(), OffReason.None, action => action()) { Clock = () => now };
        // The check takes five minutes.
        flow.Changed += () => { if (flow.Phase == UpdatePhase.Checking) now += TimeSpan.FromMinutes(5); };
        // The check starts at the epoch and ends five minutes later, yet it is due at exactly one
        // hour, not one hour five.
        await flow.CheckAsync();
        Assert.False(flow.IsDue);
        now = DateTimeOffset.UnixEpoch.AddHours(1);
        Assert.True(flow.IsDue);
    }

    [Fact]
    public async Task WithoutASourceItIsOffAndSaysWhy()
    {
        UpdateFlow flow = new(null, OffReason.Debug, action => action());
        Assert.Equal(UpdatePhase.Off, flow.Phase);
        Assert.Equal("A debug build does not update itself.", flow.Note);
        Assert.False(flow.CanCheck || flow.IsDue);
        await flow.CheckAsync();
        Assert.Equal(UpdatePhase.Off, flow.Phase);

        // A source that already holds a download starts the flow in Ready with that version and no
        // note.
        UpdateFlow staged = new(new ScriptedSource { Downloaded = "2.0.0" }, OffReason.NotInstalled, action => action());
        Assert.Equal((UpdatePhase.Ready, "2.0.0"), (staged.Phase, staged.Version));
        Assert.Null(staged.Note);
    }
}
