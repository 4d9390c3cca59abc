using Ralvotor.Core.Model;

namespace Ralvotor.Core.Shell;

/// <summary>The closed-tab stack: every close keeps the tab's run by id, Home never. A run closed again
/// moves to the top. Bounded, so a long session's closes don't keep growing: past the capacity the oldest
/// close is dropped.</summary>
public sealed class ClosedTabs
{
    /// <summary>
    /// Past 25 entries the oldest close is dropped to make room for the newest.
    /// </summary>
    public const int Capacity = 25;

    private readonly List<string> ids = [];

    public int Count => ids.Count;

    public void Push(string? id)
    {
        // Home has no id and so is never kept.
        if (id is null) return;
        // Taking the id out before adding it keeps each run once and moves a repeat close to the
        // top.
        ids.Remove(id);
        ids.Add(id);
        if (ids.Count > Capacity) ids.RemoveAt(0);
    }

    /// <summary>The id last closed that <paramref name="usable"/> still takes, for the caller to turn into a tab —
    /// ids it refuses are dropped on the way — or null once the stack has run out.</summary>
    public string? Pop(Func<string, bool> usable)
    {
        while (ids.Count > 0)
        {
            var id = ids[^1];
            // Refused ids are removed for good, not put back, so a later Pop never sees them
            // again.
            ids.RemoveAt(ids.Count - 1);
            if (usable(id)) return id;
        }
        return null;
    }
}
