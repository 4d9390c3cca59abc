namespace Ralvotor.Core.Preferences;

/// <summary>A resource key with the colour it takes in each Look.</summary>
public sealed record LookRole(string Key, Shade Dark, Shade Light)
{
    /// <summary>
    /// Every Look except Light takes the Dark colour.
    /// </summary>
    public Shade In(Look look) => look == Look.Light ? Light : Dark;
}
