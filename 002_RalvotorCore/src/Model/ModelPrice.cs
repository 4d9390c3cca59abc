namespace Ralvotor.Core.Model;

/// <summary>
/// One API model's price, per million tokens in US dollars.
/// </summary>
public sealed record ModelPrice(
    string Model, double Input, double Output, double CacheRead, double CacheWrite, double Typical);
