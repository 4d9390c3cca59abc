/*
 * Builds bilingual transcript status texts and tells audio attachments apart by file extension,
 * ignoring case.
 */
namespace Ralvotor.Core.Text;

public static class TranscriptText
{
    public static string Elapsed(TimeSpan time)
    {
        // Truncates to whole seconds and clamps negatives to zero, so 125.9s reads as 2m 5s.
        var seconds = Math.Max(0, (int)time.TotalSeconds);
        return seconds >= 60 ? Localizer.L($"{seconds / 60} 分 {seconds % 60} 秒", $"{seconds / 60}m {seconds % 60}s") : Localizer.L($"{seconds} 秒", $"{seconds}s");
    }

    /// <summary>Appended to the status line while a confirmation timer is live, so the deadline is visible.</summary>
    public static string Countdown(DateTimeOffset deadline, DateTimeOffset now)
    {
        // Rounds up, so 0.2s left still shows 1s; once the deadline has passed it shows 0s.
        var seconds = Math.Max(0, (int)Math.Ceiling((deadline - now).TotalSeconds));
        return Localizer.L($" · {seconds} 秒后自动取消", $" · cancels itself in {seconds}s");
    }

    /// <summary>
    /// Numbers from one only when several images share the label, e.g. index 0 of 2 gives "Photo
    /// 1".
    /// </summary>
    public static string ImageLink(string label, int index, int count) => count == 1 ? label : $"{label} {index + 1}";

    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase) { ".mp3", ".wav", ".m4a", ".aac", ".aiff", ".caf" };

    public static bool IsAudio(string path) => AudioExtensions.Contains(Path.GetExtension(path));
}
