using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Ralvotor.Core;
using Ralvotor.Core.Updates;
using Microsoft.UI.Dispatching;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;

namespace Ralvotor.App.Services
{
    /// <summary>
    /// The wiring between Velopack and the testable <see cref="UpdateFlow"/>.
    /// Debug runs and copies not installed by Setup are "off" and stay off.
    /// </summary>
    public sealed class Updater
    {
        /// <summary>
        /// Adapts one UpdateManager to IUpdateSource. FindAsync must run before DownloadAsync, or
        /// nothing is downloaded.
        /// </summary>
        private sealed class VelopackSource : IUpdateSource
        {
            private UpdateManager manager;
            // The exact release that was found. DownloadUpdatesAsync is given this, so what is
            // staged is the version that was offered.
            private UpdateInfo found;

            public VelopackSource(UpdateManager manager) => this.manager = manager;

            /// <summary>What is staged, and so what a restart would go into.</summary>
            public string Downloaded => manager.UpdatePendingRestart?.Version.ToString();

            public async Task<string> FindAsync(CancellationToken cancel)
            {
                // WaitAsync only stops the wait on cancel; the check itself keeps running. A null
                // result clears the release found earlier, so a later download does nothing.
                found = await manager.CheckForUpdatesAsync().WaitAsync(cancel);
                return found?.TargetFullRelease.Version.ToString();
            }

            /// <summary>
            /// With no release found, this completes at once and stages nothing.
            /// </summary>
            public Task DownloadAsync(Action<int> progress, CancellationToken cancel) =>
                found is { } release ? manager.DownloadUpdatesAsync(release, progress, cancel)
                                     : Task.CompletedTask;

            /// <summary>
            /// Applies whatever is staged, which may differ from the release FindAsync found last
            /// if nothing new has been downloaded since.
            /// </summary>
            public void ApplyAndRestart() => manager.ApplyUpdatesAndRestart(manager.UpdatePendingRestart);

            /// <summary>
            /// Waits for this process to exit, then applies what is staged. The two flags are
            /// passed to Velopack as they stand.
            /// </summary>
            public void ApplyAfterExit() => manager.WaitExitThenApplyUpdates(manager.UpdatePendingRestart, true, false);
        }

        /// <summary>
        /// Where Velopack's own account goes — into the app's log. Trace and Debug entries are
        /// dropped; an exception is written by its message.
        /// </summary>
        private sealed class LogBridge : IVelopackLogger
        {
            public void Log(VelopackLogLevel logLevel, string message, Exception exception)
            {
                // Velopack orders its levels by severity, so anything below Information counts as
                // Trace or Debug.
                if (logLevel < VelopackLogLevel.Information)
                {
                    return;
                }
                // Only the exception message is kept; the stack trace is not logged.
                Ralvotor.Core.Log.Write("update: velopack: " + message + (exception is null ? "" : " (" + exception.Message + ")"));
            }
        }

        /// <summary>
        /// First look shortly after launch, so launch stays quiet; after that, once an hour.
        /// </summary>
        private static readonly TimeSpan FirstLook = TimeSpan.FromSeconds(20);
        /// <summary>
        /// After the first tick the timer interval becomes this, so checks come hourly from then
        /// on.
        /// </summary>
        private static readonly TimeSpan Tick = TimeSpan.FromHours(1);

        private DispatcherQueueTimer timer;

        private Updater(IUpdateSource source, OffReason off, DispatcherQueue dispatcher)
        {
            // The flow gets a dispatch delegate instead of the queue itself, so UpdateFlow never
            // depends on WinUI.
            Flow = new UpdateFlow(source, off, dispatch: action =>
            {
                // UI thread is the contract; off-thread callers (the Velopack callback) are
                // marshalled. Synchronous if there is no dispatcher, which is what the tests need.
                if (dispatcher is null || !dispatcher.TryEnqueue(() => action()))
                {
                    // Also runs inline when TryEnqueue fails, for example when the queue is
                    // shutting down, so the action is never dropped.
                    action();
                }
            });
        }

        /// <summary>
        /// Until Start runs, Shared is an off updater with no source and no dispatcher. Anything
        /// that reads Shared early sees this one, and must re-bind on SharedChanged.
        /// </summary>
        private static Updater shared = new Updater(null, App.IsDebug ? OffReason.Debug : OffReason.NotInstalled, dispatcher: null);

        public static Updater Shared
        {
            get => shared;
            private set
            {
                shared = value;
                // Raised on whatever thread sets Shared. Only Start sets it.
                SharedChanged?.Invoke();
            }
        }

        /// <summary>
        /// Raised when <see cref="Shared"/> is replaced, so a page bound to the old flow can re-bind.
        /// </summary>
        public static event Action SharedChanged;

        /// <summary>The feed baked in at build time, or the default one.</summary>
        public static string Feed { get; } = typeof(Updater).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "RalvotorUpdateFeed")?.Value
            ?? "https://updates.example/download/win/";

        /// <summary>The bridge that puts Velopack's messages into the app's log.</summary>
        public static IVelopackLogger Logger { get; } = new LogBridge();

