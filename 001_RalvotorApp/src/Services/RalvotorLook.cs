using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Ralvotor.Core;
using Ralvotor.Core.Preferences;
using Ralvotor.App.Views;

using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

using Windows.UI;

namespace Ralvotor.App.Services;

/// <summary>Ralvotor's look, after what it is told and what Windows is set to.</summary>
internal static class RalvotorLook {
   /// <summary>
   /// Keyed by the brush itself: the first colour and opacity seen are kept for good, so repeated
   /// high-contrast repaints can always go back to them.
   /// </summary>
   static readonly Dictionary<SolidColorBrush, (Color Color, double Opacity)> original = new Dictionary<SolidColorBrush, (Color, double)>();
   /// <summary>
   /// Weak references, so a closed window that missed its Closed handler is not kept alive; dead
   /// entries are dropped after each change.
   /// </summary>
   static readonly List<(WeakReference<Window> Window, Func<Look> Look, Action More)> windows = new List<(WeakReference<Window>, Func<Look>, Action)>();
   static readonly List<WeakReference<ContentDialog>> dialogs = new List<WeakReference<ContentDialog>>();
   static bool started;

   /// <summary>The look on screen now.</summary>
   public static Look Current { get; private set; } = Look.Dark;
   /// <summary>What was chosen in Settings.</summary>
   public static Appearance Chosen { get; private set; }

   /// <summary>Told the look changed.</summary>
   public static event Action? Changed;

   /// <summary>
   /// A null is cached as well, so a missing default style is looked up and logged only once per
   /// presenter and theme.
   /// </summary>
   static readonly Dictionary<(Type Menu, ElementTheme Theme), Style?> styles = new Dictionary<(Type Menu, ElementTheme Theme), Style?>();

   /// <summary>The theme an element takes for a look.</summary>
   public static ElementTheme ThemeFor(Look look) => look == Look.Light ? ElementTheme.Light : ElementTheme.Dark;

   /// <summary>The look at launch, before anything is followed: the chosen one, or Windows' app mode at launch while that is followed.</summary>
   public static Look AtLaunch() => Looks.Effective(Settings.GetString("appearance"), SystemDisplay.AppsLightAtLaunch());

   /// <summary>Start following, once: settles the look on screen and listens for the setting.</summary>
   public static void Start() {
      // Start runs once; a second call would install the light palette again and add a second
      // Settings handler.
      if (started) {
         return;
      }

      started = true;
      // Install must come before Recolour: the light dictionary's brushes have to exist before
      // they can be painted.
      Install();

      Chosen = Looks.Parse(Settings.GetString("appearance"));
      Current = Looks.Effective(Chosen, SystemDisplay.Current.AppsLight);
      Recolour();

      Settings.Changed += key => {
         if (key == "appearance") {
            Chosen = Looks.Parse(Settings.GetString("appearance"));

            Update(why: "the setting");
         }
      };

      Log.Write($"look: {Current} ({Looks.Value(Chosen)}{(Chosen == Appearance.System ? ", Windows' apps " + (SystemDisplay.Current.AppsLight ? "light" : "dark") : "")}; the app's theme {Application.Current.RequestedTheme})");
   }

   /// <summary>Told the display changed: follows Windows' app mode, and repaints where high contrast is or was on. Does nothing before <see cref="Start"/>.</summary>
   public static void DisplayChanged(DisplayState before, DisplayState now) {
      if (!started) {
         return;
      }

      // A changed look already recolours, so this only repaints when the look stays the same but
      // high contrast is on or has just been switched.
      if (!Update(why: "Windows' app mode")) {
         if (now.HighContrast != before.HighContrast || now.HighContrast) {
            Recolour();
         }
      }
   }

