namespace Ralvotor.Core.Preferences;

/// <summary>Names the startup values Ralvotor puts at sign-in, tells them from the others, and reads one.</summary>
public static class StartupEntry
{
    public const string Name = "Ralvotor";

    /// <summary>What a copy of the app (the download, a test pack) puts its suffix after, so the copies
    /// can start at sign-in without taking each other's place.</summary>
    private const string Prefix = Name + " ";

    /// <summary>The argument the app is given when it is started at sign-in.</summary>
    public const string AtSignIn = "--startup";

    /// <summary>Whether a values name is one of Ralvotor's, whichever copy put it there.</summary>
    public static bool IsRalvotorName(string name) => name == Name || name.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>The name a copy of Ralvotor puts its startup value under — <see cref="Name"/> for the main pack, a name
    /// of its own when it is a copy of the app.</summary>
    /// <param name="packId">The pack's identifier, e.g. <c>RalvotorDesktop</c>.</param>
    public static string NameFor(string? packId)
    {
        // The main pack, or no pack at all, keeps the plain name, so existing startup values still
        // match.
        if (string.IsNullOrEmpty(packId) || packId.Equals("RalvotorDesktop", StringComparison.OrdinalIgnoreCase)) return Name;
        // The shared prefix is stripped and only ASCII letters and digits kept; for example
        // "RalvotorDesktop.Beta-2" gives "Beta2", hence "Ralvotor Beta2".
        string suffix = new([.. ((packId.StartsWith("RalvotorDesktop", StringComparison.OrdinalIgnoreCase) ? packId["RalvotorDesktop".Length..] : packId)).Where(char.IsAsciiLetterOrDigit)]);
        // A pack whose suffix has no usable characters left still gets a name of its own apart
        // from the main one.
        return Name + " " + (suffix.Length > 0 ? suffix : "Other");
    }

    /// <summary>The command to load at sign-in — the program quoted, then the flag.</summary>
    public static string Command(string program) => "\"" + program + "\" " + AtSignIn;

    /// <summary>True when the command loads this program at sign-in.</summary>
    public static bool IsCurrent(string command, string program) => command == Command(program);

    /// <summary>True when a command line carries the sign-in flag as one of its arguments.</summary>
    public static bool StartedAtSignIn(IEnumerable<string> arguments)
        => arguments.Any(argument => argument.Equals(AtSignIn, StringComparison.OrdinalIgnoreCase));

    /// <summary>The first byte of a value's Windows approval record is what the Task Manager keeps of a switch — the
    /// low bit set when somebody there turned the value off.</summary>
    public static StartupState Read(string? run, string program, byte[]? approved)
    {
        if (run is null || !SameProgram(run, program)) return StartupState.Disabled;
        // A value that points at another program reads as off, even if an approval record exists.
        return approved is { Length: > 0 } && (approved[0] & 1) == 1 ? StartupState.DisabledByUser : StartupState.Enabled;
    }

    /// <summary>The same program, named with or without quotes and arguments.</summary>
    public static bool Starts(string? command, string program) => command is not null && SameProgram(command, program);

    internal static bool SameProgram(string command, string program)
    {
        string trimmed = command.Trim();
        string? named = null;
        // An unclosed quote takes everything after it as the program path.
        if (trimmed.StartsWith('"')) { int close = trimmed.IndexOf('"', 1); named = close > 0 ? trimmed[1..close] : trimmed[1..]; }
        else { int space = trimmed.IndexOf(' '); named = space > 0 && !File.Exists(trimmed) ? trimmed[..space] : trimmed; }
        // Both sides are made full paths and compared ignoring case, so relative paths and case
        // differences still match.
        return string.Equals(Path.GetFullPath(named), Path.GetFullPath(program), StringComparison.OrdinalIgnoreCase);
    }
}
