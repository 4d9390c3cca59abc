/*
 * Runs the first-start tour inside one control. The constructor builds the layers and wires Back,
 * Next and Skip to a TourProgress, then draws the current slide. The layers are the backdrop, the
 * slide host, the controls row, and a canvas on top for the guide. Show rebuilds the slide for the
 * step the progress is at and restarts that slide's time. Tick runs on every frame between Loaded
 * and Unloaded: it advances the slide by the seconds since it was shown, sets the guide's mood and
 * moves the guide to the slide's spot. Finish ends the progress and stores the onboarded setting.
 */
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Ralvotor.App.Support;
using Ralvotor.Core;
using Ralvotor.App.Services;
using Ralvotor.Core.Tour;
using Windows.Foundation;

namespace Ralvotor.App.Views.Onboarding;

/// <summary>
/// The first-start tour, shown in a window until it has been gone through: a slide on its stage
/// over the glowing backdrop, the guide's face flying to what each slide points at, the step bar,
/// and Back and Next. Going through it, or skipping it, sets <c>onboarded</c>.
/// </summary>
internal sealed class TourView : UserControl
{
    /// <summary>
    /// One clock serves the step bar, the guide's following and the slide timeline; the slide only
    /// ever sees the clock minus startedAt.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly TourProgress progress;
    private readonly TourBackdrop backdrop;
    private readonly Grid stageHost = new();
    /// <summary>
    /// The canvas ignores the pointer, so clicks on the buttons and the slide pass through the
    /// guide drawn over them.
    /// </summary>
    private readonly Canvas layer = new() { IsHitTestVisible = false };
    private readonly TourGuide guide;
    private readonly TourStepBar bar;
    private readonly Button back = new();
    private readonly Button next = TourDecor.Forward();
    /// <summary>
    /// Replaced on every Show; Tick skips frames while it is null.
    /// </summary>
    private TourStage? stage;
    /// <summary>
    /// Clock seconds at which the current slide was shown, so each slide's timeline starts at zero.
    /// </summary>
    private double startedAt;
    /// <summary>
    /// True until Next is first pressed; Back leaves it false once cleared, and it feeds
    /// GuideScript.MoodAt.
    /// </summary>
    private bool greeting = true;
    /// <summary>
    /// Keeps the Rendering and Loc.Changed handlers attached at most once, and lets Stop remove
    /// them only when they are attached.
    /// </summary>
    private bool ticking;

    public TourView()
    {
        // A tour that was gone through before and is replayed starts from its first slide.
        progress = new TourProgress(fromStart: Settings.Get("onboarded") is not null);
        // The backdrop is given the first step's accent at once, so it matches the slide before
        // Show sets the accent again.
        backdrop = new TourBackdrop(TourDecor.Theme(TourPages.Accent(TourPages.At(progress.Step))));
        guide = new TourGuide(layer);
        bar = new TourStepBar(TourPages.Count, progress.Step, () => clock.Elapsed.TotalSeconds);

        Tr.Set(back, "上一步", "Back");
        // Back redraws without clearing greeting, unlike Next.
        back.Click += (_, _) => { progress.Back(); Show(); };
        next.Click += (_, _) => Next();
        var skip = new HyperlinkButton();
        Tr.Set(skip, "跳过", "Skip");
        skip.Click += (_, _) => Finish();
        AutomationProperties.SetAutomationId(back, "TourBack");
        AutomationProperties.SetAutomationId(next, "TourNext");
        AutomationProperties.SetAutomationId(skip, "TourSkip");

        // The star column gives the step bar all the width that Skip, Back and Next, sized to
        // their content, leave over.
        var controls = new Grid { Margin = new Thickness(32, 0, 32, 28), ColumnSpacing = 12 };
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(skip, 1);
        Grid.SetColumn(back, 2);
        Grid.SetColumn(next, 3);
        controls.Children.Add(bar);
        controls.Children.Add(skip);
        controls.Children.Add(back);
        controls.Children.Add(next);

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The backdrop and the guide layer span both rows, so the glow runs under the controls and
        // the guide can fly over them; the layer is added last, so it draws on top.
        Grid.SetRowSpan(backdrop, 2);
        Grid.SetRowSpan(layer, 2);
        Grid.SetRow(controls, 1);
        root.Children.Add(backdrop);
        root.Children.Add(stageHost);
        root.Children.Add(controls);
        root.Children.Add(layer);
        AutomationProperties.SetAutomationId(root, "Tour");
        Content = root;

        // Frame and language hooks live only while the view is in the tree; the Show below draws
        // the first slide before any frame runs.
        Loaded += (_, _) => Start();
        Unloaded += (_, _) => Stop();
        Show();
    }

