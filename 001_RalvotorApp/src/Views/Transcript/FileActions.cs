using Ralvotor.App.Services;
using Ralvotor.Core;
using Ralvotor.Core.Files;
using Ralvotor.Core.Model;

namespace Ralvotor.App.Views.Transcript;

/// <summary>What a file link (docs/05 §8.3) does — one place, so every link acts the same.</summary>
internal static class FileActions
{
    /// <summary>Opening an image opens its made copy when that is on disk, else the image's
    /// own file.</summary>
    public static void OpenImage(ImageAttachment image)
    {
        // A null made copy, or one no longer on disk, falls back to the image's own file.
        var made = image.Source;
        Shell.OpenMade(made != null && System.IO.File.Exists(made) ? made : image.File);
    }

    /// <summary>
    /// Thin pass-throughs kept here so every link calls the same chain.
    /// </summary>
    public static void Reveal(string path) => Shell.Reveal(path);

    public static void Copy(string text) => ClipboardText.Copy(text);

    /// <summary>The hint a file link's tooltip carries — which action a click will take.</summary>
    public static string Hint(string? url, string? hint)
        => url is { Length: > 0 } link && Shell.WouldRun(link) && Shell.PlanFor(link).Way == OpenWay.ShowInFolder
            ? Loc.L("在文件资源管理器中显示", "Show in File Explorer")
            : hint ?? "";
}
