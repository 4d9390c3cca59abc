namespace Ralvotor.Core.Preferences;

/// <summary>A rectangle on the screen, in pixels.</summary>
public readonly record struct ScreenBox(int X, int Y, int Width, int Height);
