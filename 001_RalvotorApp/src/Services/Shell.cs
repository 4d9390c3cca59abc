using System.Diagnostics;
using Ralvotor.Core;
using Ralvotor.Core.Files;

namespace Ralvotor.App.Services;

/// <summary>How a path would be opened.</summary>
public sealed record OpenPlan(OpenWay Way);

/// <summary>
/// Opening things with the Windows shell: pages in the browser, the files the engine made (a file
/// that would run something is shown in File Explorer instead), and "Open with".
/// </summary>
public static class Shell
{
    /// <summary>What double-clicking would run rather than open.</summary>
    private static readonly HashSet<string> Runs = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".bat", ".cmd", ".msi", ".msix", ".appx", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse",
        ".wsf", ".wsh", ".scr", ".pif", ".lnk", ".url", ".hta", ".cpl", ".reg", ".jar", ".application",
    };

    /// <summary>Hands a page, a file or a settings address to Windows.</summary>
    public static void Open(string target)
    {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose(); }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            Log.Write($"shell: {target} did not open ({error.Message})");
        }
    }

    /// <summary>A page the kernel wants shown: a web page in the browser, a local page as a made file.</summary>
    public static void OpenWebPage(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var address))
            Log.Write($"shell: {url} is not an address");
        else if (address.Scheme is "http" or "https")
            Open(address.AbsoluteUri);
        else if (address.IsFile)
            OpenMade(address.LocalPath);
        else
            Log.Write($"shell: {address.Scheme} addresses are not opened");
    }

    public static bool WouldRun(string path) => Runs.Contains(Path.GetExtension(path));

    public static OpenPlan PlanFor(string path) => new(
        Directory.Exists(path) ? OpenWay.OpenFolder
        : !File.Exists(path) ? OpenWay.Refuse
        : WouldRun(path) ? OpenWay.ShowInFolder
        : OpenWay.Open);

    /// <summary>Opens a file or folder the engine made, as its plan says.</summary>
    public static void OpenMade(string path)
    {
        switch (PlanFor(path).Way)
        {
            case OpenWay.Open or OpenWay.OpenFolder: Open(path); break;
            case OpenWay.ShowInFolder: Reveal(path); break;
            default: Log.Write($"shell: {path} is not there to open"); break;
        }
    }

    /// <summary>File Explorer, with the path selected.</summary>
    public static void Reveal(string path)
    {
        try { Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { "/select," + path } })?.Dispose(); }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Log.Write($"shell: {path} was not shown in File Explorer ({error.Message})");
        }
    }

    public static bool CanOpenWith(string path) => File.Exists(path);

    /// <summary>Windows' "Open with" dialog for a file.</summary>
    public static unsafe void OpenWith(string path, nint owner)
    {
        const uint Exec = 0x4, AllowRegistration = 0x1, RegisterExtension = 0x10;
        fixed (char* file = path)
        {
            var info = new ShellNative.OpenAsInfo { pcszFile = file, oaifInFlags = Exec | AllowRegistration | RegisterExtension };
            int result = ShellNative.SHOpenWithDialog(owner, ref info);
            if (result < 0 && result != unchecked((int)0x800704C7))   // cancelled
                Log.Write($"shell: Open with failed for {path} (0x{result:X})");
        }
    }
}
