/*
 * Shows a task's transcript lines in a scroll viewer and scrolls to the newest line while a
 * Following object says the view should follow. Wheel, key, touch and scroll-bar input are
 * reported to Following, and its return values decide when ScrollToEnd runs; task ticks, column
 * resizes and the tab state's Sent event also lead there. Three dispatcher timers drive the
 * spinner, the delayed loading note and a one-shot scroll. Keyboard handling moves Up/Down between
 * links inside text, centres focused items that are off screen, and sends Tab into the open
 * question's controls. Close detaches the handlers on the task, the tab state and the static
 * events.
 */
using System;
using System.Collections.Generic;
using Ralvotor.App.ViewModels;
using Ralvotor.App.Support;
using Ralvotor.Core;
using Ralvotor.Core.Model;
using Ralvotor.Core.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Ralvotor.App.Views;

/// <summary>
/// 対話の本体: セッション見出し、順番どおりの行、出力中の表示。
/// </summary>
public sealed partial class TranscriptView : UserControl
{
    private readonly TabState state;
    private readonly TaskItem task;
    private readonly Following following = new();
    /// <summary>
    /// Repeats every 80 ms, the same 0.08 s per frame that UpdateWorking uses to pick the spinner
    /// frame.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer timer;
    /// <summary>
    /// One-shot delay for the loading note; a load that gets lines or ends within 300 ms never
    /// shows it.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer loadingDelay;
    /// <summary>
    /// One-shot timer whose tick just calls ScrollToEnd again.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer endRetry;
    private bool endQueued;
    /// <summary>
    /// Set when ArrowFromLink moved focus, so the KeyDown handler below doesn't count that press as
    /// reader scrolling.
    /// </summary>
    private bool arrowMovedFocus;