    /// <summary>Lets go of the frame clock and the language.</summary>
    public void Stop()
    {
        if (!ticking) return;
        ticking = false;
        Loc.Changed -= Show;
        CompositionTarget.Rendering -= Tick;
    }

    private void Start()
    {
        if (ticking) return;
        ticking = true;
        Loc.Changed += Show;
        CompositionTarget.Rendering += Tick;
    }

    private void Next()
    {
        greeting = false;
        // When progress.Next() returns true the tour finishes instead of drawing another slide.
        if (progress.Next()) Finish();
        else Show();
    }

    private void Finish()
    {
        progress.Finish();
        Settings.Set("onboarded", true);
    }

    /// <summary>Draws the slide of the step the tour is at.</summary>
    private void Show()
    {
        var page = TourPages.At(progress.Step);
        // A fresh stage per slide drops the previous slide's state, and the reduce-motion flag is
        // read each time a slide is drawn.
        stage = new TourStage(page, BotFace.ReduceMotion);
        // The models are read as the slide is drawn: the kernel's catalog comes after launch.
        TourArt.Draw(stage, null);
        // Clearing first keeps the host holding a single slide.
        stageHost.Children.Clear();
        stageHost.Children.Add(stage);
        startedAt = clock.Elapsed.TotalSeconds;
        backdrop.SetAccent(TourDecor.Theme(TourPages.Accent(page)));
        // A page without a gaze sets null, clearing the previous slide's gaze.
        guide.Face.Gaze = TourPages.Gaze(page) is { } gaze ? new Point(gaze.X, gaze.Y) : null;
        bar.Show(progress.Step);
        // Back is disabled on the first step only.
        back.IsEnabled = progress.Step > 0;
        next.Content = progress.IsLast ? Loc.L("开始使用", "Start") : Loc.L("下一步", "Next");
        // Draws the slide's opening state right away instead of waiting for the next frame, which
        // matters while the view is not yet ticking.
        stage.Tick(0);
    }

    private void Tick(object? sender, object args) => UiErrors.Guarded(() =>
    {
        if (stage is null) return;
        var now = clock.Elapsed.TotalSeconds;
        var seconds = now - startedAt;
        stage.Tick(seconds);
        // The mood is converted by name, so every value MoodAt returns needs a BotMood member of
        // the same name; Enum.Parse throws otherwise.
        guide.Face.Mood = Enum.Parse<BotMood>(GuideScript.MoodAt(stage.Page, seconds, greeting, stage.Reduced).ToString());
        // A host that has not been laid out has zero width, and the guide waits for layout.
        if (stage.Spot is { } spot && stageHost.ActualWidth > 0)
        {
            var centre = stageHost.TransformToVisual(layer).TransformPoint(new Point(stageHost.ActualWidth / 2, stageHost.ActualHeight / 2));
            // The spot is centred on the host's centre; with the centre at (400, 300) and a spot
            // of X 100, Y -50, width 200 and height 80, the guide follows the rect (400, 210, 200,
            // 80).
            guide.Follow(now, new Rect(centre.X + spot.X - spot.Width / 2, centre.Y + spot.Y - spot.Height / 2, spot.Width, spot.Height));
        }
    });
}
