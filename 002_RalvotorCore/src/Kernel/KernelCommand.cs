namespace Ralvotor.Core.Kernel;

/// <summary>
/// How the kernel is run: the Node runtime and the kernel's script shipped beside the app, in
/// <c>kernel/</c>. A debug build may instead run the script that <c>RALVOTOR_KERNEL</c> names, with
/// the <c>node</c> found on PATH.
/// </summary>
public sealed class KernelCommand
{
    private KernelCommand(string node, string script)
    {
        Node = node;
        Script = script;
    }

    /// <summary>The node executable.</summary>
    public string Node { get; }

    /// <summary>The kernel's entry script.</summary>
    public string Script { get; }

    /// <summary>Everything Node is given on its command line.</summary>
    public IEnumerable<string> Arguments => [Script];

    /// <summary>The kernel that ships with the app, or the one named for a debug run; null when there is none.</summary>
    public static KernelCommand? Resolve()
    {
#if DEBUG
        if (Environment.GetEnvironmentVariable("RALVOTOR_KERNEL") is { Length: > 0 } script)
            return File.Exists(script) && OnPath(OperatingSystem.IsWindows() ? "node.exe" : "node") is { } found
                ? new KernelCommand(found, Path.GetFullPath(script)) : null;
#endif
        string folder = Path.Combine(AppContext.BaseDirectory, "kernel");
        string node = Path.Combine(folder, OperatingSystem.IsWindows() ? "node.exe" : "node");
        string main = Path.Combine(folder, "main.js");
        return File.Exists(node) && File.Exists(main) ? new KernelCommand(node, main) : null;
    }

    private static string? OnPath(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(folder => Path.Combine(folder, name))
            .FirstOrDefault(File.Exists);

    private static readonly string[] Passed =
    [
        "SystemRoot", "windir", "ComSpec", "PATH", "PATHEXT", "TEMP", "TMP", "USERPROFILE", "HOMEDRIVE", "HOMEPATH",
        "APPDATA", "LOCALAPPDATA", "ProgramData", "ProgramFiles", "ProgramFiles(x86)", "ProgramW6432", "USERNAME",
        "COMPUTERNAME", "NUMBER_OF_PROCESSORS", "PROCESSOR_ARCHITECTURE", "OS", "HOME", "TMPDIR", "LANG",
        "HTTP_PROXY", "HTTPS_PROXY", "NO_PROXY", "http_proxy", "https_proxy", "no_proxy",
    ];

    /// <summary>The whole environment the kernel sees: what Node and the programs it runs need.</summary>
    public static IEnumerable<KeyValuePair<string, string?>> KernelEnvironment()
    {
        foreach (string name in Passed)
            if (Environment.GetEnvironmentVariable(name) is { } value)
                yield return new(name, value);
    }
}
