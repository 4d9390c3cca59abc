namespace Ralvotor.Core.Tour;

/// <summary>One provider's card on the welcome page.</summary>
/// <param name="Lines">The models this provider's card shows.</param>
/// <param name="More">How many of the provider's models the card leaves out.</param>
public sealed record ShowcaseGroup(string Provider, string Family, string Vendor,
    IReadOnlyList<ShowcaseLine> Lines, int More);
