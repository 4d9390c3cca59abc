namespace Ralvotor.Core.Tour;

/// <summary>The pages the guide stops at and what each one carries.</summary>
public static class TourPages
{
    /// <summary>Every page, in the order of the enum.</summary>
    public static readonly IReadOnlyList<TourPage> All = Enum.GetValues<TourPage>();

    public static int Count => All.Count;

    /// <summary>
    /// Out-of-range steps clamp to the first or last page. This needs at least one page.
    /// </summary>
    public static TourPage At(int step) => All[Math.Clamp(step, 0, Count - 1)];

    /// <summary>The theme key of the colour a page carries.</summary>
    public static string Accent(TourPage page) => page switch
    {
        TourPage.Code => "GreenColor",
        TourPage.Video => "OrangeColor",
        TourPage.Documents => "PurpleColor",
        TourPage.Models => "CyanColor",
        _ => "BlueColor",
    };

    /// <summary>Where the guide's eyes are drawn on a page.
    /// <see langword="null"/> where the face looks forward.</summary>
    public static (double X, double Y)? Gaze(TourPage page) => page switch
    {
        TourPage.Code => (-0.55, 0.45),
        TourPage.Video => (-0.2, 0.6),
        TourPage.Documents => (0, 0.65),
        TourPage.Models => (-0.45, 0.65),
        _ => null,
    };

    /// <summary>Seconds into a page's demonstration at which it is done, or
    /// <see langword="null"/> for pages without one.</summary>
    public static double? DoneAt(TourPage page) => page switch
    {
        TourPage.Code => 1.5,
        TourPage.Video => 1.3,
        TourPage.Documents => 0.9,
        _ => null,
    };
}
