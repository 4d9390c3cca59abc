using System.IO;
using Ralvotor.App.Services;
using Ralvotor.Core;
using Ralvotor.Core.Preferences;
using Microsoft.UI;
using Microsoft.UI.Windowing;

namespace Ralvotor.App.Views.WindowShell;

/// <summary>
/// The windows' shared chrome: the title-bar icon, and the caption buttons coloured from the
/// palette, so minimise/maximise/close carry the app's theme instead of the OS colours.
/// </summary>
internal static class WindowChrome
{
    static readonly string IconFile = Path.Combine(AppContext.BaseDirectory, "Assets", "Ralvotor.ico");

    /// <summary>Dresses a window's own title bar with the icon and the caption colours.</summary>
    public static void Dress(AppWindow window)
    {
        SetIcon(window);
        CaptionButtons(window.TitleBar, RalvotorLook.Current);
    }

    /// <summary>
    /// Sets the window's icon from the packaged file.
    /// </summary>
    public static void SetIcon(AppWindow window)
    {
        // A missing icon file is logged and skipped instead of letting SetIcon fail.
        if (!File.Exists(IconFile))
        {
            Log.Write($"window: no icon at {IconFile}");
            return;
        }

        try
        {
            window.SetIcon(IconFile);
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or ArgumentException)
        {
            Log.Write($"window: the icon was not taken ({e.Message})");
        }
    }

    /// <summary>
    /// Re-skins the caption buttons. They follow the palette, so the Look setting can move them
    /// together with the window.
    /// </summary>
    public static void CaptionButtons(AppWindowTitleBar bar, Look look)
    {
        var foreground = RalvotorLook.ColorOf("TitleButtonForegroundActive", look);
        // Transparent backgrounds let the title bar's own colour show behind the buttons.
        bar.ButtonBackgroundColor = Colors.Transparent;
        bar.ButtonInactiveBackgroundColor = Colors.Transparent;
        bar.ButtonForegroundColor = foreground;
        bar.ButtonInactiveForegroundColor = RalvotorLook.ColorOf("TitleButtonForeground", look);
        bar.ButtonHoverBackgroundColor = RalvotorLook.ColorOf("TitleButtonHoverBrush", look);
        bar.ButtonPressedBackgroundColor = RalvotorLook.ColorOf("TitleButtonPressedBrush", look);
        // Null falls back to the system's hover and pressed foregrounds.
        bar.ButtonHoverForegroundColor = null;
        bar.ButtonPressedForegroundColor = null;
    }

    /// <summary>
    /// The window's display scale, 1 at 100%.
    /// </summary>
    public static double Scale(AppWindow window)
    {
        var dpi = ShellNative.GetDpiForWindow(Win32Interop.GetWindowFromWindowId(window.Id));
        // 96 DPI is 100%, so 144 gives 1.5. A result of 0, when the DPI cannot be read, falls back
        // to 1.
        return dpi != 0 ? dpi / 96.0 : 1;
    }
}
