/*
 * Builds the onboarding tour's slides out of live WinUI elements. Draw picks one builder from the
 * stage's page. Each builder assembles pieces through TourDecor, hands them to the TourStage with
 * Add, and staggers their arrival with Enter. The Welcome and Models slides also register
 * EveryFrame callbacks, and those callbacks read stage.Reduced to hold still. Only the Models
 * slide is driven by data: ModelShowcase groups and sizes the cards, and each frame ModelLight
 * decides how strongly every model line is lit.
 */
using System.Numerics;
using Ralvotor.App.Services;
using Ralvotor.Core;
using Ralvotor.Core.Account;
using Ralvotor.Core.Tour;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using static Ralvotor.Core.Localizer;

namespace Ralvotor.App.Views.Onboarding;

// The slides. Each picture is the slide's own content made of our own
// controls, so a wider window gives it more room rather than stretching it.
// Nothing here reads appearance: the theme watcher repaints whatever is live,
// including the clone on the slide leaving the stage.
internal static class TourArt
{
    /// <summary>
    /// Models is only consulted on the fallback branch; a null there is replaced by
    /// TourModels.Read(), so callers on the other pages can pass null.
    /// </summary>
    public static void Draw(TourStage stage, TourModels? models)
    {
        switch (stage.Page)
        {
            case TourPage.Welcome: Welcome(stage); break;
            case TourPage.Code: Code(stage); break;
            case TourPage.Video: Video(stage); break;
            case TourPage.Documents: Documents(stage); break;
            // Every page not listed above, not just the models page, lands here.
            default: Models(stage, models ?? TourModels.Read()); break;
        }
    }

    // Loose marks that drift on their own, behind the window. Their place is
    // given, never random, so every stage shows the same sky.
    private sealed record Mark(int Id, string Text, double X, double Y, double Size, double Turn);

    /// <summary>
    /// Id does three jobs in Welcome: its parity picks the colour, it offsets the bob phase, and it
    /// sets the entry delay, so Ids must stay distinct.
    /// </summary>
    private static readonly Mark[] Marks =
    [
        new Mark(0, "❯", -236, -92, 30, -12),
        new Mark(1, "●", -150, 18, 18, 0),
        new Mark(2, "✓", -244, 70, 26, 8),
        new Mark(3, "~/", 170, -98, 26, 10),
        new Mark(4, "→", 246, -16, 26, -6),
        new Mark(5, "?", 176, 62, 28, 14),
        new Mark(6, "/plan", -92, -118, 16, -4),
        new Mark(7, "…", 96, -44, 22, 0),
    ];

    // A window building a personal site, with what it does above it.
    private static void Welcome(TourStage stage)
    {
        // Marks is a fixed array, so the same eight marks appear in the same places on every pass.
        foreach (var mark in Marks)
        {
            // Even Ids take BlueColor and odd Ids FgColor, so neighbours in the array alternate
            // colour.
            var note = TourDecor.Text(mark.Text, mark.Size,
                mark.Id % 2 == 0 ? "BlueColor" : "FgColor", 0.12, FontWeights.SemiBold);
            note.TextTrimming = TextTrimming.None;
            var drift = new CompositeTransform
            {
                Rotation = mark.Turn,
            };
            // Centring the origin makes the mark's Turn rotate it about its own middle rather than
            // its top-left corner.
            note.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
            note.RenderTransform = drift;
            // The drift transform lives on the note, and the Grid wrapper is what goes to the
            // stage and into Enter. That keeps the bob and the entry on different elements.
            var animated = stage.Add(new Grid { Children = { note } }, 0, 0, 0);
            // The delay is Id * 0.03, so the marks arrive from 0 to 0.21 one after another.
            stage.Enter(animated, mark.X, mark.Y, 0, new Vector2(0, 16), 0, 0.9, mark.Id * 0.03);
            // Each mark bobs ±5 around its spot with a phase of Id * 1.3, so no two move together.
            // With Reduced the time is pinned to 0 and each mark holds at sin(Id * 1.3) * 5; for
            // Id 1 that is about 4.8. Negative t is clamped to 0 as well.
            stage.EveryFrame(t => drift.TranslateY = Math.Sin(
                (stage.Reduced ? 0 : Math.Max(t, 0)) * 0.7 + mark.Id * 1.3) * 5);
        }
        stage.MarkSpot(124, 124, 0, -50);

        // The request text is typed out by the stage, and the same element is then wrapped in the
        // prompt card below.
        var request = stage.Typing(
            L("帮我做一个个人主页，做到能打开看", "Build me a personal site I can open"),
            14, 0.7, FontWeights.Medium);
        var card = stage.Add(TourDecor.Prompt(
            TourDecor.Request(request, 14), new Thickness(16, 10, 16, 10), 400, 8),
            0, 0, 0);
        stage.Enter(card, 0, 80, 0, new Vector2(0, 40), 0, 0.9, 0.3);
    }