   static bool Update(string why) {
      Look look = Looks.Effective(Chosen, SystemDisplay.Current.AppsLight);

      if (look == Current) {
         return false;
      }

      Current = look;
      Recolour();
      Log.Write($"look: {look} ({why}; {Looks.Value(Chosen)})");

      // Iterates a copy, since a window's extra action could follow or close a window and change
      // the list.
      foreach ((WeakReference<Window> target, Func<Look> lookOf, Action more) in windows.ToList()) {
         if (target.TryGetTarget(out Window? window)) {
            Dress(window, lookOf(), more);
         }
      }

      windows.RemoveAll(each => !each.Window.TryGetTarget(out _));

      // Subscribers hear of the change only after every followed window is dressed, so they see
      // the new theme in place.
      Changed?.Invoke();

      // A dialog takes its root's theme rather than Current, so a window that keeps its own look
      // keeps its dialogs in it too.
      foreach (WeakReference<ContentDialog> target in dialogs.ToList()) {
         if (target.TryGetTarget(out ContentDialog? dialog) && dialog.XamlRoot is { } root) {
            dialog.RequestedTheme = ThemeOf(root);
         }
      }

      dialogs.RemoveAll(each => !each.TryGetTarget(out _));

      // Open popups are rethemed last, once windows and dialogs carry their new themes, which
      // ThemeOf reads.
      foreach ((WeakReference<Window> target, _, _) in windows) {
         if (target.TryGetTarget(out Window? window) && window.Content?.XamlRoot is { } root) {
            Rethemed(root);
         }
      }

      return true;
   }

   /// <summary>Dresses a window in its look now and on every change until it closes. The look, if given, is asked anew each time; otherwise it is the one on screen.</summary>
   public static void Follow(Window window, Func<Look>? look = null, Action? more = null) {
      Func<Look> lookOf = look ?? (() => Current);

      windows.Add((new WeakReference<Window>(window), lookOf, more));
      // Removes this window and any that have been collected meanwhile.
      window.Closed += (_, _) => windows.RemoveAll(each => !each.Window.TryGetTarget(out Window? w) || w == window);
      Dress(window, lookOf(), more);
   }

   /// <summary>Dresses a followed window again, in the look it asks for now.</summary>
   public static void Refresh(Window window) {
      foreach ((WeakReference<Window> target, Func<Look> lookOf, Action more) in windows) {
         if (target.TryGetTarget(out Window? w) && w == window) {
            Dress(window, lookOf(), more);
            if (window.Content?.XamlRoot is { } root) {
               Rethemed(root);
            }

            // Only the first matching entry is dressed; a window followed twice keeps its first
            // look function here.
            return;
         }
      }
   }

   static void Dress(Window window, Look look, Action? more) {
      if (window.Content is FrameworkElement surface) {
         surface.RequestedTheme = ThemeFor(look);
      }

      Views.WindowShell.WindowChrome.CaptionButtons(window.AppWindow.TitleBar, look);
      more?.Invoke();
   }

   /// <summary>The theme a root's content asks for, or the look on screen where it asks for none.</summary>
   public static ElementTheme ThemeOf(XamlRoot root) {
      // Also takes a null root, as from a dialog not yet shown, and falls back to the look on
      // screen.
      return root?.Content is FrameworkElement { RequestedTheme: not ElementTheme.Default } surface ? surface.RequestedTheme : ThemeFor(Current);
   }

   /// <summary>A dialog, dressed for Ralvotor, and followed from now on.</summary>
   public static ContentDialog Dialog(ContentDialog dialog) {
      dialog.RequestedTheme = ThemeOf(dialog.XamlRoot);

      dialogs.Add(new WeakReference<ContentDialog>(dialog));

      // Dead dialogs are pruned every 32 additions, so a run with no look changes does not grow
      // the list without bound.
      if (dialogs.Count % 32 == 0) {
         dialogs.RemoveAll(each => !each.TryGetTarget(out _));
      }

      return dialog;
   }

   /// <summary>A flyout, given on opening a presenter style in the theme of what it opens over; once open, what is open over that root is put in its theme as well.</summary>
   public static T FollowFlyout<T>(T flyout) where T : FlyoutBase {
      flyout.Opening += (_, _) => {
         // A flyout with no target, or one not yet in a tree, takes the look on screen.
         ElementTheme theme = flyout.Target is { } surface ? ThemeOf(surface.XamlRoot) : ThemeFor(Current);
         if (flyout is MenuFlyout menu && PresenterStyle(typeof(MenuFlyoutPresenter), "DefaultMenuFlyoutPresenterStyle", theme) is { } menuStyle) {
            menu.MenuFlyoutPresenterStyle = menuStyle;
         } else if (flyout is Flyout plain && PresenterStyle(typeof(FlyoutPresenter), "DefaultFlyoutPresenterStyle", theme) is { } flyoutStyle) {
            plain.FlyoutPresenterStyle = flyoutStyle;
         }
      };

      // Popups exist only once opened, so the theme is pushed to them here as well as to the
      // presenter style.
      flyout.Opened += (_, _) => {
         if (flyout.Target?.XamlRoot is { } root) {
            Rethemed(root);
         }
      };

      return flyout;
   }

