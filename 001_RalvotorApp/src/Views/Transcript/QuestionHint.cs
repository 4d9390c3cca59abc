using Windows.Foundation;
using Ralvotor.Core;
using Ralvotor.Core.Model;
using Ralvotor.Core.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Ralvotor.App.Support;

namespace Ralvotor.App.Views.Transcript;

/// What a question asks for, so the card's hint line can say what to press for it.
public enum QuestionHintKind { Choices, Typing, Confirm }

/// The line under a question that sits open: what to press, and the time left before it answers
/// itself. It lives inside the card, so the clock is ticking exactly where the question is.
public sealed class QuestionHint : UserControl
{
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(QuestionHintKind), typeof(QuestionHint),
            new PropertyMetadata(QuestionHintKind.Choices, Changed));

    // The question itself - a Question from Core.Model - for its Deadline and whether it has been
    // answered already.
    public static readonly DependencyProperty QuestionProperty =
        DependencyProperty.Register(nameof(Question), typeof(object), typeof(QuestionHint),
            new PropertyMetadata(null, Changed));

    DispatcherQueueTimer? timer;
    readonly TextBlock text = new() { Foreground = Ui.Brush("DimBrush") };

    public QuestionHint()
    {
        IsTabStop = false;
        TextSize.SetOffset(text, -2);
        Content = text;
        Loaded += (_, _) =>
        {
            Loc.Changed += Update;
            Update();
        };
        // Unsubscribes from the static Loc.Changed so the event does not hold the control after it
        // leaves the tree.
        Unloaded += (_, _) =>
        {
            Loc.Changed -= Update;
            timer?.Stop();
        };
    }

    public QuestionHintKind Kind { get => (QuestionHintKind)GetValue(KindProperty); set => SetValue(KindProperty, value); }

    public object? Question { get => GetValue(QuestionProperty); set => SetValue(QuestionProperty, value); }

    static void Changed(DependencyObject element, DependencyPropertyChangedEventArgs args)
        => ((QuestionHint)element).Update();

    void Update()
    {
        // Confirm, and any other kind, falls through to the Enter hint.
        var keys = Kind switch
        {
            QuestionHintKind.Choices => Loc.L("↑↓ 选择 · 回车确定 · Esc 取消", "↑↓ to choose · Enter to confirm · Esc to cancel"),
            QuestionHintKind.Typing => Loc.L("在下面输入后回车 · Esc 取消", "Type below, then press Enter · Esc to cancel"),
            _ => Loc.L("回车 = 可以", "Enter = Yes"),
        };
        // An answered question, or anything that is not a Question, shows no countdown and stops
        // the timer.
        var deadline = Question is Question { Answer: null } open ? open.Deadline : null;
        text.Text = deadline is { } d ? keys + TranscriptText.Countdown(d, DateTimeOffset.Now) : keys;

        // While a deadline is open and the line is on screen, the count goes on once a second.
        if (deadline is null || !IsLoaded)
        {
            timer?.Stop();
            return;
        }
        // Created once and reused; the tick re-enters Update, which stops the timer once the
        // deadline goes or the question is answered.
        if (timer is null)
        {
            timer = DispatcherQueue.CreateTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += (_, _) => Update();
        }
        if (!timer.IsRunning) timer.Start();
    }
}
