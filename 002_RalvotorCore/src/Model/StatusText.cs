namespace Ralvotor.Core.Model;

/// <summary>A pi status line under its key.</summary>
public sealed record StatusText(string Key, string Text);
