using System.Diagnostics;
using System.Globalization;
using Ralvotor.Core;

namespace Ralvotor.App.Services;

/// <summary>
/// Starting Ralvotor again: the new instance waits for the old one to be gone, and Windows' own
/// texts come up in the language chosen.
/// </summary>
internal static class Relaunch
{
    private const string From = "--restarted-from=";

    /// <summary>Waits (at most ten seconds) for the instance that started this one to exit.</summary>
    public static void WaitForPrevious(string[] args)
    {
        if (args.FirstOrDefault(arg => arg.StartsWith(From, StringComparison.Ordinal)) is not { } marker
            || !int.TryParse(marker[From.Length..], CultureInfo.InvariantCulture, out int id)) return;
        try
        {
            using var previous = Process.GetProcessById(id);
            previous.WaitForExit(TimeSpan.FromSeconds(10));
        }
        catch (ArgumentException) { }   // already gone
    }

    /// <summary>The language of the controls Windows provides, from RALVOTOR_LANG or the saved choice.</summary>
    public static void SetControlsLanguage()
    {
        string? chosen = Environment.GetEnvironmentVariable("RALVOTOR_LANG") is { Length: > 0 } forced ? forced : Settings.GetString("language");
        string? culture = chosen switch { "zh" => "zh-CN", "en" => "en-US", _ => null };
        if (culture is null) return;
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(culture);
        try { Microsoft.Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride = culture; }
        catch (Exception error) when (error is System.Runtime.InteropServices.COMException or InvalidOperationException or UnauthorizedAccessException)
        {
            Log.Write($"language: the controls keep Windows' language ({error.Message})");
        }
    }

    /// <summary>A restart would cut no task short.</summary>
    public static bool CanNow => App.Kernel?.Mirror.Tasks.Any(task => task.IsBusy) != true;

    /// <summary>Starts a new Ralvotor and quits this one.</summary>
    public static void Now()
    {
        if (!CanNow || Environment.ProcessPath is not { } program) return;
        Log.Write("app: restarting");
        try { Process.Start(new ProcessStartInfo(program) { ArgumentList = { From + Environment.ProcessId } })?.Dispose(); }
        catch (System.ComponentModel.Win32Exception error)
        {
            Log.Write($"app: could not restart ({error.Message})");
            return;
        }
        App.Current.Quit();
    }
}