    // The window doing the work, with its plan beside it.
    private static void Code(TourStage stage)
    {
        // The four steps must stay in step with the "2/4" header and with the index tests in the
        // loop, which mark two done, one running and one pending.
        var steps = new[]
        {
            L("读一遍现有代码", "Read the code"),
            L("写页面和样式", "Write the page"),
            L("跑测试", "Run the tests"),
            L("修报错", "Fix what fails"),
        };
        var plan = TourDecor.Column(9, TourDecor.Text(L("计划 2/4", "Plan 2/4"), 13, "DimColor"));
        for (var index = 0; index < steps.Length; index++)
        {
            // By index: 0 and 1 get a green ✓ and dimmed text, 2 gets an orange ●, and 3 and above
            // get a dim ○. Each row is numbered index + 1.
            var row = TourDecor.Row(9,
                TourDecor.Text(index < 2 ? "✓" : index == 2 ? "●" : "○", 13,
                    index < 2 ? "GreenColor" : index == 2 ? "OrangeColor" : "DimColor"),
                TourDecor.Text($"{index + 1}  " + steps[index], 13,
                    index < 2 ? "DimColor" : "FgColor"));
            plan.Children.Add(row);
            // The rows slide in from the left at 0.3, 0.4, 0.5 and 0.6.
            stage.Enter(row, 0, 0, 0, new Vector2(-14, 0), 0, 1, 0.3 + index * 0.1);
        }
        var card = stage.Add(TourDecor.Card(plan, new Thickness(16), 232, 10), 0, 0, 0);
        // The plan card sits left of centre and is tilted by -2. The notebook on the right mirrors
        // it with +1.5.
        stage.Enter(card, -174, -6, -2, new Vector2(-90, 10), -6, 0.9, 0.08);

        // Each tuple is (title, hint, failed). Only the third entry is marked failed, so Step
        // draws its dot orange.
        var actions = new[]
        {
            (L("读了 app.js", "Read app.js"), "", false),
            (L("写了 guestbook.html", "Wrote guestbook.html"), "", false),
            (L("命令没跑成", "Command failed"), "npm test", true),
            (L("改了 app.js", "Edited app.js"), "", false),
            (L("运行了命令", "Ran a command"), "npm test", false),
        };
        var prompt = new Border
        {
            Background = TourDecor.Paint("PromptBandColor"),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(10, 5, 10, 5),
            Child = TourDecor.Request(TourDecor.Text(
                L("给这个网站加一个留言页", "Add a guestbook page to this site"),
                13, "FgColor", 1, FontWeights.Medium), 13),
        };
        // The prompt goes in as the column's first child, so it stays above every step row.
        var column = TourDecor.Column(9, prompt);
        column.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The prompt is the first child of the column and enters at 0.3, before any step.
        stage.Enter(prompt, 0, 0, 0, new Vector2(0, 14), 0, 1, 0.3);
        for (var index = 0; index < actions.Length; index++)
        {
            var step = Step(actions[index].Item1, actions[index].Item2, actions[index].Item3);
            step.Margin = new Thickness(10, 0, 10, 0);
            column.Children.Add(step);
            // The five steps enter at 0.55, 0.73, 0.91, 1.09 and 1.27, so the Done row at 1.5
            // comes after the last one.
            stage.Enter(step, 0, 0, 0, new Vector2(0, 14), 0, 1, 0.55 + index * 0.18);
        }
        var done = Done(L("用时 1 分 40 秒", "took 1 min 40 s"));
        done.Margin = new Thickness(10, 0, 10, 0);
        column.Children.Add(done);
        stage.Enter(done, 0, 0, 0, new Vector2(0, 14), 0, 1, 1.5);

        var notebook = stage.Add(TourDecor.Card(column, new Thickness(14), 340, 10), 0, 0, 0);
        stage.Enter(notebook, 127, 4, 1.5, new Vector2(90, 10), 6, 0.9, 0.2);
        stage.MarkSpot(56, 56, 278, -114);
    }

