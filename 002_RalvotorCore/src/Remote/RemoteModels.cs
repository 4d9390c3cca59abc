using System.Text.Json;

namespace Ralvotor.Core.Remote;

/// <summary>One iPhone the Mac has met, as the helper reports it.</summary>
/// <param name="Id">The device identifier.</param>
/// <param name="Name">The name, already made safe to show.</param>
/// <param name="Added">When the phone was added, if known.</param>
/// <param name="Seen">When the phone was last seen, if known.</param>
/// <param name="Connected">Whether it is connected right now.</param>
public sealed record RemotePhone(string Id, string Name, DateTimeOffset? Added, DateTimeOffset? Seen, bool Connected);

/// <summary>One iPhone asking to be let in, with the code meant to match the one its screen shows.</summary>
/// <param name="Id">The device's identifier.</param>
/// <param name="Name">The name, safe to show.</param>
/// <param name="Code">The code shown for this phone.</param>
/// <param name="Since">When the request was heard, if known.</param>
public sealed record WaitingPhone(string Id, string Name, string Code, DateTimeOffset? Since);

/// <summary>What the Mac's remote-control helper reports about itself and the phones it has met.</summary>
public sealed record RemoteStatus
{
    /// <summary>Why the helper cannot turn remote control on, or <see langword="null"/> when it is available.</summary>
    public RemoteUnavailable? Unavailable { get; init; }

    /// <summary>Whether remote control has been turned on.</summary>
    public bool Enabled { get; init; }

    /// <summary>The Mac's own connection state right now.</summary>
    public RemoteConnection Connection { get; init; }

    /// <summary>The Mac's name, or <see langword="null"/> when none was reported.</summary>
    public string? ComputerName { get; init; }

    /// <summary>The iPhones the Mac has met.</summary>
    public IReadOnlyList<RemotePhone> Phones { get; init; } = [];

    /// <summary>The phones asking to be let in.</summary>
    public IReadOnlyList<WaitingPhone> Pending { get; init; } = [];

    /// <summary>Whether remote control is even possible.</summary>
    public bool IsAvailable => Unavailable is null;

    /// <summary>Whether the feature is on <em>and</em> possible.</summary>
    public bool IsOn => Enabled && IsAvailable;

    /// <summary>Reads the helper's fetch-status answer, or <see langword="null"/> when that is not one.</summary>
    /// <param name="value">The object the helper sent back.</param>
    public static RemoteStatus? From(JsonElement value)
    {
        // A missing or non-boolean "available" is what marks the object as something other than a
        // status answer, so nothing else is read before it.
        var available = Json.Bool(value, "available");
        if (available is null)
        {
            return null;
        }

        // The computer object is optional; without it, or with an empty name, ComputerName stays
        // null rather than an empty string.
        var computer = Json.Field(value, "computer");
        return new RemoteStatus
        {
            Unavailable = available.Value ? null : Json.Str(value, "why") switch
            {
                "signedOut" => RemoteUnavailable.SignedOut,
                "noGateway" => RemoteUnavailable.NoGateway,
                _ => RemoteUnavailable.Other,
            },
            Enabled = Json.Bool(value, "enabled") ?? false,
            Connection = Json.Str(value, "state") switch
            {
                "connecting" => RemoteConnection.Connecting,
                "online" => RemoteConnection.Online,
                "offline" => RemoteConnection.Offline,
                _ => RemoteConnection.Off,
            },
            ComputerName = computer is { } c && Json.Str(c, "name") is { Length: > 0 } name ? name : null,
            Phones = [.. Json.Items(value, "phones")
                .Where(entry => Json.Str(entry, "id") is not null)
                .Select(entry => new RemotePhone(
                    Json.Str(entry, "id")!,
                    DisplayName(Json.Str(entry, "name")),
                    Json.Time(entry, "added"),
                    Json.Time(entry, "seen"),
                    Json.Bool(entry, "connected") ?? false))],
            Pending = [.. Json.Items(value, "pending")
                .Where(entry => Json.Str(entry, "id") is not null && Json.Str(entry, "code") is not null)
                .Select(entry => new WaitingPhone(
                    Json.Str(entry, "id")!,
                    DisplayName(Json.Str(entry, "name")),
                    Json.Str(entry, "code")!,
                    Json.Time(entry, "since")))],
        };
    }

    /// <summary>Makes a phone <c>name</c> short and single-line for display.</summary>
    /// <param name="name">The name, or <see langword="null"/>.</param>
    public static string DisplayName(string? name)
    {
        // Line and paragraph separators of every kind are split out and the pieces rejoined with
        // single spaces, so a name never spans lines; empty pieces are dropped, so "A\r\nB"
        // becomes "A B", not "A  B".
        var cleaned = string.Join(' ', (name ?? "").Split(['\r', '\n', '\u2028', '\u2029', '\u0085'], StringSplitOptions.RemoveEmptyEntries)).Trim();
        // Counting runes rather than chars keeps a surrogate pair whole at the cut, so the result
        // is at most 64 code points; a null, empty or all-separator name falls back to "iPhone".
        return cleaned.Length == 0 ? "iPhone" : string.Concat(cleaned.EnumerateRunes().Take(64).ToArray().Select(rune => rune.ToString()));
    }
}
