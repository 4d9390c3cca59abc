using System.Reflection;

namespace Ralvotor.App.Services;

/// <summary>The version this build carries, as it is shown and sent to the kernel.</summary>
internal static class AppVersion
{
    public static string Current { get; } =
        (typeof(AppVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(AppVersion).Assembly.GetName().Version?.ToString(3)
            ?? "0.0.0").Split('+')[0];
}
