using Ralvotor.Core.Model;
using System.Text.Json.Nodes;

namespace Ralvotor.Core.Shell;

/// <summary>A window in the saved set — the tabs it carried, by id where a tab was a kept run and null where it
/// was Home, the one that was up, and the frame it sat at.</summary>
public sealed record SavedWindow(IReadOnlyList<string?> Tabs, int Selected, SavedFrame? Frame);

/// <summary>A window brought back from the setting: its tabs resolved back to live ones, the one that was up,
/// and its frame.</summary>
public sealed record WindowToOpen(IReadOnlyList<TaskItem?> Tabs, int Selected, SavedFrame? Frame);

/// <summary>The windows open when Ralvotor last quit, kept so the next launch opens them again — their tabs,
/// each window's own frame with them, at the size and place they were left.</summary>
public static class OpenTabs
{
    /// <summary>The key under <c>ui.*</c> that keeps them.</summary>
    public const string SettingKey = "openTabs";

    /// <summary>The whole set as the setting's value: an array of windows, each its <c>tabs</c> (an array of run
    /// ids or nulls), its <c>selected</c> tab and its <c>frame</c>. Every window is saved, so
    /// quitting with three open loses none of them.</summary>
    public static JsonArray ToJson(IEnumerable<SavedWindow> windows) =>
        new(windows.Select(window => new JsonObject
        {
            ["tabs"] = new JsonArray(window.Tabs.Select(id => id is null ? null : (JsonNode?)JsonValue.Create(id)).ToArray()),
            ["selected"] = window.Selected,
            ["frame"] = window.Frame?.ToJson()
        }).ToArray());

    /// <summary>The windows read back out of the setting, in order. A node that isn't an array reads as no
    /// windows; an entry without a tabs array, or with no usable tab in it, is skipped; a selected tab that
    /// isn't a number reads as the first.</summary>
    public static IReadOnlyList<SavedWindow> From(JsonNode? node)
    {
        if (node is not JsonArray windows) return [];
        var kept = new List<SavedWindow>();
        foreach (var entry in windows)
        {
            // An entry without a tabs array is dropped whole, frame and selection included.
            if (entry is not JsonObject window || window["tabs"] is not JsonArray tabs) continue;
            var ids = new List<string?>();
            // A null slot stands for Home and is kept; an empty string or any non-string value is
            // skipped, so later slots move up.
            foreach (var tab in tabs)
                if (tab is null)
                    ids.Add(null);
                else if (tab is JsonValue value && value.TryGetValue(out string? id) && id.Length > 0)
                    ids.Add(id);
            // A window with no tab left is no window.
            if (ids.Count == 0) continue;
            // A fractional selection truncates toward zero, so 2.9 picks the third tab.
            var selected = window["selected"] is JsonValue pick && SavedFrame.Number(pick) is { } at && double.IsFinite(at) ? (int)at : 0;
            // The clamp is taken over the ids kept, so a selection past the end lands on the last
            // surviving tab.
            kept.Add(new SavedWindow(ids, Math.Clamp(selected, 0, ids.Count - 1), SavedFrame.From(window["frame"])));
        }
        return kept;
    }

    /// <summary>The size and place the first window of the set was left at, null when the set holds none —
    /// the one to apply to the window Ralvotor opens first.</summary>
    public static SavedFrame? FrontFrame(JsonNode? node) => From(node).FirstOrDefault()?.Frame;

    /// <summary>The live tabs a set of saved windows means: each saved id resolved against the tabs that still
    /// exist, in order (deleted and unopenable ones leave their slot). A window left with no tab at all is
    /// dropped.</summary>
    public static IReadOnlyList<WindowToOpen> Resolve(IReadOnlyList<SavedWindow> saved, Func<string, TaskItem?> find)
    {
        var kept = new List<WindowToOpen>();
        foreach (var window in saved)
        {
            var tabs = new List<TaskItem?>();
            var selected = 0;
            // Doubles are tracked per window here and across earlier windows through kept, so a
            // run opens in one place only.
            var seen = new HashSet<string>();
            for (var index = 0; index < window.Tabs.Count; index++)
            {
                var id = window.Tabs[index];
                TaskItem? tab = null;
                if (id is not null)
                {
                    var found = find(id);
                    // A double within or across the windows shows once: the window that claims a run first
                    // keeps it.
                    if (found is null || !seen.Add(id) || kept.Any(other => other.Tabs.Contains(found))) continue;
                    tab = found;
                }
                // The selection follows the last kept tab at or before the saved index: saved [A,
                // gone, B] with 1 selected picks A, since the gone slot is skipped.
                if (index <= window.Selected) selected = tabs.Count;
                tabs.Add(tab);
            }
            // Home slots count as tabs, so a window of only Home tabs still opens; one whose ids
            // all failed is dropped.
            if (tabs.Count > 0) kept.Add(new WindowToOpen(tabs, selected, window.Frame));
        }
        return kept;
    }
}
