using System.Globalization;

namespace Ralvotor.Core;

/// <summary>
/// The app speaks Chinese or English. Every sentence is written in both, and the choice is made
/// when it is read, so a change of language reaches whatever is shown again. The App knows this
/// class as <c>Loc</c>.
/// </summary>
public static class Localizer
{
    private static volatile bool chinese = Chooses(Environment.GetEnvironmentVariable("RALVOTOR_LANG"));

    /// <summary>Raised after the language has changed.</summary>
    public static event Action? Changed;

    public static Language Current => chinese ? Language.Zh : Language.En;

    /// <summary>The code the settings and the kernel use: "zh" or "en".</summary>
    public static string Code => chinese ? "zh" : "en";

    /// <summary>A specific culture of the language in force, for dates and numbers.</summary>
    public static CultureInfo Culture
    {
        get
        {
            CultureInfo current = CultureInfo.CurrentCulture;
            bool matches = !string.IsNullOrEmpty(current.Name) && current.TwoLetterISOLanguageName == Code;
            return matches ? current : CultureInfo.GetCultureInfo(chinese ? "zh-CN" : "en-US");
        }
    }

    public static string L(string chinese, string english) => Localizer.chinese ? chinese : english;

    /// <summary>"zh", "en", or anything else for the system's language.</summary>
    public static void Use(string? choice)
    {
        bool wanted = Chooses(choice);
        if (wanted == chinese) return;
        chinese = wanted;
        Changed?.Invoke();
    }

    private static bool Chooses(string? choice) => choice switch
    {
        "zh" => true,
        "en" => false,
        // Windows' own language: the controls' culture may have been set to the saved pick at launch.
        _ => CultureInfo.InstalledUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase),
    };
}