   static Style? PresenterStyle(Type presenter, string defaultKey, ElementTheme theme) {
      if (!styles.TryGetValue((presenter, theme), out Style? presenterStyle)) {
         if (Application.Current.Resources.TryGetValue(defaultKey, out object? defaultValue) && defaultValue is Style defaults) {
            // Based on the default style, so only the theme differs from a plain presenter.
            presenterStyle = new Style(presenter) { BasedOn = defaults };
            presenterStyle.Setters.Add(new Setter(FrameworkElement.RequestedThemeProperty, theme));
         } else {
            Log.Write($"look: no {defaultKey}; menus take their theme as they come");
            presenterStyle = null;
         }

         styles[(presenter, theme)] = presenterStyle;
      }

      return presenterStyle;
   }

   /// <summary>A root whose content has just been built: what is open over it is put in its theme now, once more at low priority, and once more 300 ms later.</summary>
   public static void FollowOpen(XamlRoot root) {
      if (root == null) {
         return;
      }

      // Popups may open in several passes while content is built, so the pass now is followed by
      // one at low priority and a last one at 300 ms.
      Rethemed(root);

      DispatcherQueue? queue = DispatcherQueue.GetForCurrentThread();
      if (queue == null) {
         return;
      }

      // Guarded, as the root may be gone by the time this runs.
      queue.TryEnqueue(DispatcherQueuePriority.Low, () => UiErrors.Guarded(() => Rethemed(root)));

      DispatcherQueueTimer timer = queue.CreateTimer();
      timer.Interval = TimeSpan.FromMilliseconds(300);
      timer.IsRepeating = false;
      timer.Tick += (_, _) => UiErrors.Guarded(() => Rethemed(root));
      timer.Start();
   }

