using System.Collections.Generic;
using System.Linq;

namespace Ralvotor.Core.Model;

/// <summary>
/// A subscription plan that can be picked. <see cref="Id"/> is its key, <see cref="Usd"/> its price
/// and <see cref="Name"/> its display name.
/// </summary>
public sealed record Plan(string Id, double Usd)
{
    /// <summary>The plans used when no other list is known.</summary>
    public static readonly IReadOnlyList<Plan> Fallback = [new(Id: "pro", Usd: 20)];

    /// <summary>
    /// Derived from Id on every read, so it always matches the key.
    /// </summary>
    public string Name => NameOf(Id);

    /// <summary>
    /// Known ids map to fixed names. Any other id is title-cased word by word, so "team plan"
    /// becomes "Team Plan". Empty pieces from doubled spaces stay empty, which keeps the spacing.
    /// </summary>
    public static string NameOf(string id) => id switch
    {
        "pro" => "Pro",
        "max" => "Max",
        "ultra" => "Ultra",
        // An unknown tier must not render blank: capitalise each word instead.
        _ => string.Join(' ', id.Split(' ').Select(word => word.Length == 0
            ? word
            : char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant())),
    };
}
