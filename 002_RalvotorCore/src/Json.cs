using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;

namespace Ralvotor.Core;

/// <summary>
/// Tolerant readers over what the kernel and the account service send, and the one place that
/// reads and writes wire JSON. A reader never throws: a missing property, a JSON null, a value of
/// the wrong kind or a container that is not an object all read as null (or as nothing).
/// </summary>
public static class Json
{
    /// <summary>One line, and Chinese written as itself rather than escaped.</summary>
    public static JsonSerializerOptions Compact { get; } = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
    };

    /// <summary>A record that outlives the buffer it came from. Throws JsonException when malformed.</summary>
    public static JsonElement Parse(byte[] utf8)
    {
        using JsonDocument document = JsonDocument.Parse(utf8);
        return document.RootElement.Clone();
    }

    public static JsonElement Parse(string text)
    {
        using JsonDocument document = JsonDocument.Parse(text);
        return document.RootElement.Clone();
    }

    /// <summary>One line, without its newline.</summary>
    public static string Write(JsonNode node) => node.ToJsonString(Compact);

    /// <summary>The named property of any kind; null when absent or JSON null.</summary>
    public static JsonElement? Field(JsonElement value, string name) =>
        Has(value, name, out JsonElement found) && found.ValueKind != JsonValueKind.Null ? found : null;

    /// <summary>Whether an object holds the property, even when its value is JSON null.</summary>
    public static bool Has(JsonElement value, string name, out JsonElement found)
    {
        found = default;
        return value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out found);
    }

    public static string? Str(JsonElement value, string name) => Field(value, name) is { } found ? AsString(found) : null;
    public static bool? Bool(JsonElement value, string name) => Field(value, name) is { } found ? AsBool(found) : null;
    public static double? Number(JsonElement value, string name) => Field(value, name) is { } found ? AsNumber(found) : null;

    public static int? Int(JsonElement value, string name) =>
        Field(value, name) is { ValueKind: JsonValueKind.Number } found && found.TryGetInt32(out int number) ? number : null;

    /// <summary>An ISO 8601 time written as a string.</summary>
    public static DateTimeOffset? Time(JsonElement value, string name) =>
        Str(value, name) is { } text &&
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset time)
            ? time : null;

    /// <summary>The array's elements in order; nothing when it is not an array.</summary>
    public static IEnumerable<JsonElement> Items(JsonElement value) =>
        value.ValueKind == JsonValueKind.Array ? value.EnumerateArray() : [];

    public static IEnumerable<JsonElement> Items(JsonElement value, string name) => Items(Field(value, name) ?? default);

    /// <summary>The strings of the named array; other elements are dropped.</summary>
    public static IReadOnlyList<string> Strings(JsonElement value, string name) =>
        [.. Items(value, name).Select(AsString).OfType<string>()];

    public static string? AsString(JsonElement value) =>
        value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    public static double? AsNumber(JsonElement value) =>
        value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;

    public static bool? AsBool(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };
}