   /// <summary>Puts each popup open over a root in the root's theme; a failure is logged and left to the next change.</summary>
   static void Rethemed(XamlRoot root) {
      ElementTheme theme = ThemeOf(root);

      try {
         foreach (Popup popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(root)) {
            // Set only where it differs, so an unchanged popup is not rethemed again.
            if (popup.Child is FrameworkElement { } child && child.RequestedTheme != theme) {
               child.RequestedTheme = theme;
            }
         }
      } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or COMException) {
         Log.Write($"look: what is open over a window was not followed ({ex.Message})");
      }
   }

   /// <summary>Theme.xaml as merged into the app's resources, with its dark and light theme dictionaries. Nulls where it is not merged.</summary>
   static (ResourceDictionary? Merged, ResourceDictionary? Dark, ResourceDictionary? Light) Dictionaries() {
      foreach (ResourceDictionary merged in Application.Current.Resources.MergedDictionaries) {
         // Matched on the end of its URI, so Theme.xaml is found wherever the package puts it.
         if (merged.Source?.AbsoluteUri is { } source && source.EndsWith("/Theme/Theme.xaml", StringComparison.OrdinalIgnoreCase)) {
            IDictionary<object, object> themes = merged.ThemeDictionaries;

            return (merged,
               themes.TryGetValue("Dark", out object? dark) ? dark as ResourceDictionary : null,
               themes.TryGetValue("Light", out object? light) ? light as ResourceDictionary : null);
         }
      }

      return (null, null, null);
   }

   /// <summary>Writes the palette's themed brushes and accent colours into the light theme dictionary, and logs the keys the dark one has that the light one lacks.</summary>
   static void Install() {
      (ResourceDictionary? merged, ResourceDictionary? dark, ResourceDictionary? light) = Dictionaries();
      if (light == null) {
         Log.Write("look: Theme.xaml has no light theme dictionary");
         return;
      }

      foreach (LookRole role in LookPalette.Themed) {
         light[role.Key] = new SolidColorBrush(ToColor(role.Light));
      }

      foreach (LookRole role in LookPalette.Accent) {
         light[role.Key] = ToColor(role.Light);
      }

      if (dark != null) {
         // Only logged; a key the light dictionary lacks is looked up in the theme defaults
         // instead.
         List<object> missing = Enumerable.Except(dark.Keys, light.Keys).ToList();
         if (missing.Count > 0) {
            Log.Write("look: the light theme dictionary lacks " + string.Join(", ", missing));
         }
      }
   }

   /// <summary>Paints the palette's brushes, and those high contrast maps, in the look on screen, or in the system's colours under high contrast.</summary>
   public static void Recolour() {
      (ResourceDictionary? merged, ResourceDictionary? dark, ResourceDictionary? light) = Dictionaries();
      if (merged == null) {
         return;
      }

      bool contrast = SystemDisplay.Current.HighContrast;

      // Brushes outside the theme dictionaries live straight in the merged dictionary; they take
      // the light shade by hand in the light look, or keep their first colour in the dark one.
      Dictionary<string, LookRole> contrastRoles = LookPalette.Brushes.ToDictionary(role => role.Key);

      HashSet<string> themed = LookPalette.Themed.Select(role => role.Key).ToHashSet();
      foreach (string key in contrastRoles.Keys.Union(HighContrastPalette.Map.Keys).Where(key => !themed.Contains(key))) {
         if (merged.TryGetValue(key, out object? value) && value is SolidColorBrush brush) {
            Paint(brush, key, contrast, look: contrastRoles.TryGetValue(key, out LookRole role) && Current == Look.Light ? role.Light : null);
         }
      }

      // Themed brushes already hold their shade per dictionary, so under high contrast only those
      // with a system colour are changed, and otherwise they go back to their first colour.
      foreach (ResourceDictionary? look in new[] { dark, light }) {
         foreach (string key in themed.Where(HighContrastPalette.Map.ContainsKey)) {
            if (look != null && look.TryGetValue(key, out object? own) && own is SolidColorBrush dictionary) {
               Paint(dictionary, key, contrast);
            }
         }
      }
   }

   /// <summary>One brush: its system colour under high contrast where the key has one, else the given shade, else the colour it first had; its opacity is the first one, or full under high contrast.</summary>
   static void Paint(SolidColorBrush brush, string key, bool contrast, Shade? look = null) {
      // The first call stores the brush's colour as its first one; later calls never overwrite it.
      original.TryAdd(brush, (brush.Color, brush.Opacity));
      (Color color, double opacity) = original[brush];

      if (contrast && HighContrastPalette.Map.TryGetValue(key, out SystemColor system)) {
         color = SystemDisplay.Color(system);
         opacity = 1;
      } else if (look is { } shade) {
         color = ToColor(shade);
      }

      // Written only on a change, so bound elements are not told of a change that did not happen.
      if (brush.Color != color) {
         brush.Color = color;
      }

      if (brush.Opacity != opacity) {
         brush.Opacity = opacity;
      }
   }

   /// <summary>The colour a brush resource had before it was first repainted; its colour now under high contrast, or where it never was repainted.</summary>
   public static Color DarkColor(string key) {
      SolidColorBrush resource = (SolidColorBrush)Application.Current.Resources[key];

      // Read back from the stored first colours, which in the merged dictionary are the dark ones,
      // whatever look is on screen.
      return SystemDisplay.Current.HighContrast || !original.TryGetValue(resource, out (Color Color, double Opacity) stamp) ? resource.Color : stamp.Color;
   }

   /// <summary>A key's colour in <paramref name="look"/> (or the one shown now), from <see cref="LookPalette"/>. A key it doesn't know comes back transparent.</summary>
   public static Color ColorOf(string key, Look? look = null) {
      return LookPalette.Of(key, look ?? Current) is { } shade ? ToColor(shade) : Microsoft.UI.Colors.Transparent;
   }

   /// <summary>A shade as the colour it is.</summary>
   public static Color ToColor(Shade shade) {
      return Microsoft.UI.ColorHelper.FromArgb(shade.A, shade.R, shade.G, shade.B);
   }
}
