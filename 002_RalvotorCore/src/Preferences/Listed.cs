namespace Ralvotor.Core.Preferences;

/// <summary>One item in the Skills list: a name and a note.</summary>
/// <param name="Name">What is shown, and what is matched when filtering.</param>
/// <param name="Note">Empty when there is nothing to say about it.</param>
public sealed record Listed(string Name, string Note);
