namespace Ralvotor.Core.Tour;

/// <summary>Which card name is lit at a moment, computed from one shared walk so all
/// cards agree on it.</summary>
public static class ModelLight
{
    /// <summary>How long the first name holds before the light starts moving.</summary>
    public const double Rest = 2.4;

    /// <summary>The gap between one lighting and the next.</summary>
    public const double Pace = 1.3;

    /// <summary>How long the hand-over from one name to the next takes.</summary>
    public const double Fade = 0.45;

    /// <summary>How lit the name <c>id</c> is, from 0 to 1.</summary>
    public static double Lit(string id, IReadOnlyList<string> walk, string? current,
        double seconds, bool reduced)
    {
        var (from, to, weight) = State(walk, current, seconds, reduced);
        var fraction = Ease.InOut.Value(weight);
        if (from == to) return id == to ? 1 : 0;
        return id == to ? fraction : id == from ? 1 - fraction : 0;
    }

    /// <summary>Which two names the light is fading between and how far it has moved.</summary>
    public static (string From, string To, double Weight) State(
        IReadOnlyList<string> walk, string? current, double seconds, bool reduced)
    {
        // An empty walk returns null names, which match no id, so Lit gives 0 for all.
        if (walk.Count == 0) return (null!, null!, 1);
        var headlined = current is not null && walk.Contains(current) ? current : walk[0];
        // A current id not in the walk falls back to the first entry.
        if (reduced || walk.Count < 2 || seconds < Rest) return (headlined, headlined, 1);
        var headline = current is null ? -1 : IndexOf(walk, current);
        var played = (int)Math.Floor((seconds - Rest) / Pace);
        var next = Mod(headline + 1 + played, walk.Count);
        // On the first step the light leaves the headlined name rather than a computed one.
        var from = played == 0 ? headlined : walk[Mod(headline + played, walk.Count)];
        // At 3.0 s played is 0 and the weight is 0.6 / 0.45, clamped to 1. Each step fades over
        // 0.45 s of its 1.3 s.
        var weight = (seconds - Rest - played * Pace) / Fade;
        return (from, walk[next], Math.Clamp(weight, 0, 1));
    }

    private static int IndexOf(IReadOnlyList<string> walk, string id)
    {
        for (var i = 0; i < walk.Count; i++) if (walk[i] == id) return i;
        return -1;
    }

    /// <summary>
    /// This keeps the index non-negative when headline is -1.
    /// </summary>
    private static int Mod(int value, int count) => (value % count + count) % count;
}