        /// <summary>True when this is not a debug build and Setup's Update.exe sits beside the install.</summary>
        public static bool IsInstalled { get; } = !App.IsDebug && File.Exists(
            Path.Combine(AppContext.BaseDirectory, "..", "Update.exe"));

        /// <summary>
        /// The identity Velopack checks a release against, as this install records it: from the
        /// locator and, behind that, from the sq.version file beside the executable.
        ///
        /// Null off the install, and when neither record gives an id or the record cannot be read.
        /// </summary>
        public static string PackId
        {
            // Every read does the lookup and file access again; nothing is cached.
            get
            {
                if (!IsInstalled)
                {
                    return null;
                }
                try
                {
                    // The locator's id wins over the file's. An empty id counts as none.
                    if (VelopackLocator.IsCurrentSet && VelopackLocator.Current.AppId is { Length: > 0 } fromLocator)
                    {
                        return fromLocator;
                    }
                    var versionFile = Path.Combine(AppContext.BaseDirectory, "sq.version");
                    if (File.Exists(versionFile)
                        && XDocument.Load(versionFile).Descendants().FirstOrDefault(each => each.Name.LocalName == "id")?.Value is { Length: > 0 } fromFile)
                    {
                        // Only the id from the file is trimmed. The first element named "id" in
                        // any namespace is used.
                        return fromFile.Trim();
                    }
                    return null;
                }
                catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException or XmlException)
                {
                    // Other exception types are not caught and reach the caller.
                    return null;
                }
            }
        }

        /// <summary>Wires Velopack and starts the cadence. Off the install, it only logs why.</summary>
        public static void Start(DispatcherQueue dispatcher)
        {
            // Start is a no-op here, so Shared keeps the Debug off reason it started with.
            if (App.IsDebug)
            {
                Log.Write("update: off (debug build)");
                return;
            }
            if (!IsInstalled)
            {
                Log.Write("update: off (not installed by Setup)");
                return;
            }
            UpdateManager manager = null;
            try
            {
                // Both failures below leave a flow with no source but still swap Shared, so pages
                // re-bind to the dispatcher-backed instance.
                manager = new UpdateManager(Feed);
                // A copy run from a build folder is "installed" as far as the file scan can tell,
                // but Velopack knows it is not an install. Trust Velopack.
                if (!manager.IsInstalled)
                {
                    manager = null;
                }
            }
            catch (Exception e)
            {
                Log.Write("update: Velopack could not start: " + e.Message);
                manager = null;
            }

            // The off reason is NotInstalled even when the source is real; the flow presumably
            // looks at it only when the source is null.
            Shared = new Updater(manager is null ? null : new VelopackSource(manager),
                                 OffReason.NotInstalled, dispatcher);

            if (manager is null)
            {
                Log.Write("update: off (not installed by Setup)");
                return;
            }

            // A release staged in an earlier run can already show as Ready here, before any check.
            Log.Write($"update: {manager.AppId} {manager.CurrentVersion}, feed {Feed}"
                      + (Shared.Flow.Phase == UpdatePhase.Ready ? $", {Shared.Flow.Version} downloaded" : ""));

            // The lambda captures the updater in a local, so a later swap of Shared does not
            // redirect the ticks.
            var updater = Shared;
            updater.timer = dispatcher.CreateTimer();
            updater.timer.Interval = FirstLook;
            updater.timer.Tick += (timer, _) =>
            {
                // Setting the interval on every tick is harmless; only the first tick actually
                // changes it.
                timer.Interval = Tick;
                // IsDue guards the hourly tick. CheckNow uses CanCheck, so a manual check can run
                // even when the schedule says it is not due.
                if (updater.Flow.IsDue)
                {
                    _ = updater.Flow.CheckAsync();
                }
            };
            updater.timer.Start();
        }

        /// <summary>
        /// Set once in the constructor. Replacing an updater means a new Updater, never a new Flow.
        /// </summary>
        public UpdateFlow Flow { get; }

        /// <summary>From the menu. Ignored if a check cannot start now.</summary>
        public void CheckNow()
        {
            if (Flow.CanCheck)
            {
                _ = Flow.CheckAsync();
            }
        }

        /// <summary>
        /// Restart into what is on offer. In a debug run the flow restarts straight away; a release
        /// shuts the kernel down first.
        /// </summary>
        public void RestartToUpdate()
        {
            if (!Flow.CanRestart)
            {
                return;
            }
            if (App.IsDebug)
            {
                Flow.RestartNow();
                return;
            }
            // The kernel is shut down before the restart so nothing is still running when the
            // process is replaced. Null-conditional because the kernel may not exist.
            App.Kernel?.Shutdown();
            Flow.RestartNow();
        }

        /// <summary>
        /// Stops the cadence and lets the flow apply a staged release after this process has exited.
        /// </summary>
        public void BeforeExit()
        {
            // Null when Start never created a timer (off builds and failed wiring).
            timer?.Stop();
            Flow.BeforeExit();
        }
    }
}
