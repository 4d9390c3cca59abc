using Microsoft.UI.Dispatching;
using Ralvotor.Core;

namespace Ralvotor.App.Services;

/// <summary>
/// Keeps a fault in one callback from ending Ralvotor: what would have gone unhandled is written to
/// the log, and the app carries on.
/// </summary>
internal static class UiErrors
{
    /// <summary>The application's last word on an exception nothing else caught.</summary>
    public static void Caught(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs args)
    {
        Log.Write($"error: {args.Exception}");
        args.Handled = true;
    }

    /// <summary>Runs an action, logging what it throws.</summary>
    public static void Guarded(Action action)
    {
        try { action(); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Log.Write($"error: {error}");
        }
    }

    /// <summary>The UI thread's synchronization context: continuations run through its queue, guarded.</summary>
    internal sealed class Context(DispatcherQueue queue) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) =>
            queue.TryEnqueue(() => Guarded(() => callback(state)));

        public override void Send(SendOrPostCallback callback, object? state)
        {
            if (queue.HasThreadAccess) Guarded(() => callback(state));
            else
            {
                using var done = new ManualResetEventSlim();
                if (queue.TryEnqueue(() => { Guarded(() => callback(state)); done.Set(); })) done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy() => new Context(queue);
    }
}
