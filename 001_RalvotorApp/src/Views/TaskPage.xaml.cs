using System;
using System.Linq;
using Ralvotor.App.Services;
using Ralvotor.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using UserControl = Microsoft.UI.Xaml.Controls.UserControl;
using Windows.UI.ViewManagement;

namespace Ralvotor.App.Views;

public sealed partial class TaskPage : UserControl
{
    public TabState State { get; }

    /// Raised when the page lets go of its subscriptions (see Release).
    public event Action? Closing;

    private readonly Storyboard running = new() { RepeatBehavior = RepeatBehavior.Forever };
    private readonly DoubleAnimation sweep = new() { Duration = new Duration(TimeSpan.FromSeconds(1.8)) };
    private readonly bool reduceMotion = !new UISettings().AnimationsEnabled;

    public TaskPage(TabState state)
    {
        State = state;
        // InitializeComponent must run first; Input, Band, Light and LightMove are null until
        // then.
        InitializeComponent();
        Input.State = state;
        Input.TakeDrops(this);

        // The band's sweep: a gradient rectangle moving across its width
        // while the task runs. A still light is shown instead when
        // animations are turned off.
        Storyboard.SetTarget(sweep, LightMove);
        Storyboard.SetTargetProperty(sweep, "X");
        running.Children.Add(sweep);
        Band.SizeChanged += (_, _) => UpdateBand();
        state.PropertyChanged += StateChanged;
        RalvotorLook.Changed += PaintBand;
        PaintBand();
        ShowBody();
    }
    /// Whether closing the tab would lose nothing — no task selected,
    /// no attachments, nothing typed.
    public bool IsBlank => State.SelectedTask is null
        && State.Attachments.Count == 0
        && Input.IsEmpty;

    public void FocusInput() => Input.FocusInput();

    /// Releases the page and disposes its tab state.
    public void Close()
    {
        // Subscriptions go before the state is disposed, so no handler runs against a disposed
        // state.
        Release();
        State.Dispose();
    }

    /// Lets go of the event subscriptions — the tab state, the look's change
    /// event, the shown transcript and the input bar — then raises Closing.
    public void Release()
    {
        State.PropertyChanged -= StateChanged;
        RalvotorLook.Changed -= PaintBand;
        (Body.Children.FirstOrDefault() as TranscriptView)?.Close();
        Input.Close();
        Closing?.Invoke();
    }

    private void StateChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TabState.SelectedTask))
            ShowBody();
        else if (e.PropertyName == nameof(TabState.IsBusy))
            UpdateBand();
    }

    private void ShowBody()
    {
        (Body.Children.FirstOrDefault() as TranscriptView)?.Close();
        Body.Children.Clear();
        if (State.SelectedTask is { } task)
            Body.Children.Add(new TranscriptView(State, task));
        else
            Body.Children.Add(new NewTaskPage(State));
        UpdateBand();
    }

    /// Colours the band and its light with the look's BlueBrush, keeping
    /// each gradient stop's alpha.
    private void PaintBand()
    {
        // The variable name aside, this is the look's BlueBrush colour.
        var red = RalvotorLook.ColorOf("BlueBrush");
        if (Band.Background is SolidColorBrush band)
            band.Color = red;
        if (Light.Fill is LinearGradientBrush glow)
            foreach (var stop in glow.GradientStops)
                stop.Color = Windows.UI.Color.FromArgb(stop.Color.A, red.R, red.G, red.B);
    }

    private void UpdateBand()
    {
        var running = State.SelectedTask?.IsRunning ?? false;
        Band.Opacity = running ? 1 : 0;
        var width = Band.ActualWidth;
        // Light is at least 180 px or 30% of the band, whichever is wider: a 400 px band gives
        // 180, a 1000 px band gives 300.
        var lightWidth = Math.Max(width * 0.3, 180);
        Light.Width = lightWidth;
        // Stopped on every update so a resize or state change restarts the sweep with fresh
        // From/To values instead of running on stale ones.
        this.running.Stop();
        // Before the first layout ActualWidth is 0; SizeChanged calls back here once the band has
        // a width.
        if (!running || width <= 0) return;
        if (reduceMotion)                        // a still glow, centred
        {
            LightMove.X = (width - lightWidth) / 2;
            return;
        }
        // Starts fully off the left edge and ends fully past the right one, so the light enters
        // and leaves out of sight.
        sweep.From = -lightWidth;
        sweep.To = width;
        this.running.Begin();
    }
}
