/*
 * Sets up app-wide preference behaviour once the kernel link exists: language, saved new-task
 * defaults, storing the gateway markup, and waking the kernel after system resume. Launching must
 * run first, since every later handler reaches the kernel through a field it sets. Track watches
 * each window's activation, reports foreground changes, and tells the kernel when the app comes
 * forward. Quick swaps between windows are ignored by that last step. Setting changes for new-task
 * defaults go to the kernel and into every open tab that has no task selected. ChartParts holds
 * small helpers for drawing on a Canvas.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Ralvotor.App.Services;
using Ralvotor.App.Support;
using Ralvotor.Core;
using Ralvotor.Core.Account;
using Ralvotor.Core.Kernel;
using Ralvotor.Core.Preferences;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.System.Power;

namespace Ralvotor.App.Views.Preferences
{
    static class AppPreferences
    {
        /// <summary>
        /// This is null until Launching runs, which is why the handlers use null-conditional calls.
        /// </summary>
        static KernelLink? kernel;

        public const string LanguageKey = "language";
        public const string MarkupKey = "gatewayMarkup";

        public static void Launching(KernelLink link)
        {
            kernel = link;
            // A non-empty RALVOTOR_LANG takes precedence, and the saved language is then not
            // applied.
            if (Environment.GetEnvironmentVariable("RALVOTOR_LANG") is not { Length: > 0 })
                Loc.Use(Settings.GetString(LanguageKey));
            // A delegate is stored, so the saved defaults are read each time the kernel asks
            // rather than once here.
            link.SavedDefaults = () => NewTaskDefaults.Saved();
            link.Mirror.Account.PropertyChanged += AccountChanged;
            // The instance is not kept here.
            _ = new Spending(link.Mirror);
            Settings.Changed += SettingChanged;

            // The queue of the launching thread is captured; the resume handler posts its work to
            // it.
            var ui = DispatcherQueue.GetForCurrentThread();

            try
            {
                PowerManager.SystemSuspendStatusChanged += (_, _) =>
                {
                    var now = PowerManager.SystemSuspendStatus;
                    if (now == SystemSuspendStatus.AutoResume || now == SystemSuspendStatus.ManualResume)
                    {
                        ui.TryEnqueue(() =>
                        {
                            // After a resume, the kernel is woken only in gateway mode and once it
                            // is ready.
                            if (App.UsesGateway && kernel is { IsReady: true })
                                kernel.Woke();
                        });
                    }
                };
            }
            catch (Exception e) when (e is COMException or InvalidOperationException)
            {
                // If Windows refuses the suspend subscription, launching goes on without wake
                // notices.
                Log.Write("settings: no word from Windows on waking: " + e.Message);
            }
        }

        /// <summary>
        /// These two fields are shared by every tracked window, so they describe the app as a whole
        /// rather than one window.
        /// </summary>
        static bool anyActive;
        static DateTime lastDeactivated = DateTime.MinValue;

        public static void Track(Window window)
        {
            App.Current.NoteOtherWindow(window);
            window.Activated += (_, args) =>
            {
                if (args.WindowActivationState is Microsoft.UI.Xaml.WindowActivationState.Deactivated)
                {
                    anyActive = false;
                    lastDeactivated = DateTime.UtcNow;
                    // The foreground report on deactivation is delayed 400 ms and guarded against
                    // exceptions.
                    PresenceLater(window);
                    return;
                }

                kernel?.Remote.ForegroundChanged();

                // An activation within 300 ms of any deactivation counts as moving between app
                // windows. For example, deactivated at t and activated at t+120 ms gives no
                // CameForward, while t+2 s does if no window was active.
                var swapping = DateTime.UtcNow - lastDeactivated < TimeSpan.FromMilliseconds(300);
                if (!anyActive && !swapping && App.UsesGateway && kernel is { IsReady: true })
                    kernel.CameForward();
                anyActive = true;
            };
        }

        static void PresenceLater(Window window)
        {
            var timer = window.DispatcherQueue.CreateTimer();
            timer.Interval = TimeSpan.FromMilliseconds(400);
            timer.IsRepeating = false;
            timer.Tick += (_, _) => UiErrors.Guarded(() => kernel?.Remote.ForegroundChanged());
            timer.Start();
        }

        static void AccountChanged(object? sender, PropertyChangedEventArgs args)
        {
            // Only a markup from 1 to 5 inclusive is stored; 0 or 6 is ignored.
            if (args.PropertyName == nameof(Ralvotor.Core.Model.AccountState.Markup) &&
                App.UsesGateway &&
                kernel?.Mirror.Account.Markup is { } markup and >= 1 and <= 5)
            {
                Settings.Set(MarkupKey, markup);
            }
        }

        static void SettingChanged(string key)
        {
            // The three default keys both reach the kernel and update draft tabs. The default
            // folder only reaches the kernel here, and PutFolderOnNewTaskPages updates the drafts
            // separately.
            if (key is "defaultModel" or "defaultThink" or "defaultMode")
            {
                kernel?.TellSettings(false);
                PutOnNewTaskPages(key);
            }
            if (key == "defaultFolder") kernel?.TellDefaultFolder();
        }
        static void PutOnNewTaskPages(string key)
        {
            if (kernel == null) return;
            var catalog = kernel.Mirror.Catalog;
            // A tab with no selected task is a new-task page, the only kind whose draft follows
            // the defaults.
            foreach (var state in App.Current.Windows
                                    .SelectMany(window => window.TabStates)
                                    .Where(tab => tab.SelectedTask == null))
            {
                switch (key)
                {
                    case "defaultModel":
                        state.Draft = DraftFollowing.AfterDefaultModel(state.Draft, NewTaskDefaults.Model(catalog));
                        break;
                    case "defaultThink":
                        state.Draft = DraftFollowing.AfterDefaultThink(state.Draft, NewTaskDefaults.Think(catalog));
                        break;
                    case "defaultMode":
                        // The mode is copied directly, whereas model and think go through
                        // DraftFollowing with the current draft.
                        state.DraftMode = NewTaskDefaults.Mode;
                        break;
                }
            }
        }

        public static void PutFolderOnNewTaskPages()
        {
            foreach (var state in App.Current.Windows
                                    .SelectMany(window => window.TabStates)
                                    .Where(tab => tab.SelectedTask == null))
                state.DraftFolder = RalvotorPaths.DefaultFolder;
        }
    }

    static class ChartParts
    {
        public static Microsoft.UI.Xaml.Controls.TextBlock Label(string text, string brush = "DimBrush")
        {
            var label = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = text,
                Foreground = Ui.Brush(brush),
            };
            // Labels are set two steps below the base text size.
            TextSize.SetOffset(label, -2);
            return label;
        }

        public static void Place(Microsoft.UI.Xaml.Controls.Canvas canvas, Microsoft.UI.Xaml.UIElement element, double x, double y)
        {
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(element, x);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(element, y);
            canvas.Children.Add(element);
        }

        public static void Rule(Microsoft.UI.Xaml.Controls.Canvas canvas, double x1, double y1, double x2, double y2)
        {
            // One-pixel line drawn in the theme's LineBrush.
            canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Line
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = Ui.Brush("LineBrush"),
                StrokeThickness = 1,
            });
        }
    }
}
