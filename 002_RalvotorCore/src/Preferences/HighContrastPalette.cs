namespace Ralvotor.Core.Preferences;

using System.Collections.Generic;

/// <summary>The Windows High Contrast palette: each system-coloured role collapses to the high-contrast
/// foreground, or the background, so the whole window is drawn on the theme's own colours.</summary>
public static class HighContrastPalette
{
    /// <summary>The brushes the High Contrast pass recolours, named the way the skin names them.</summary>
    public static IReadOnlyDictionary<string, SystemColor> Map { get; } = new Dictionary<string, SystemColor>
    {
        ["FgBrush"] = SystemColor.WindowText,
        ["DimBrush"] = SystemColor.WindowText,
        ["FaintBrush"] = SystemColor.WindowText,
        ["GreenBrush"] = SystemColor.WindowText,
        ["PurpleBrush"] = SystemColor.WindowText,
        ["CyanBrush"] = SystemColor.WindowText,
        ["RedBrush"] = SystemColor.WindowText,
        ["BlueBrush"] = SystemColor.HotLight,
        ["OrangeBrush"] = SystemColor.Highlight,
        ["OrangeEdgeBrush"] = SystemColor.Highlight,
        ["SelectionBrush"] = SystemColor.Highlight,
        ["LineBrush"] = SystemColor.WindowText,
        ["SettingsCardStrokeBrush"] = SystemColor.WindowText,
        ["WindowBrush"] = SystemColor.Window,
        ["PanelBrush"] = SystemColor.Window,
        ["PromptBandBrush"] = SystemColor.Window,
        ["SettingsCardBrush"] = SystemColor.Window,
        ["CodeBlockBrush"] = SystemColor.Window,
        ["OrangeTintBrush"] = SystemColor.Window,
        ["MenuPanelBrush"] = SystemColor.Window,
        ["TabViewBackground"] = SystemColor.Window,
        ["TabViewItemHeaderForeground"] = SystemColor.WindowText,
        ["TabViewItemHeaderForegroundSelected"] = SystemColor.HighlightText,
        ["TabViewItemHeaderForegroundPointerOver"] = SystemColor.HighlightText,
        ["TabViewItemHeaderBackgroundPointerOver"] = SystemColor.Highlight,
        ["TabViewItemHeaderBackgroundPressed"] = SystemColor.Highlight,
        ["TabViewSelectedItemBorderBrush"] = SystemColor.WindowText,
        ["TabViewBorderBrush"] = SystemColor.WindowText,
        ["TitleButtonForeground"] = SystemColor.WindowText,
        ["TitleButtonForegroundActive"] = SystemColor.WindowText,
        ["TourDimBrush"] = SystemColor.WindowText,
    };

    /// <summary>The selected-tab colour and its ink as one pair.</summary>
    public static (SystemColor Tab, SystemColor Ink) SelectedTab { get; } = (SystemColor.Highlight, SystemColor.HighlightText);
}
