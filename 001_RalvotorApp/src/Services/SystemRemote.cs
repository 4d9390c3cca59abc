using Microsoft.UI.Dispatching;
using Microsoft.Windows.System.Power;
using Ralvotor.Core;
using Ralvotor.Core.Remote;
using Windows.Networking.Connectivity;

namespace Ralvotor.App.Services;

/// <summary>Whether Ralvotor is in front, and how long since the user last did anything.</summary>
internal sealed class SystemPresence : IPresenceSource
{
    public bool IsFrontmost => ShellNative.ProcessOf(ShellNative.GetForegroundWindow()) == (uint)Environment.ProcessId;

    public double SecondsSinceInput => ShellNative.SinceLastInput() is { } since ? since / 1000.0 : double.PositiveInfinity;
}

/// <summary>Mains or battery, and keeping the computer awake while a task runs for the phone.</summary>
internal sealed class SystemPower(DispatcherQueue dispatcher) : IPowerService
{
    private Action? changed;

    public bool IsOnPower
    {
        get
        {
            try { return PowerManager.PowerSourceKind == PowerSourceKind.AC; }
            catch (System.Runtime.InteropServices.COMException) { return true; }
        }
    }

    public void StartWatching(Action changed)
    {
        this.changed = changed;
        PowerManager.PowerSourceKindChanged += SourceChanged;
    }

    public void StopWatching()
    {
        PowerManager.PowerSourceKindChanged -= SourceChanged;
        changed = null;
    }

    private void SourceChanged(object? sender, object args) =>
        dispatcher.TryEnqueue(() => UiErrors.Guarded(() => changed?.Invoke()));

    /// <summary>Called on the UI thread, which then holds the request until <see cref="AllowSleep"/>.</summary>
    public bool PreventSleep(string reason)
    {
        bool held = ShellNative.SetThreadExecutionState(ShellNative.EsContinuous | ShellNative.EsSystemRequired) != 0;
        Log.Write(held ? $"power: kept awake ({reason})" : "power: could not keep the computer awake");
        return held;
    }

    public void AllowSleep() => ShellNative.SetThreadExecutionState(ShellNative.EsContinuous);
}

/// <summary>Tells when the network comes and goes.</summary>
internal sealed class SystemNetwork(DispatcherQueue dispatcher) : INetworkWatch
{
    private Action<bool>? changed;

    public void Start(Action<bool> changed)
    {
        this.changed = changed;
        NetworkInformation.NetworkStatusChanged += StatusChanged;
    }

    public void Stop()
    {
        NetworkInformation.NetworkStatusChanged -= StatusChanged;
        changed = null;
    }

    private void StatusChanged(object? sender)
    {
        bool up = NetworkInformation.GetInternetConnectionProfile()?.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess;
        dispatcher.TryEnqueue(() => UiErrors.Guarded(() => changed?.Invoke(up)));
    }
}

/// <summary>A repeating tick on the UI thread.</summary>
internal sealed class DispatcherTicker(DispatcherQueue dispatcher) : ITicker
{
    public IDisposable Every(TimeSpan interval, Action tick)
    {
        var timer = dispatcher.CreateTimer();
        timer.Interval = interval;
        timer.IsRepeating = true;
        timer.Tick += (_, _) => UiErrors.Guarded(tick);
        timer.Start();
        return new Stopping(timer);
    }

    private sealed class Stopping(DispatcherQueueTimer timer) : IDisposable
    {
        public void Dispose() => timer.Stop();
    }
}
