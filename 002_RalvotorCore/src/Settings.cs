using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralvotor.Core;

/// <summary>
/// The app's own preferences: a flat store of JSON values kept in <c>settings.json</c> in the
/// support folder, read on first use and written through on every change.
/// </summary>
public static class Settings
{
    private static readonly Lock Gate = new();
    private static JsonObject? values;

    /// <summary>Raised with the key after a value has changed.</summary>
    public static event Action<string>? Changed;

    private static string File => Path.Combine(RalvotorPaths.Support, "settings.json");

    /// <summary>The stored value, or null when it was never set.</summary>
    public static JsonNode? Get(string key)
    {
        lock (Gate) return Values()[key]?.DeepClone();
    }

    public static string? GetString(string key) =>
        Get(key) is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    public static double? GetNumber(string key) =>
        Get(key) is JsonValue { } value && value.GetValueKind() == JsonValueKind.Number ? value.GetValue<double>() : null;

    public static bool GetBool(string key, bool defaultValue) =>
        Get(key) is JsonValue value && value.TryGetValue(out bool flag) ? flag : defaultValue;

    /// <summary>Stores a value (null removes it) and raises Changed when it differs.</summary>
    public static void Set(string key, JsonNode? value)
    {
        lock (Gate)
        {
            JsonObject all = Values();
            if (JsonNode.DeepEquals(all[key], value)) return;
            if (value is null) all.Remove(key);
            else all[key] = value.Parent is null ? value : value.DeepClone();
            Save(all);
        }
        Changed?.Invoke(key);
    }

    private static JsonObject Values()
    {
        if (values is not null) return values;
        try
        {
            values = JsonNode.Parse(System.IO.File.ReadAllText(File)) as JsonObject;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            if (error is not FileNotFoundException and not DirectoryNotFoundException)
                Log.Write($"settings: {File} could not be read: {error.Message}");
        }
        return values ??= [];
    }

    private static void Save(JsonObject all)
    {
        try
        {
            Directory.CreateDirectory(RalvotorPaths.Support);
            // Written beside the file and moved over it, so an interrupted write never leaves half a file.
            string staging = File + ".new";
            System.IO.File.WriteAllText(staging, all.ToJsonString(new JsonSerializerOptions(Json.Compact) { WriteIndented = true }));
            System.IO.File.Move(staging, File, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Write($"settings: {File} could not be written: {error.Message}");
        }
    }
}
