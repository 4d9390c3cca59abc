using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ralvotor.App.Services;
using Ralvotor.App.Support;
using Ralvotor.Core;
using Ralvotor.Core.Text;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace Ralvotor.App.Views.Transcript;

/// Turns what <c>Core</c> has already decided into XAML: a block's lines become runs in one
/// <see cref="TextBlock"/>, coloured via the resources we already skin with, so this file carries no
/// new colours and follows the theme like everything else.
static class Paint {
    /// <summary>
    /// An ink with no brush of its own yields null, and the caller then leaves the run's foreground
    /// as inherited.
    /// </summary>
    public static Brush? Brush(Ink ink) => ink switch {
        Ink.Fg => Ui.Brush("FgBrush"),
        Ink.Dim => Ui.Brush("DimBrush"),
        Ink.Faint => Ui.Brush("FaintBrush"),
        Ink.Blue => Ui.Brush("BlueBrush"),
        Ink.Green => Ui.Brush("GreenBrush"),
        Ink.Orange => Ui.Brush("OrangeBrush"),
        Ink.Purple => Ui.Brush("PurpleBrush"),
        Ink.Cyan => Ui.Brush("CyanBrush"),
        Ink.Red => Ui.Brush("RedBrush"),
        _ => null,
    };

    // What each block has put on screen: its own inlines, the source text the last paint came from,
    // and how many inlines each of those lines became. The key is whatever kind the block carries, so
    // a block that began as code and became a diff is repainted from nothing.
    static readonly ConditionalWeakTable<TextBlock, Shown> shown = new();

    /// <summary>
    /// Sources and Counts run in step, one entry per shown line; Total is the inline count at the
    /// end of the last paint.
    /// </summary>
    sealed class Shown {
        public object? Kind;
        public readonly List<string> Sources = [];
        public readonly List<int> Counts = [];
        public int Total;
    }

    /// Lay these lines out inside a block's own runs. The caller clears nothing: we own the inlines,
    /// and because lines are compared by their source text, the common update - the tail of a
    /// running command gaining a line - keeps the lines it already built that have not changed, so a
    /// highlighted agent reply no longer re-lays-out every line it contains on every delta.
    public static void Write(TextBlock block, IReadOnlyList<StyledLine> lines, object kind)
    {
        var state = shown.GetOrCreateValue(block);
        var inlines = block.Inlines;

        // A count that differs from Total means something else changed the inlines, so the
        // per-line counts can no longer be trusted to locate lines.
        if (!Equals(state.Kind, kind) || inlines.Count != state.Total)
        {
            // The block was used for something else in between (its selection text was taken, say):
            // whatever we wrote is no longer there, and we now know it only by its source text.
            inlines.Clear();
            state.Sources.Clear();
            state.Counts.Clear();
            state.Total = 0;
            state.Kind = kind;
        }

        Update(inlines, state, lines, 0, lines.Count);
    }

    static void Update(InlineCollection inlines, Shown state, IReadOnlyList<StyledLine> lines, int start, int end)
    {
        var count = end - start;

        // The number of lines, from the top, that are still the same lines.
        var same = 0;
        // Ordinal comparison: a line counts as unchanged only if its source text is identical,
        // character for character.
        while (same < state.Sources.Count && same < count && string.Equals(state.Sources[same], lines[start + same].Source, StringComparison.Ordinal))
            same += 1;

        // Every line is the one already shown: there is nothing to build.
        if (same == state.Sources.Count && same == count)
            return;

        // The inlines kept are exactly those of the unchanged prefix, e.g. counts 3, 1, 4 with two
        // lines the same keep the first 4 inlines.
        var stays = 0;
        for (var i = 0; i < same; i++) stays += state.Counts[i];
        while (inlines.Count > stays) inlines.RemoveAt(inlines.Count - 1);
        state.Sources.RemoveRange(same, state.Sources.Count - same);
        state.Counts.RemoveRange(same, state.Counts.Count - same);

        // Every line after the first begins with its own LineBreak, and that break counts towards
        // its line, so trimming a line also trims the break in front of it.
        for (var i = same; i < count; i++)
        {
            var before = inlines.Count;
            if (i > 0) inlines.Add(new LineBreak());
            foreach (var span in lines[start + i].Spans) inlines.Add(Inline(span));
            state.Sources.Add(lines[start + i].Source);
            state.Counts.Add(inlines.Count - before);
        }
        // Recorded after every build so that the next Write can tell whether anyone else has
        // touched the inlines.
        state.Total = inlines.Count;
    }

    static Inline Inline(StyledSpan span)
    {
        var run = Styled(new Run { Text = span.Text }, span);
        var target = span.Link;
        // Plain text gets a bare Run; only spans with a target are wrapped in a Hyperlink.
        if (target is null) return run;

        // The link colour always overrides the run's own ink, because the Hyperlink sets its own
        // foreground.
        var link = new Hyperlink { Foreground = Ui.Brush("BlueBrush"), UnderlineStyle = UnderlineStyle.None };
        link.Inlines.Add(run);
        // A link carries a URL or a path, so the destination is the only preview there can be before
        // the click.
        link.Click += (_, _) => OpenLink(target);
        ToolTipService.SetToolTip(link, target);
        return link;
    }

    static Run Styled(Run run, StyledSpan span)
    {
        if (Paint.Brush(span.Ink) is { } brush) run.Foreground = brush;
        if (span.Emphasis.HasFlag(Emphasis.Semibold)) run.FontWeight = FontWeights.Bold;
        // Bold and heading do not compose (a heading is already bold), so whichever is heavier wins.
        else if (span.Emphasis.HasFlag(Emphasis.Bold)) run.FontWeight = FontWeights.SemiBold;
        if (span.Emphasis.HasFlag(Emphasis.Italic)) run.FontStyle = Windows.UI.Text.FontStyle.Italic;
        if (span.Emphasis.HasFlag(Emphasis.Strike)) run.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough;
        return run;
    }

    static void OpenLink(string link)
    {
        // Only a link we can prove opens the browser opens. Core's markdown lets any URL through as a
        // link, and a "file://" or similar takes the system policy where we are unsandboxed.
        if (Uri.TryCreate(link, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" or "mailto")
            Shell.Open(uri.AbsoluteUri);
        else
            Log.Write("transcript: not opening the link " + link);
    }

    /// A choice that skips backs off, unless it is the highlighted one; every other choice keeps full
    /// strength.
    public static double ChoiceOpacity(bool highlighted, bool skips) => skips && !highlighted ? 0.8 : 1;
}
