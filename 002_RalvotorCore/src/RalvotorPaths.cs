namespace Ralvotor.Core;

/// <summary>
/// Where the app keeps its things, and how a folder is shown. Nothing here creates a folder.
/// </summary>
public static class RalvotorPaths
{
    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// The app's data folder. <c>RALVOTOR_SUPPORT</c> moves it, so that two copies (or the tests)
    /// can keep their data side by side.
    /// </summary>
    public static string Support =>
        Environment.GetEnvironmentVariable("RALVOTOR_SUPPORT") is { Length: > 0 } chosen
            ? chosen
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralvotor");

    public static string Logs => Path.Combine(Support, "logs");

    /// <summary>The sealed sign-in.</summary>
    public static string AccountFile => Path.Combine(Support, "account.bin");

    /// <summary>Where new tasks work: the folder chosen in settings, else the home folder.</summary>
    public static string DefaultFolder =>
        Settings.GetString("defaultFolder") is { Length: > 0 } chosen ? chosen : Home;

    /// <summary>Where exported conversations go.</summary>
    public static string ExportFolder => Path.Combine(Home, "Downloads");

    /// <summary>A folder as the owner reads it: no trailing separator, the home folder as ~.</summary>
    public static string Label(string folder)
    {
        if (folder.Length == 0) return "";
        string trimmed = Path.TrimEndingDirectorySeparator(folder);
        string home = Path.TrimEndingDirectorySeparator(Home);
        if (home.Length == 0 || !trimmed.StartsWith(home, StringComparison.OrdinalIgnoreCase)) return trimmed;
        if (trimmed.Length == home.Length) return "~";
        return trimmed[home.Length] is '/' or '\\' ? "~" + trimmed[home.Length..] : trimmed;
    }
}