    // One step, with a mark, what it did, and a quiet note beside it.
    private static Grid Step(string title, string hint, bool failed)
    {
        // Mark and title size to their content, and the hint takes the star column with whatever
        // width is left. An empty hint leaves that column blank.
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The mark stays in column 0 by default; only title and hint are given explicit columns.
        var mark = TourDecor.Text("●", 13, failed ? "OrangeColor" : "GreenColor");
        var what = TourDecor.Text(title, 13, "FgColor");
        var note = TourDecor.Text(hint, 13, "DimColor");
        Grid.SetColumn(what, 1);
        Grid.SetColumn(note, 2);
        grid.Children.Add(mark);
        grid.Children.Add(what);
        grid.Children.Add(note);
        return grid;
    }

    /// <summary>
    /// Shared closing row for the Code and Video slides: a green check, a localized "Done", and the
    /// elapsed time dimmed.
    /// </summary>
    private static StackPanel Done(string took) => TourDecor.Row(10,
        TourDecor.Text("✓", 13, "GreenColor"),
        TourDecor.Text(L("做完了", "Done"), 13, "FgColor"),
        TourDecor.Text(took, 13, "DimColor"));

    // Cut a thirty-second clip, burn a caption in, send it out vertical.
    private static void Video(TourStage stage)
    {
        // The card below is narrowed to 560 and sits high on the slide, so the step notebook and
        // the clip have room beneath it.
        var request = stage.Typing(
            L("把 trip.mov 从 1 分 12 秒起剪 30 秒，配上字幕「到海边了」，导出竖屏",
              "Cut 30 s of trip.mov from 1:12, caption \"At the sea\", vertical"),
            13, 0.2, FontWeights.Medium);
        var card = stage.Add(TourDecor.Prompt(
            TourDecor.Request(request, 13), new Thickness(14, 8, 14, 8), 560, 8),
            0, 0, 0);
        stage.Enter(card, 0, -112, 0, new Vector2(0, -24), 0, 0.9, 0.05);

        var work = new[]
        {
            (L("运行了命令", "Ran a command"), "ffmpeg -ss 72 -t 30 -i trip.mov …"),
            (L("写了 trip-30s.srt", "Wrote trip-30s.srt"), ""),
            (L("运行了命令", "Ran a command"), "ffmpeg -i cut.mp4 -vf crop,subtitles …"),
        };
        var steps = TourDecor.Column(10);
        steps.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The three steps enter at 0.5, 0.7 and 0.9, followed by the output link at 1.1 and Done
        // at 1.3.
        for (var index = 0; index < work.Length; index++)
        {
            var step = Step(work[index].Item1, work[index].Item2, false);
            steps.Children.Add(step);
            stage.Enter(step, 0, 0, 0, new Vector2(0, 14), 0, 1, 0.5 + index * 0.2);
        }
        var output = TourDecor.Text("trip-30s.mp4", 13, "BlueColor");
        // The underline and the blue colour make the output name read as a link. Nothing here
        // handles a click.
        output.TextDecorations = Windows.UI.Text.TextDecorations.Underline;
        var hand = TourDecor.Row(10,
            TourDecor.Text("→", 13, "DimColor"), output,
            TourDecor.Text(L("点开看", "Click to open"), 13, "DimColor"));
        steps.Children.Add(hand);
        stage.Enter(hand, 0, 0, 0, new Vector2(0, 14), 0, 1, 1.1);
        var done = Done(L("用时 52 秒", "took 52 s"));
        steps.Children.Add(done);
        stage.Enter(done, 0, 0, 0, new Vector2(0, 14), 0, 1, 1.3);

        var notebook = stage.Add(TourDecor.Card(steps, new Thickness(16), 430, 10), 0, 0, 0);
        stage.Enter(notebook, -85, 30, 0, new Vector2(-60, 20), 0, 0.95, 0.25);

        // A real face burnt in at the bottom third, the way a short gets
        // captioned: one large line, so it reads at thumbnail size.
        var blue = TourDecor.Theme("BlueColor");
        // 86 by 152 is about 0.566, close to 9/16 (0.5625), which gives the portrait shape
        // labelled in the corner.
        var film = new Grid { Width = 86, Height = 152 };
        // The star row takes the free height, and the auto row below it holds only the caption,
        // which sits at the bottom.
        film.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        film.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Children draw in the order they are added, so the shadow goes first and sits under the
        // poster, the play mark, the caption and the label.
        film.Children.Add(new TourShadow { Radius = 9, Blur = 18, Color = TourDecor.Fade(blue, 0.04) });
        var poster = new Border
        {
            CornerRadius = new CornerRadius(9),
            Background = TourDecor.Paint(TourDecor.Fade(blue, 0.16)),
            BorderBrush = TourDecor.Paint(TourDecor.Fade(blue, 0.5)),
            BorderThickness = new Thickness(1),
        };
        // The poster spans both rows, so it fills the whole frame behind the caption row.
        Grid.SetRowSpan(poster, 2);
        film.Children.Add(poster);
        film.Children.Add(Play(TourDecor.Fade(TourDecor.Theme("FgColor"), 0.5)));
        var caption = new Border
        {
            Background = TourDecor.Paint(TourDecor.Black(0.55)),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 3, 6, 3),
            Margin = new Thickness(0, 0, 0, 12),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = TourDecor.Text(L("到海边了", "At the sea"), 10, "FgColor", 1, FontWeights.Medium),
        };
        Grid.SetRow(caption, 1);
        film.Children.Add(caption);
        var shape = TourDecor.Text("9:16", 10, "DimColor");
        shape.Margin = new Thickness(7);
        shape.HorizontalAlignment = HorizontalAlignment.Left;
        shape.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetRowSpan(shape, 2);
        film.Children.Add(shape);
        // The pointer stops at its corner, so the output reads as a chosen
        // thing rather than a cursor wandering off the slide.
        var animated = stage.Add(film, 0, 0, 0);
        // It enters late, at 1.15, just after the output line at 1.1, and with its own spring, so
        // it lands as the result of the work above.
        stage.Enter(animated, 212, 34, 4, new Vector2(90, 30), 16, 0.6, 1.15,
            new Spring(0.75, 0.35));
        stage.MarkSpot(48, 48, 212, -66);
    }

    // The triangle a thumbnail wears: wide side down, one point to the right.
    private static Microsoft.UI.Xaml.Shapes.Polygon Play(Windows.UI.Color color)
    {
        // The points form a triangle 13 wide and 15 tall whose tip, at (13, 7.5), sits halfway
        // down the right side.
        var shape = new Microsoft.UI.Xaml.Shapes.Polygon();
        shape.Points.Add(new Windows.Foundation.Point(0, 0));
        shape.Points.Add(new Windows.Foundation.Point(13, 7.5));
        shape.Points.Add(new Windows.Foundation.Point(0, 15));
        shape.Fill = TourDecor.Paint(color);
        shape.Stroke = TourDecor.Paint(color);
        shape.StrokeThickness = 2.5;
        shape.StrokeLineJoin = PenLineJoin.Round;
        // Nudged a point to the right, or the eye reads it as leaning left.
        shape.HorizontalAlignment = HorizontalAlignment.Center;
        shape.VerticalAlignment = VerticalAlignment.Center;
        // A left margin of 3 on a centred element moves its middle 1.5 to the right.
        shape.Margin = new Thickness(3, 0, 0, 0);
        return shape;
    }

    /// <summary>
    /// From is the offset the file flies in from, and Turn is its resting tilt. Id sets both its
    /// horizontal slot and its delay.
    /// </summary>
    private sealed record Document(int Id, string Kind, string Name, Windows.UI.Color Color,
        Vector2 From, double Turn);

    // Four from one prompt, visibly different: that the product makes whatever
    // office file a task asks for.
    private static void Documents(TourStage stage)
    {
        // The four From offsets are mirror pairs (-120/120 and -40/40), so the files fan out
        // evenly from the middle.
        var made = new[]
        {
            new Document(0, "pptx", L("季度汇报", "Review"), TourDecor.Theme("OrangeColor"), new Vector2(-120, -50), -5),
            new Document(1, "xlsx", L("销售表", "Sales"), TourDecor.Theme("GreenColor"), new Vector2(-40, 90), 3),
            new Document(2, "docx", L("项目说明", "Brief"), TourDecor.Theme("BlueColor"), new Vector2(40, 90), -3),
            new Document(3, "pdf", L("报告", "Report"), TourDecor.Rgb(0.93, 0.47, 0.45), new Vector2(120, -50), 5),
        };
        var request = stage.Typing(
            L("把这份销售数据做成 Excel 表格，再做一份 PPT 汇报",
              "Put these sales numbers in Excel, then make a PowerPoint"),
            13, 0.2, FontWeights.Medium);
        var card = stage.Add(TourDecor.Prompt(
            TourDecor.Request(request, 13), new Thickness(14, 8, 14, 8), 540, 8),
            0, -108, 0);
        // The card is both placed and entered at y -108, above the row of files.
        stage.Enter(card, 0, -108, 0, new Vector2(0, -24), 0, 0.9, 0.05);

        foreach (var item in made)
        {
            var slide = TourDecor.Column(7, TourDecor.Text("." + item.Kind, 15, "FgColor", 1, FontWeights.Bold));
            ((TextBlock)slide.Children[0]).Foreground = TourDecor.Paint(item.Color);
            // Lines of decreasing length, beside the accent strip, are what a
            // deck and a page look like at this size.
            foreach (var width in new[] { 54, 62, 40, 58 })
                slide.Children.Add(new Border
                {
                    Width = width, Height = 4, CornerRadius = new CornerRadius(2),
                    Background = TourDecor.Paint("FgColor", 0.13),
                    HorizontalAlignment = HorizontalAlignment.Left,
                });
            slide.VerticalAlignment = VerticalAlignment.Center;
            slide.Margin = new Thickness(12, 0, 12, 0);
            // Face and page share the 96 by 118 size, so the clip, the shadow and the outline line
            // up exactly.
            var face = new Grid { Width = 96, Height = 118, Background = TourDecor.Paint(TourDecor.White(0.06)) };
            face.Children.Add(slide);
            face.Children.Add(new Border
            {
                Height = 4,
                VerticalAlignment = VerticalAlignment.Top,
                Background = TourDecor.Paint(item.Color),
            });
            // Only the face is clipped. The outline border added after it is a sibling drawn on
            // top, outside that clip.
            TourDecor.ClipRounded(face, 8);
            var page = new Grid { Width = 96, Height = 118 };
            page.Children.Add(new TourShadow { Radius = 8, Blur = 16, OffsetY = 10,
                Color = TourDecor.Black(0.027) });
            page.Children.Add(face);
            page.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderBrush = TourDecor.Paint("LineColor"),
                BorderThickness = new Thickness(1),
            });
            var name = TourDecor.Text(item.Name + "." + item.Kind, 11, "DimColor");
            name.HorizontalAlignment = HorizontalAlignment.Center;
            var file = new StackPanel { Spacing = 9, Children = { page, name } };
            const double filesWidth = 350;
            var animated = stage.Add(file, -filesWidth / 2 + item.Id * 124, 34, 0);
            // The resting x is Id * 124 - 186, giving -186, -62, 62 and 186, which is symmetric
            // about the centre. The entry rotation is Turn * 4; for the first file that is -20.
            // The delays are 0.3, 0.42, 0.54 and 0.66.
            stage.Enter(animated, item.Id * 124 - 186, 34, item.Turn, item.From,
                item.Turn * 4, 0.7, 0.3 + item.Id * 0.12, new Spring(0.75, 0.35));
        }
        stage.MarkSpot(44, 44, 0, -64);
    }

    // The models on offer, grouped by maker, each group in a card; what
    // doesn't fit collapses to a count.
    private static void Models(TourStage stage, TourModels models)
    {
        // Groups decides what each card lists and how much collapses to a count. Walk is the
        // sequence the per-frame lighting follows.
        var groups = ModelShowcase.Groups(models.Models);
        var walk = ModelShowcase.Walk(groups);
        // Natural width of each label, measured the way it is drawn, so a
        // long name can't push its row's credit off the card.
        double Measure(string name)
        {
            // The font size and weight here must match the labels in ModelCard, or the measured
            // width won't match what is drawn.
            var label = TourDecor.Text(name, 12, "FgColor", 1, FontWeights.Medium);
            label.TextTrimming = TextTrimming.None;
            // An unbounded size with trimming off gives the label's full natural width.
            label.Measure(new Windows.Foundation.Size(double.PositiveInfinity,
                double.PositiveInfinity));
            return label.DesiredSize.Width;
        }
        // DefaultIfEmpty(0) lets the widest name fall back to 0 when no group has any lines,
        // instead of Max throwing on an empty sequence.
        var names = ModelShowcase.CardWidth(
            groups.SelectMany(g => g.Lines).Select(l => Measure(l.Model.Name)).DefaultIfEmpty(0)
                  .Max(), groups.Count);
        // Names becomes every card's width. Width is the whole row, which sizes the prompt and
        // places the spot marker.
        var width = ModelShowcase.Total(names, groups.Count);
        var height = ModelShowcase.CardHeight(groups);

        var request = stage.Typing("/model", 13, 0.15, FontWeights.Medium);
        var prompt = stage.Add(TourDecor.Prompt(
            TourDecor.Request(request, 13), new Thickness(14, 8, 14, 8),
            Math.Max(0, width - 62), 8),
            0, 0, 0);
        stage.Enter(prompt, -31, -88, 0, new Vector2(0, -24), 0, 0.9, 0.05);

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // Filled by ModelCard with one entry per model line: its id, its wash and its label. The
        // frame callback uses it as its only handle on those elements.
        var lit = new List<(string Id, Border Line, TextBlock Face)>();
        for (var index = 0; index < groups.Count; index++)
        {
            var card = ModelCard(stage, groups[index], index, names, height, lit);
            row.Children.Add(card);
            // Cards tilt by (index - 1) * 2 on entry, so -2, 0, 2, 4, and arrive 0.13 apart
            // starting at 0.55.
            stage.Enter(card, 0, 0, 0, new Vector2(0, 30), (index - 1) * 2, 0.94, 0.55 + index * 0.13);
        }
        // The row shifts down by half of whatever height exceeds 136, so taller cards stay
        // centred. For example, height 200 places it at 30 + 32 = 62.
        stage.Add(row, 0, 30 + (height - 136) / 2, 0);
        stage.MarkSpot(48, 48, width / 2 - 24, -90);

        // Each frame, light the lines the walk is on; repaint only what changed.
        var shown = new Dictionary<string, double>();
        stage.EveryFrame(t =>
        {
            foreach (var (id, line, face) in lit)
            {
                // Time is clamped to 0 before it is given to ModelLight, along with the walk, the
                // current model and the Reduced flag.
                var degree = ModelLight.Lit(id, walk, models.Current,
                    Math.Max(t, 0), stage.Reduced);
                // A change under 0.002 is too small to see, so no brush or weight is rebuilt for
                // it.
                if (shown.TryGetValue(id, out var last) && Math.Abs(last - degree) < 0.002) continue;
                shown[id] = degree;
                line.Opacity = degree;
                // The label alpha runs from 0.72 when unlit to 1 when fully lit. For example,
                // degree 0.5 gives 0.86.
                face.Foreground = TourDecor.Paint("FgColor", 0.72 + 0.28 * degree);
                // The weight flips at the halfway point, so a line fading in turns Medium once it
                // passes 0.5.
                face.FontWeight = degree > 0.5 ? FontWeights.Medium : FontWeights.Normal;
            }
        });
    }

    // One vendor: its colour dot, its family, then each model on its
    // own line, with its credit cost as a row of filled and empty dots.
    private static Grid ModelCard(TourStage stage, ShowcaseGroup group, int index,
        double width, double height, List<(string, Border, TextBlock)> lit)
    {
        // The provider's colour drives the dot, the line washes, the credit dots and the top
        // gradient, so one card reads as one vendor.
        var color = RalvotorLook.DarkColor(ModelFamily.BrushKey(group.Provider));
        // Width is the shared card width, so every card in the row has the same width and the same
        // height.
        var head = new StackPanel { Width = width, VerticalAlignment = VerticalAlignment.Top };
        var dot = new Grid { Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center };
        dot.Children.Add(new TourShadow { Round = true, Blur = 4, Color = TourDecor.Fade(color, 0.8) });
        dot.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Fill = TourDecor.Paint(color) });
        var title = new Grid { ColumnSpacing = 7,
            Margin = new Thickness(12, 13, 12, 10) };
        title.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        title.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The star column with MinWidth 6 pushes the vendor to the right edge, and still keeps a
        // small gap when the family name is long.
        title.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star),
            MinWidth = 6 });
        var family = TourDecor.Text(group.Family, 15, "FgColor", 1, FontWeights.Bold);
        var vendor = TourDecor.Text(group.Vendor, 10.5, "DimColor");
        vendor.VerticalAlignment = VerticalAlignment.Center;
        vendor.HorizontalAlignment = HorizontalAlignment.Right;
        vendor.Margin = new Thickness(13, 0, 0, 0);
        Grid.SetColumn(family, 1);
        Grid.SetColumn(vendor, 2);
        title.Children.Add(dot);
        title.Children.Add(family);
        title.Children.Add(vendor);
        head.Children.Add(title);
        head.Children.Add(new Border
        {
            Height = 1, Background = TourDecor.Paint("LineColor"),
            Margin = new Thickness(10, 0, 10, 5),
        });
        for (var row = 0; row < group.Lines.Count; row++)
        {
            var line = group.Lines[row];
            // The line's tint wash and rule, shown only while the model is lit.
            var sign = new Grid();
            sign.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(6), Background = TourDecor.Paint(TourDecor.Fade(color, 0.16)),
            });
            sign.Children.Add(new Border
            {
                Width = 2.5, Height = 14, CornerRadius = new CornerRadius(1.25),
                Background = TourDecor.Paint(color), HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(2, 0, 0, 0),
            });
            // Opacity starts at 0 and is set to the lit degree each frame, so the wash and the
            // rule show only on lit lines.
            var wash = new Border { Child = sign, Opacity = 0 };
            // 0.72 is the same unlit alpha the frame callback uses, so the first frame doesn't
            // jump.
            var label = TourDecor.Text(line.Model.Name, 12, "FgColor", 0.72);
            label.VerticalAlignment = VerticalAlignment.Center;
            var carded = new Grid { Height = 27, Margin = new Thickness(5, 0, 5, 0),
                ColumnSpacing = 10 };
            carded.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            carded.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumnSpan(wash, 2);
            carded.Children.Add(wash);
            label.Margin = new Thickness(8, 0, 0, 0);
            carded.Children.Add(label);
            // Dots appear only when the model has a credit value. Without one, the label keeps the
            // whole row.
            if (line.Credit is { } credit)
            {
                var dots = CreditDots(credit, color);
                dots.Margin = new Thickness(0, 0, 8, 0);
                Grid.SetColumn(dots, 1);
                carded.Children.Add(dots);
            }
            head.Children.Add(carded);
            // Held against the graph rather than read back out of it, so a
            // layout restructure here can't revert the lit state to plain.
            lit.Add((line.Id, wash, label));
            // Lines arrive 0.08 apart after the card's own start. For example, card 1, row 2
            // arrives at 0.85 + 0.13 + 0.16 = 1.14.
            stage.Enter(carded, 0, 0, 0, new Vector2(0, 10), 0, 1, 0.85 + index * 0.13 + row * 0.08);
        }
        // The count row appears only when the grouping held some models back, and it enters in the
        // slot right after the last visible line.
        if (group.More > 0)
        {
            var rest = TourDecor.Text(
                Loc.L($"… 还有 {group.More} 个", $"… and {group.More} more"),
                11, "DimColor");
            rest.VerticalAlignment = VerticalAlignment.Center;
            rest.Margin = new Thickness(13, 0, 13, 0);
            var more = new Grid { Height = 27, Children = { rest } };
            head.Children.Add(more);
            stage.Enter(more, 0, 0, 0, new Vector2(0, 10), 0, 1, 0.85 + index * 0.13
                + group.Lines.Count * 0.08);
        }

        var card = TourDecor.Card(head, new Thickness(0), width, 10);
        // A fixed height, rather than the height of the content, keeps cards with fewer lines
        // level with the tallest.
        card.Height = height;
        // Added after the content, the gradient strip draws over the top edge. It fades from clear
        // to full colour at the middle and back to clear.
        card.Children.Add(new Border
        {
            Height = 2, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10, 0, 10, 0),
            Background = new LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0, 0),
                EndPoint = new Windows.Foundation.Point(1, 0),
                GradientStops =
                {
                    new GradientStop { Color = TourDecor.Fade(color, 0), Offset = 0 },
                    new GradientStop { Color = color, Offset = 0.5 },
                    new GradientStop { Color = TourDecor.Fade(color, 0), Offset = 1 },
                },
            },
        });
        return card;
    }

    // The empty dots stay as confident as the rest of the slide: a light dot
    // is invisible in the recording.
    private static StackPanel CreditDots(int filled, Windows.UI.Color color)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center };
        // There are always four dots. The first filled ones take the vendor colour and the rest
        // take FgColor at 0.13. For example, 2 gives two coloured and two plain dots; 0 or less
        // colours none, and 4 or more colours all four.
        for (var dot = 0; dot < 4; dot++)
            row.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
            {
                Width = 5, Height = 5,
                Fill = dot < filled ? TourDecor.Paint(color) : TourDecor.Paint("FgColor", 0.13),
            });
        return row;
    }
}
