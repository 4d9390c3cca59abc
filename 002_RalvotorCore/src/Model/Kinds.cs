using System;

namespace Ralvotor.Core.Model;

public static class Kinds
{
    /// <summary>The lower-case form the JSON API uses.</summary>
    public static string Wire(this TaskState value) => value.ToString().ToLowerInvariant();
    public static string Wire(this RunMode value) => value.ToString().ToLowerInvariant();
    public static string Wire(this ThinkLevel value) => value.ToString().ToLowerInvariant();

    /// <summary>
    /// Returns null for null, empty, unknown or numeric text: only a member's name is taken. Case
    /// is ignored, so "HIGH" and the Wire output both parse back.
    /// </summary>
    public static T? Parse<T>(string? wire) where T : struct, Enum =>
        wire is { Length: > 0 } &&
        Enum.GetNames<T>().Any(name => name.Equals(wire, StringComparison.OrdinalIgnoreCase))
            ? Enum.Parse<T>(wire, ignoreCase: true) : null;

    /// <summary>How deep the model thinks, as shown to the user.</summary>
    public static string Label(this ThinkLevel level) => level switch
    {
        ThinkLevel.Low => Localizer.L("低", "Low"),
        ThinkLevel.Medium => Localizer.L("中", "Medium"),
        ThinkLevel.High => Localizer.L("高", "High"),
        _ => Localizer.L("最高", "Max"),
    };

    /// <summary>
    /// Every value other than Low, Medium and High, undefined ones included, gets the Max text, as
    /// in Label.
    /// </summary>
    public static string Note(this ThinkLevel level) => level switch
    {
        ThinkLevel.Low => Localizer.L("最快，适合简单的事", "Fastest, for simple things"),
        ThinkLevel.Medium => Localizer.L("平衡", "Balanced"),
        ThinkLevel.High => Localizer.L("想得更细，慢一些", "More careful, a bit slower"),
        _ => Localizer.L("最慢，最费额度", "Slowest, uses the most credit"),
    };

    /// <summary>
    /// Anything other than Auto is shown as manual.
    /// </summary>
    public static string Label(this RunMode mode) =>
        mode == RunMode.Auto ? Localizer.L("自动", "Auto") : Localizer.L("手动", "Manual");

    public static string Note(this RunMode mode) => mode == RunMode.Auto
        ? Localizer.L("自己往下做，撤销不了的操作才问", "Works on its own, asks only before what cannot be undone")
        : Localizer.L("动文件、跑命令之前都先问", "Asks before changing files or running commands");
}
