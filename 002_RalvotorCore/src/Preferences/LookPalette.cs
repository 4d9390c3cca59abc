/*
 * Holds the dark and light colour of every named skin colour in four lists, and answers lookups by
 * key for a given Look. All four lists are flattened into one key-indexed table, which Of, Window
 * and TabStrip read; LookRole.In then picks the Light or Dark shade. Static initialisers run in
 * textual order, so the shade fields must stay above the lists and ByKey below them, or a read
 * would find null.
 */
namespace Ralvotor.Core.Preferences;

using System.Linq;

/// <summary>Each named colour the skins expose, in four lists: <see cref="Brushes"/> are the skins' own;
/// <see cref="Themed"/> are the keys a theme recolours; <see cref="Accent"/> is the accent axis; and
/// <see cref="Forward"/> the forward colours.</summary>
public static class LookPalette
{
    /// <summary>
    /// Light-look inks shared by several roles, so tab headers and title buttons use the same
    /// colours as FgBrush, DimBrush and LineBrush.
    /// </summary>
    static readonly Shade LightFg = C("#262A35");
    static readonly Shade LightDim = C("#5F6577");
    /// <summary>
    /// Black.10 gives an alpha of 25.5, rounded away from zero to 26, so this is "#1A000000".
    /// </summary>
    static readonly Shade LightLine = Shade.Black(.10);

    /// <summary>
    /// A malformed string makes Shade.Of throw, which here surfaces as a
    /// TypeInitializationException the first time LookPalette is touched.
    /// </summary>
    static Shade C(string hex) => Shade.Of(hex);
    /// <summary>
    /// Builds a new zero-alpha white on each read; with alpha 0 it draws nothing in either Look.
    /// </summary>
    static Shade Transparent => Shade.Of("#00FFFFFF");

    /// <summary>The colour a key names in a Look, or null if it names none.</summary>
    public static Shade? Of(string key, Look look) => ByKey.TryGetValue(key, out var role) ? role.In(look) : null;

    /// <summary>The window's own tone.</summary>
    public static Shade Window(Look look) => ByKey["WindowBrush"].In(look);

    /// <summary>The tab strip's tone.</summary>
    public static Shade TabStrip(Look look) => ByKey["TabViewBackground"].In(look);

    /// <summary>
    /// FaintBrush's light value fades the opaque LightDim to 0.72 of its alpha: 255 × 0.72 = 183.6,
    /// which rounds to 184, or B8.
    /// </summary>
    public static IReadOnlyList<LookRole> Brushes { get; } =
    [
        new("FgBrush", C("#FFD6D9E3"), LightFg),
        new("DimBrush", C("#FF858A9C"), LightDim),
        new("BlueBrush", C("#FF7AA3F7"), C("#2B63E0")),
        new("GreenBrush", C("#FF9ECF6B"), C("#367D28")),
        new("OrangeBrush", C("#FFE0B069"), C("#A35D05")),
        new("PurpleBrush", C("#FFBA99F7"), C("#7C4DDB")),
        new("CyanBrush", C("#FF7DCFFF"), C("#09789E")),
        new("RedBrush", C("#FFF7768E"), C("#C4314B")),
        new("FaintBrush", C("#9E858A9C"), LightDim.Faded(.72)),
        new("LineBrush", C("#17FFFFFF"), LightLine),
        new("SelectionBrush", C("#14FFFFFF"), Shade.Black(.07)),
        new("PromptBandBrush", C("#12FFFFFF"), Shade.Black(.05)),
        new("PanelBrush", C("#FF131418"), C("#FFFFFF")),
        new("WindowBrush", C("#FF0B0B0C"), C("#F9F9F7")),
        new("OrangeTintBrush", C("#FFE0B069"), C("#A35D05")),
        new("OrangeEdgeBrush", C("#FFE0B069"), C("#A35D05")),
        new("MenuPanelBrush", C("#47000000"), Shade.Black(.05)),
        new("ScrimBrush", C("#73000000"), Shade.Black(.25)),
        new("TaskPanelScrimBrush", C("#C8000000"), C("#4D000000")),
        new("ClaudeBrush", C("#FFF08061"), C("#C2472B")),
        new("GptBrush", C("#FF4AC9AB"), C("#128066")),
        new("SettingsCardBrush", C("#0DFFFFFF"), C("#B3FFFFFF")),
        new("SettingsCardStrokeBrush", C("#19000000"), C("#0F000000")),
        new("CodeBlockBrush", C("#0DFFFFFF"), Shade.Black(.04)),
        new("ThinThumbBrush", C("#FFFFFFFF"), C("#FF000000")),
        new("ThinThumbActiveBrush", C("#FFFFFFFF"), C("#FF000000")),
    ];

