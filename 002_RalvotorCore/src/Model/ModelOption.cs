/*
 * Describes one model from the sidecar catalog: FromSpec builds it from JSON with defaults for
 * optional fields, and Spec writes it back without the note. Nearest maps a requested thinking
 * level onto the ones the model supports. Equality and hashing use only Id, so two options with
 * the same Id match whatever their other fields.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralvotor.Core.Model;

/// <summary>A model in the sidecar's catalog snapshot.</summary>
public sealed class ModelOption(string id, string name, string piId, string provider, string vendor,
    IReadOnlyList<ThinkLevel> think, string note = "") : IEquatable<ModelOption>
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string PiId { get; } = piId;
    public string Provider { get; } = provider;
    public string Vendor { get; } = vendor;
    /// <summary>
    /// An empty list means the model accepts every ThinkLevel value.
    /// </summary>
    public IReadOnlyList<ThinkLevel> Think { get; } = think.Count > 0 ? think : Enum.GetValues<ThinkLevel>();
    public string Note { get; } = note;

    /// <summary>The level itself if supported, else the highest supported one below it, else the first supported one.</summary>
    public ThinkLevel Nearest(ThinkLevel level)
    {
        if (Think.Contains(level))
        {
            return level;
        }
        // Levels compare by the enum's underlying order; if nothing lower is supported, the first
        // listed level is used, so a request below every supported level returns Think[0].
        var lower = Think.Where(each => each < level).ToList();
        return lower.Count > 0 ? lower.Max() : Think.Count > 0 ? Think[0] : level;
    }

    /// <summary>
    /// Think levels go out as wire strings through Kinds.Wire, under the same "piID" key FromSpec
    /// reads back; Note is not included.
    /// </summary>
    public JsonObject Spec() => new()
    {
        ["id"] = Id,
        ["name"] = Name,
        ["piID"] = PiId,
        ["provider"] = Provider,
        ["vendor"] = Vendor,
        ["think"] = new JsonArray(Think.Select(level => (JsonNode)Kinds.Wire(level)).ToArray()),
    };

    /// <summary>
    /// Returns null unless id, name and piID are all strings. Think names that do not parse are
    /// dropped, and if none remain the constructor widens the list to all levels.
    /// </summary>
    public static ModelOption? FromSpec(JsonElement spec)
    {
        if (Json.Str(spec, "id") is not { } id
            || Json.Str(spec, "name") is not { } name
            || Json.Str(spec, "piID") is not { } piId)
        {
            return null;
        }
        return new ModelOption(id, name, piId,
            Json.Str(spec, "provider") ?? "anthropic",
            Json.Str(spec, "vendor") ?? "Anthropic",
            Json.Strings(spec, "think").Select(Kinds.Parse<ThinkLevel>).OfType<ThinkLevel>().ToList(),
            Json.Str(spec, "note") ?? "");
    }

    /// <summary>
    /// Compared by Id alone, with a matching ordinal hash, so two options with the same Id are
    /// equal even if their names differ.
    /// </summary>
    public bool Equals(ModelOption? other) => other is not null && Id == other.Id;
    public override bool Equals(object? obj) => obj is ModelOption other && Equals(other);
    public override int GetHashCode() => Id.GetHashCode(StringComparison.Ordinal);
    public override string ToString() => Name;
}
