using System.Globalization;

namespace Ralvotor.Core.Preferences;

/// <summary>
/// The language picked in Settings during this run. Windows' own texts (menus, the tab strip's
/// buttons) keep the language Ralvotor started with until it starts again.
/// </summary>
public static class LanguageOverride
{
    /// <summary>"system", "zh" or "en"; null until something is picked in this run.</summary>
    public static string? Picked { get; set; }

    /// <summary>Whether the controls, started in <paramref name="currentUiCultureName"/>, speak another language than the pick.</summary>
    public static bool NeedsReopen(string currentUiCultureName)
    {
        if (Picked is null) return false;
        string wanted = Picked is "zh" or "en" ? Picked : CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
        return !currentUiCultureName.StartsWith(wanted, StringComparison.OrdinalIgnoreCase);
    }
}
