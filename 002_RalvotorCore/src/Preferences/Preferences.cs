using Ralvotor.Core;

namespace Ralvotor.Core.Preferences;

/// <summary>Which look the user picked.</summary>
public enum Appearance { Dark, Light, System }

/// <summary>Which look is actually on screen.</summary>
public enum Look { Dark, Light }

/// <summary>
/// Whether the app starts when the user logs in. DisabledByUser is a state of
/// its own: the entry is there, but switched off in Windows' startup settings.
/// </summary>
public enum StartupState { Enabled, Disabled, DisabledByUser }

/// <summary>
/// System colour slots the theme names.
/// </summary>
public enum SystemColor
{
    /// <summary>
    /// Each slot names a colour the system supplies.
    /// </summary>
    Window,
    WindowText,
    Highlight,
    HighlightText,
    HotLight,
    GrayText,
    ButtonFace,
    ButtonText,
}
