namespace Ralvotor.Core.Account;

/// <summary>
/// Which rate a price names.
/// </summary>
public enum PriceMeasure { Typical, Input, Output, CacheRead }
