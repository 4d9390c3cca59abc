namespace Ralvotor.Core;

/// <summary>The language the app speaks.</summary>
public enum Language { Zh, En }