    /// <summary>
    /// The selected tab header takes WindowBrush's values, so the active tab matches the window
    /// beneath it.
    /// </summary>
    public static IReadOnlyList<LookRole> Themed { get; } =
    [
        new("TabViewBackground", C("#FF131418"), C("#EDEDEA")),
        new("TabViewItemHeaderBackground", Transparent, Transparent),
        new("TabViewItemHeaderBackgroundSelected", C("#FF0B0B0C"), C("#F9F9F7")),
        new("TabViewItemHeaderBackgroundPointerOver", C("#0FFFFFFF"), Shade.Black(.06)),
        new("TabViewItemHeaderBackgroundPressed", C("#0AFFFFFF"), Shade.Black(.04)),
        new("TabViewItemHeaderForeground", C("#FF858A9C"), LightDim),
        new("TabViewItemHeaderForegroundSelected", C("#FFD6D9E3"), LightFg),
        new("TabViewItemHeaderForegroundPointerOver", C("#FFD6D9E3"), LightFg),
        new("TabViewSelectedItemBorderBrush", C("#17FFFFFF"), LightLine),
        new("TabViewBorderBrush", C("#17FFFFFF"), LightLine),
        new("TitleButtonForeground", C("#FF858A9C"), LightDim),
        new("TitleButtonForegroundActive", C("#FFD6D9E3"), LightFg),
        new("TitleButtonHoverBrush", C("#1FFFFFFF"), Shade.Black(.07)),
        new("TitleButtonPressedBrush", C("#14FFFFFF"), Shade.Black(.047)),
    ];

    /// <summary>
    /// In each Look, Light1 to Light3 step lighter and Dark1 to Dark3 step darker from
    /// SystemAccentColor.
    /// </summary>
    public static IReadOnlyList<LookRole> Accent { get; } =
    [
        new("SystemAccentColor", C("#FF7AA3F7"), C("#4A7EE9")),
        new("SystemAccentColorLight1", C("#FF94B6F9"), C("#6F98EE")),
        new("SystemAccentColorLight2", C("#FFADC8FB"), C("#94B3F3")),
        new("SystemAccentColorLight3", C("#FFC7DAFC"), C("#BACEF8")),
        new("SystemAccentColorDark1", C("#FF5F8BE8"), C("#2B63E0")),
        new("SystemAccentColorDark2", C("#FF4673D6"), C("#2353C2")),
        new("SystemAccentColorDark3", C("#FF305CC0"), C("#1B4399")),
    ];

    /// <summary>
    /// ForwardTextColor is black on the dark Look's light blue and white on the light Look's deep
    /// blue.
    /// </summary>
    public static IReadOnlyList<LookRole> Forward { get; } =
    [
        new("ForwardColor", C("#FF7AA3F7"), C("#2B63E0")),
        new("ForwardPointerOverColor", C("#FF94B6F9"), C("#3A6EE3")),
        new("ForwardPressedColor", C("#FF5F8BE8"), C("#2353C2")),
        new("ForwardTextColor", C("#FF000000"), C("#FFFFFF")),
    ];

    /// <summary>
    /// GroupBy keeps source order, so a key repeated across lists resolves to its first occurrence
    /// (Brushes before Themed, then Accent and Forward) instead of throwing, as ToDictionary would
    /// on raw duplicates.
    /// </summary>
    static readonly Dictionary<string, LookRole> ByKey = Brushes.Concat(Themed).Concat(Accent).Concat(Forward)
        .GroupBy(role => role.Key).ToDictionary(group => group.Key, group => group.First());
}
