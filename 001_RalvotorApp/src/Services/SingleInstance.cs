using Ralvotor.Core;
using Ralvotor.Core.Shell;

namespace Ralvotor.App.Services;

/// <summary>
/// One Ralvotor per data folder: a second start tells the running one to come forward, and exits.
/// </summary>
internal static class SingleInstance
{
    private static Mutex? owned;
    private static EventWaitHandle? knock;

    /// <summary>Raised, on a background thread, when a later start handed over to this one.</summary>
    public static event Action? Activated;

    /// <summary>True when another instance runs and was told to come forward.</summary>
    public static bool HandOver()
    {
        string key = Lifetime.InstanceKey(RalvotorPaths.Support);
        owned = new Mutex(true, key, out bool first);
        knock = new EventWaitHandle(false, EventResetMode.AutoReset, key + "-show");
        if (!first)
        {
            // The start the user just made may take the front; the running one is handed that right.
            ShellNative.AllowSetForegroundWindow(-1);
            knock.Set();
            return true;
        }
        new Thread(() =>
        {
            while (knock.WaitOne()) Activated?.Invoke();
        }) { IsBackground = true, Name = "single instance" }.Start();
        return false;
    }
}