    public TranscriptView(TabState state, TaskItem task)
    {
        this.state = state;
        this.task = task;
        InitializeComponent();
        Banner.State = state;
        Tr.Set(LoadingNote, "正在读取对话…", "Loading the conversation…");
        Lines.ItemTemplate = Templates();
        Lines.ItemsSource = task.Lines;
        task.PropertyChanged += TaskChanged;
        state.Sent += Follow;

        Scroller.ViewChanged += ViewChanged;
        // Registered with handledEventsToo so the scroll viewer's own handling doesn't hide the
        // wheel; Ctrl+wheel is not counted as scrolling.
        Scroller.AddHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler((_, e) => { if ((e.KeyModifiers & Windows.System.VirtualKeyModifiers.Control) == 0) ReaderScrolls(); }), true);
        // Only presses on a scroll bar start a drag for Following; presses on the content don't.
        Scroller.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, e) => { if (OnScrollBar(e.OriginalSource as DependencyObject)) following.ReaderPressed(Environment.TickCount64); }), true);
        // Release, capture loss and cancel share this handler, so a drag that ends any way reaches
        // ReaderReleased, and a true result jumps back to the end.
        PointerEventHandler let = (_, _) => { if (following.ReaderReleased(Environment.TickCount64)) ScrollToEnd(); };
        Scroller.AddHandler(UIElement.PointerReleasedEvent, let, true);
        Scroller.AddHandler(UIElement.PointerCaptureLostEvent, let, true);
        Scroller.AddHandler(UIElement.PointerCanceledEvent, let, true);

        // The is-pattern binds tighter than &&, so any listed key counts as scrolling unless
        // ArrowFromLink, which runs first on PreviewKeyDown, just moved focus.
        Scroller.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, e) => { if (e.Key is VirtualKey.Space or VirtualKey.PageUp or VirtualKey.PageDown or VirtualKey.Home or VirtualKey.End or VirtualKey.Up or VirtualKey.Down && !arrowMovedFocus) ReaderScrolls(); }), true);
        Scroller.PreviewKeyDown += ArrowFromLink;
        Scroller.DirectManipulationStarted += (_, _) => ReaderScrolls();

        // A column size change alters the content height, so a following view is pinned to the
        // bottom again.
        Column.SizeChanged += (_, _) => { if (following.IsFollowing) ScrollToEnd(); };

        timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(80);
        timer.Tick += (_, _) => UpdateWorking();
        loadingDelay = DispatcherQueue.CreateTimer();
        loadingDelay.Interval = TimeSpan.FromMilliseconds(300);
        loadingDelay.IsRepeating = false;
        loadingDelay.Tick += (_, _) => UpdateLoading(showNow: true);

        endRetry = DispatcherQueue.CreateTimer();
        endRetry.Interval = TimeSpan.FromMilliseconds(150);
        endRetry.IsRepeating = false;
        endRetry.Tick += (_, _) => ScrollToEnd();
        Loaded += (_, _) => { ScrollToEnd(); UpdateWorking(); UpdateLoading(); };
        Unloaded += (_, _) => { timer.Stop(); loadingDelay.Stop(); endRetry.Stop(); };
        Loc.Changed += UpdateWorking;
        FocusManager.GotFocus += FocusMoved;
        Lines.GettingFocus += LinesGettingFocus;
        Lines.LosingFocus += LinesLosingFocus;
    }

    /// <summary>
    /// Static Loc and FocusManager events would otherwise keep this view referenced; clearing
    /// ItemsSource stops the list from watching task.Lines.
    /// </summary>
    public void Close()
    {
        task.PropertyChanged -= TaskChanged;
        state.Sent -= Follow;
        Loc.Changed -= UpdateWorking;
        FocusManager.GotFocus -= FocusMoved;
        timer.Stop();
        loadingDelay.Stop();
        endRetry.Stop();
        Lines.ItemsSource = null;
    }

    private void TaskChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var name = e.PropertyName;
        // A tick can add lines, which moves the end and can end the empty-loading state.
        if (name == nameof(TaskItem.Tick))
        {
            if (following.IsFollowing) ScrollToEnd();
            UpdateLoading();
        }
        else if (name is nameof(TaskItem.Status) or nameof(TaskItem.RunStarted) or nameof(TaskItem.Activity)) UpdateWorking();
        else if (name == nameof(TaskItem.IsLoading)) UpdateLoading();
    }

    private void UpdateWorking()
    {
        // Both a running task and a start time are needed; otherwise the panel is hidden and the
        // timer stopped.
        if (!task.IsRunning || task.RunStarted is not DateTimeOffset started)
        { Working.Visibility = Visibility.Collapsed; timer.Stop(); return; }
        Working.Visibility = Visibility.Visible;
        // 非表示の窓でも回転を回して置く意味がないので、見えているときだけ回す
        if (IsLoaded && !timer.IsRunning) timer.Start();
        var span = DateTimeOffset.Now - started;
        // Elapsed seconds over 0.08 picks the frame, wrapped by Frames.Length: at 1.0 s, 12.5
        // truncates to 12; a negative span clamps to frame 0.
        Spinner.Text = Frames[(int)(Math.Max(0, span.TotalSeconds) / 0.08) % Frames.Length];
        Activity.Text = task.Activity ?? "";
        Elapsed.Text = TranscriptText.Elapsed(span);
    }

    private void UpdateLoading(bool showNow = false)
    {
        // The note belongs only to loading with no lines; otherwise the first call starts the 300
        // ms delay, whose tick passes showNow.
        if (!task.IsLoading || task.Lines.Count != 0)
        {
            loadingDelay.Stop();
            LoadingNote.Visibility = Visibility.Collapsed;
        }
        else if (showNow) LoadingNote.Visibility = Visibility.Visible;
        else if (LoadingNote.Visibility == Visibility.Collapsed && !loadingDelay.IsRunning) loadingDelay.Start();
    }

    private void ReaderScrolls() => following.ReaderActed(Environment.TickCount64);

    private void FocusMoved(object? sender, FocusManagerGotFocusEventArgs args)
    {
        // Hyperlinks aren't Controls, so their host and the rect of their first character stand
        // in; a control uses its whole size.
        var (holder, state, bounds) = args.NewFocusedElement switch
        {
            Hyperlink link when link.ElementStart?.VisualParent is FrameworkElement host
                => ((FrameworkElement?)host, link.FocusState, link.ContentStart.GetCharacterRect(LogicalDirection.Forward)),
            Control c
                => ((FrameworkElement?)c, c.FocusState, new Windows.Foundation.Rect(0, 0, c.ActualWidth, c.ActualHeight)),
            _ => ((FrameworkElement?)null, FocusState.Unfocused, default),
        };
        // Only keyboard focus on an element inside this list and this XamlRoot is handled.
        if (holder is null || state != FocusState.Keyboard || holder.XamlRoot != XamlRoot || !IsWithin(holder, Lines)) return;
        var top = holder.TransformToVisual(Scroller).TransformPoint(new Windows.Foundation.Point(bounds.X, bounds.Y)).Y;
        // With a 600 px viewport, a rect at top 590 and height 20 ends at 610 and is brought into
        // view.
        if (top >= 0 && top + bounds.Height <= Scroller.ViewportHeight) return;
        // Ticks and resizes scroll to the end while following, which would pull the focused item
        // away again.
        following.StopFollowing(Environment.TickCount64);
        holder.StartBringIntoView(new BringIntoViewOptions { TargetRect = bounds, AnimationDesired = false, VerticalAlignmentRatio = 0.5 });
    }

    private void ArrowFromLink(object sender, KeyRoutedEventArgs args)
    {
        // Cleared on every key so an earlier press can't suppress scroll tracking.
        arrowMovedFocus = false;
        if (args.Key is not (VirtualKey.Up or VirtualKey.Down) || Keys.IsDown(VirtualKey.Control) || Keys.IsDown(VirtualKey.Shift) || Keys.IsDown(VirtualKey.Menu)) return;
        var moved = FocusManager.GetFocusedElement(XamlRoot) switch
        {
            Hyperlink link => MoveFromLink(link, args.Key == VirtualKey.Down),
            Control c when args.Key == VirtualKey.Up => MoveUpIntoText(c),
            _ => false,
        };
        // Handled stops the scroll viewer from also scrolling on this press.
        if (moved) { arrowMovedFocus = true; args.Handled = true; }
    }

    private bool MoveUpIntoText(Control from)
    {
        // When the upward search lands on a link in a text block with several links, focus goes to
        // its last link: links A, B, C, search finds A, C gets focus.
        if (IsWithin(from, Lines)
            && FocusManager.FindNextElement(FocusNavigationDirection.Up, new FindNextElementOptions { SearchRoot = Lines }) is Hyperlink link
            && link.ElementStart?.VisualParent is TextBlock block
            && LinksIn(block.Inlines) is { Count: > 1 } links
            && links[links.Count - 1] != link)
            return links[links.Count - 1].Focus(FocusState.Keyboard);
        return false;
    }

    private bool MoveFromLink(Hyperlink link, bool down)
    {
        if (link.ElementStart?.VisualParent is not { } host || host.XamlRoot != XamlRoot || !IsWithin(host, Lines) || XamlRoot?.Content is not { } root) return false;
        if (host is TextBlock block)
        {
            var links = LinksIn(block.Inlines);
            var at = links.IndexOf(link);
            // Arrows step through a block's links in document order: from B, Down gives C and Up
            // gives A; past either end the spatial search takes over.
            if (at >= 0)
            {
                var next = down ? at + 1 : at - 1;
                if (next >= 0 && next < links.Count) return links[next].Focus(FocusState.Keyboard);
            }
        }
        var start = link.ContentStart.GetCharacterRect(LogicalDirection.Forward);
        var end = link.ContentEnd.GetCharacterRect(LogicalDirection.Backward);
        // The union of the first and last character rects, moved into root coordinates, serves as
        // hint and exclusion, so the search looks past the link itself.
        var bounds = host.TransformToVisual(root).TransformBounds(Union(start, end));
        var target = FocusManager.FindNextElement(down ? FocusNavigationDirection.Down : FocusNavigationDirection.Up, new FindNextElementOptions { SearchRoot = Lines, HintRect = bounds, ExclusionRect = bounds });
        if (target is null || target == link) return false;
        return target switch
        {
            Hyperlink other => other.Focus(FocusState.Keyboard),
            Control control => control.Focus(FocusState.Keyboard),
            _ => false,
        };
    }

    /// <summary>
    /// Recurses into spans so links inside formatted runs are found in document order; Hyperlink is
    /// tested first, so its own inlines aren't searched.
    /// </summary>
    private static List<Hyperlink> LinksIn(InlineCollection inlines, List<Hyperlink>? into = null)
    {
        into ??= new List<Hyperlink>();
        foreach (var inline in inlines)
        {
            if (inline is Hyperlink link) into.Add(link);
            else if (inline is Span span) LinksIn(span.Inlines, into);
        }
        return into;
    }

    /// <summary>
    /// Bounding box: (0,0,10,10) and (50,20,5,10) give left 0, top 0, width 55, height 30.
    /// </summary>
    private static Windows.Foundation.Rect Union(Windows.Foundation.Rect a, Windows.Foundation.Rect b)
    {
        var left = Math.Min(a.X, b.X);
        var top = Math.Min(a.Y, b.Y);
        return new Windows.Foundation.Rect(left, top, Math.Max(a.X + a.Width, b.X + b.Width) - left, Math.Max(a.Y + a.Height, b.Y + b.Height) - top);
    }

    private void LinesGettingFocus(UIElement sender, GettingFocusEventArgs args)
    {
        if (args.Direction is not (FocusNavigationDirection.Next or FocusNavigationDirection.Previous)) return;
        // Only Tab entering the list from outside is redirected, to the control
        // QuestionTabbing.Next picks with no current index.
        if (Holder(args.OldFocusedElement) is { } from && IsWithin(from, Lines)) return;
        var controls = QuestionControls();
        if (QuestionTabbing.Next(controls.Count, null, args.Direction == FocusNavigationDirection.Previous) is int i && controls[i] != args.NewFocusedElement) args.TrySetNewFocusedElement(controls[i]);
    }

    private void LinesLosingFocus(UIElement sender, LosingFocusEventArgs args)
    {
        if (args.Direction is not (FocusNavigationDirection.Next or FocusNavigationDirection.Previous)) return;
        if (Holder(args.NewFocusedElement) is { } to && IsWithin(to, Lines)) return;
        var controls = QuestionControls();
        if (controls.Count == 0 || Holder(args.OldFocusedElement) is not { } from) return;
        // FindIndex gives -1 when the element leaving isn't a question control; when Next returns
        // an index, focus moves there instead of leaving.
        if (QuestionTabbing.Next(controls.Count, controls.FindIndex(control => control == from), args.Direction == FocusNavigationDirection.Previous) is int i) args.TrySetNewFocusedElement(controls[i]);
    }

    private List<Control> QuestionControls()
    {
        var into = new List<Control>();
        // Empty when there is no open question, it isn't in task.Lines, or the list has no element
        // for it.
        if (task.OpenQuestion is { } question && task.Lines.IndexOf(question) is >= 0 and var index && Lines.TryGetElement(index) is { } at) Collect(at, into);
        return into;
    }

    private static void Collect(DependencyObject at, List<Control> into)
    {
        // Collapsed subtrees are skipped and a usable tab stop is taken without looking inside it,
        // so only outermost controls are listed, in tree order.
        if (at is UIElement { Visibility: Visibility.Collapsed }) return;
        if (at is Control { IsTabStop: true, IsEnabled: true } control) { into.Add(control); return; }
        var count = VisualTreeHelper.GetChildrenCount(at);
        for (var index = 0; index < count; index++) Collect(VisualTreeHelper.GetChild(at, index), into);
    }

    private static DependencyObject? Holder(DependencyObject? focused) => focused switch
    {
        Hyperlink link => link.ElementStart?.VisualParent,
        UIElement element => element,
        _ => null,
    };

    private static bool IsWithin(DependencyObject element, DependencyObject container)
    {
        // Starts at the element itself, so the container counts as within itself.
        for (var at = element; at is not null; at = VisualTreeHelper.GetParent(at))
            if (at == container) return true;
        return false;
    }

    private bool OnScrollBar(DependencyObject? element)
    {
        // Stops at Scroller, so only scroll bars between the source and this viewer match.
        for (var at = element; at is not null && at != Scroller; at = VisualTreeHelper.GetParent(at))
            if (at is Microsoft.UI.Xaml.Controls.Primitives.ScrollBar) return true;
        return false;
    }

    private void ViewChanged(object? sender, ScrollViewerViewChangedEventArgs args)
    {
        if (following.ViewChanged(args.IsIntermediate, Scroller.VerticalOffset, Scroller.ScrollableHeight, Environment.TickCount64)) ScrollToEnd();
    }

    /// <summary>
    /// Runs when the tab state sends: following resumes and the view jumps to the newest line.
    /// </summary>
    private void Follow()
    {
        following.Follow();
        ScrollToEnd();
    }
}
