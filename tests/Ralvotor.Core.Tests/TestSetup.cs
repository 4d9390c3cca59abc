using System.Runtime.CompilerServices;
using Ralvotor.Core;

// Localizer and Settings are process-wide: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralvotor.Core.Tests;

/// <summary>
/// Every test runs against a support folder of its own run (never the real profile), in English,
/// and with the stand-in kernel of stubs/kernel as the kernel.
/// </summary>
internal static class TestSetup
{
    public static string Support { get; } = Path.Combine(Path.GetTempPath(), "ralvotor-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Start()
    {
        Directory.CreateDirectory(Support);
        Environment.SetEnvironmentVariable("RALVOTOR_SUPPORT", Support);
        Environment.SetEnvironmentVariable("RALVOTOR_KERNEL", Path.Combine(Root(), "stubs", "kernel", "kernel.js"));
        Localizer.Use("en");
    }

    private static string Root([CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", ".."));
}
