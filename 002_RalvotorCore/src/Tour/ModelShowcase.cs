using System.Text.Json;
using Ralvotor.Core.Account;

namespace Ralvotor.Core.Tour;

/// <summary>The models the welcome page shows, dealt into at most <c>Cards</c>
/// provider cards.</summary>
public static class ModelShowcase
{
    /// <summary>The providers the welcome page shows, named as on the wire.</summary>
    public static readonly IReadOnlyList<string> Providers = ["anthropic", "openai", "google"];

    public const int Cards = 3;
    public const int LinesPerCard = 3;
    public const double Gap = 10d;
    public const double LineHeight = 27d;

    /// <param name="body">The body <c>/api/models</c> answered with.</param>
    public static IReadOnlyList<ShowcaseModel> Read(JsonElement body)
    {
        var models = new List<ShowcaseModel>();
        foreach (var item in Json.Items(body, "models"))
        {
            var id = Json.Str(item, "id");
            if (id is null or "") continue;
            var name = Json.Str(item, "name");
            if (name is null or "") continue;
            // A model without a wire id of its own cannot be shown as one.
            var model = Json.Str(item, "model");
            if (model is null or "") continue;
            var provider = Json.Str(item, "provider");
            if (provider is null || !Providers.Contains(provider)) continue;
            // The price comes from pi.cost when present, else from overrides.cost. With neither,
            // the output price and its tier stay null rather than zero.
            var cost = Json.Field(item, "pi") is { } pi && Json.Field(pi, "cost") is { } direct
                ? direct
                : Json.Field(item, "overrides") is { } overrides && Json.Field(overrides, "cost") is { } nested
                    ? nested
                    : (JsonElement?)null;
            // Without a vendor field the provider name is capitalised as it stands, so "openai"
            // becomes "Openai".
            models.Add(new ShowcaseModel(id, name, provider,
                Json.Str(item, "vendor") ?? Capitalized(provider),
                cost is { } c ? Json.Number(c, "output") : null));
        }
        return models;
    }

    /// <param name="path">The catalog file to read.</param>
    public static IReadOnlyList<ShowcaseModel> ReadFile(string path)
    {
        // A missing path or file yields an empty list rather than an error, which lets Pick fall
        // back to the other list.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return [];
        try { return Read(Json.Parse(File.ReadAllText(path))); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Write($"tour: the model list in {path} could not be read: {e.Message}");
            return [];
        }
    }

    /// <summary>The fetched list when it names more than one provider, otherwise the
    /// bundled one unless that is empty.</summary>
    public static IReadOnlyList<ShowcaseModel> Pick(IReadOnlyList<ShowcaseModel> inHand,
        IReadOnlyList<ShowcaseModel> bundled) =>
        inHand.Select(model => model.Provider).Distinct().Count() > 1 || bundled.Count == 0
            ? inHand : bundled;

    public static IReadOnlyList<ShowcaseGroup> Groups(IReadOnlyList<ShowcaseModel> models)
    {
        // This list keeps providers in first-seen order, so Take(Cards) keeps the first three met
        // in the catalogue and drops later ones.
        var providers = new List<string>();
        var byProvider = new Dictionary<string, List<ShowcaseModel>>();
        foreach (var model in models)
        {
            if (!byProvider.TryGetValue(model.Provider, out var group))
            {
                providers.Add(model.Provider);
                byProvider[model.Provider] = group = [];
            }
            group.Add(model);
        }
        return [.. providers.Take(Cards).Select(provider =>
        {
            var all = byProvider[provider];
            // A card with more than LinesPerCard models shows one fewer, leaving a row for the
            // count left out. Five models give 2 lines and More 3; exactly three give 3 lines and
            // More 0.
            var lines = all.Count > LinesPerCard ? all.Take(LinesPerCard - 1).ToList() : all;
            // The card takes its vendor from the provider's first model.
            var vendor = all[0].Vendor;
            var family = ModelFamily.Name(provider, vendor);
            return new ShowcaseGroup(provider, family, vendor,
                [.. lines.Select(model => new ShowcaseLine(model, Credit(model.OutputPrice)))],
                all.Count - lines.Count);
        })];
    }

    /// <summary>A price tier from one to four for the million-token output price.
    /// <c>null</c> when the catalog has no price to read.</summary>
    public static int? Credit(double? output) => output switch
    {
        <= 0 or null => null,
        <= 5 => 1,
        <= 10 => 2,
        <= 20 => 3,
        _ => 4,
    };

    /// <summary>The line ids of all cards, row by row, left to right within a row.</summary>
    public static IReadOnlyList<string> Walk(IReadOnlyList<ShowcaseGroup> groups)
    {
        // There are as many rows as the longest card has lines. Shorter cards are skipped in rows
        // they lack.
        var rows = groups.Count == 0 ? 0 : groups.Max(group => group.Lines.Count);
        return [.. Enumerable.Range(0, rows).SelectMany(row => groups
            .Where(group => row < group.Lines.Count)
            .Select(group => group.Lines[row].Id))];
    }

    /// <summary>One width for every card: wide enough for the widest name, at least
    /// 160 and at most 230, and no more than each card's share of the page.</summary>
    public static double CardWidth(double widestName, int cards)
    {
        const double dot = 16d;
        const double face = 29d;
        const double maximum = 600d;
        // A widest name of 100.4 gives 101 + 10 + 29 + 16 + 10 + 2 = 168.
        var natural = Math.Ceiling(widestName) + Gap + face + dot + Gap + 2d;
        // With three cards each gets (600 - 20) / 3 ≈ 193.3. This share is applied after the 160
        // floor, so it can push a card below 160; 230 caps last.
        var available = (maximum - Math.Max(cards - 1, 0) * Gap) / Math.Max(cards, 1);
        return Math.Min(Math.Min(Math.Max(natural, 160), available), 230);
    }

    /// <summary>A header and the rows of the provider with the most of them, so every
    /// card on the welcome page is the same height.</summary>
    public static double CardHeight(IReadOnlyList<ShowcaseGroup> groups)
    {
        const double header = 46d;
        // A "more" entry takes a row of its own. Two lines plus more make 3 rows, so 46 + 81 + 10
        // = 137.
        var rows = groups.Count == 0 ? 0 : groups.Max(group => group.Lines.Count + (group.More > 0 ? 1 : 0));
        return header + rows * LineHeight + Gap;
    }

    /// <summary>The width of several cards set end to end at one <c>Gap</c>, where
    /// <c>CardWidth</c> is one card's share of the same measure.</summary>
    public static double Total(double cardWidth, int cards) =>
        cards * cardWidth + Math.Max(cards - 1, 0) * Gap;

    private static string Capitalized(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
}
