using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Ralvotor.App;
using Ralvotor.App.Controls;
using Ralvotor.App.Logging;
using Ralvotor.App.Support;
using Ralvotor.Agent;
using Ralvotor.Agent.Provider;
using Ralvotor.Models;
using Ralvotor.Services;
using Ralvotor.App.Views.Transcript;
using Ralvotor.Core.Model;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace Ralvotor.App.Views;

public sealed partial class TranscriptView : UserControl
{
    public static readonly DependencyProperty LinesProperty = DependencyProperty.Register(
        nameof(Lines),
        typeof(ObservableCollection<TranscriptLine>),
        typeof(TranscriptView),
        new PropertyMetadata(null, OnLinesChanged));

    public static readonly DependencyProperty ScrollViewerProperty = DependencyProperty.Register(
        nameof(ScrollViewer),
        typeof(ScrollViewer),
        typeof(TranscriptView),
        new PropertyMetadata(null));

    public static readonly DependencyProperty StatusBarProperty = DependencyProperty.Register(
        nameof(StatusBar),
        typeof(UIElement),
        typeof(TranscriptView),
        new PropertyMetadata(null));

    public static readonly DependencyProperty InputBarProperty = DependencyProperty.Register(
        nameof(InputBar),
        typeof(UIElement),
        typeof(TranscriptView),
        new PropertyMetadata(null));

    public static readonly DependencyProperty ToastSurfaceProperty = DependencyProperty.Register(
        nameof(ToastSurface),
        typeof(UIElement),
        typeof(TranscriptView),
        new PropertyMetadata(null));

    public static readonly DependencyProperty ChildOverlaysProperty = DependencyProperty.Register(
        nameof(ChildOverlays),
        typeof(UIElement),
        typeof(TranscriptView),
        new PropertyMetadata(null));

    public static readonly DependencyProperty OnRetryLastProperty = DependencyProperty.Register(
        nameof(OnRetryLast),
        typeof(Action),
        typeof(TranscriptView),
        new PropertyMetadata(null));

    public static readonly DependencyProperty ChildAwaitStateProperty = DependencyProperty.Register(
        nameof(ChildAwaitState),
        typeof(ChildAwaitState),
        typeof(TranscriptView),
        new PropertyMetadata(null, OnChildAwaitStateChanged));

    public static readonly DependencyProperty ConversationIdProperty = DependencyProperty.Register(
        nameof(ConversationId),
        typeof(string),
        typeof(TranscriptView),
        new PropertyMetadata(null));

    private readonly Dictionary<TranscriptLine, Grid> _lineContainers = [];
    private readonly SidebarState _sidebarState;
    private TextBlock? _cumulativeUsageLine;
    private Grid? _cumulativeUsageRow;
    private double? _lastLoggedHeight;
    private double? _lastLoggedWidth;
    private ChildAssistantStream? _streamingChild;
    private Grid? _streamingContainer;
    private Func<TranscriptLine, Task>? _suspendedExpander;

    public TranscriptView()
    {
        if (Application.Current is not App app)
        {
            throw new InvalidOperationException("Application.Current is not Ralvotor.App.App.");
        }

        _sidebarState = app.Services.GetRequiredService<SidebarState>();

        InitializeComponent();

        Loaded += OnLoaded;
    }

    public ObservableCollection<TranscriptLine>? Lines
    {
        get => (ObservableCollection<TranscriptLine>?)GetValue(LinesProperty);
        set => SetValue(LinesProperty, value);
    }

    public ScrollViewer? ScrollViewer
    {
        get => (ScrollViewer?)GetValue(ScrollViewerProperty);
        set => SetValue(ScrollViewerProperty, value);
    }

    public UIElement? StatusBar
    {
        get => (UIElement?)GetValue(StatusBarProperty);
        set => SetValue(StatusBarProperty, value);
    }

    public UIElement? InputBar
    {
        get => (UIElement?)GetValue(InputBarProperty);
        set => SetValue(InputBarProperty, value);
    }

    public UIElement? ToastSurface
    {
        get => (UIElement?)GetValue(ToastSurfaceProperty);
        set => SetValue(ToastSurfaceProperty, value);
    }

    // Absolute overlays that must live in the content Grid (so the
    // ScrollViewer's VerticalScrollBarVisibility="Auto" doesn't steal the
    // right edge).
    public UIElement? ChildOverlays
    {
        get => (UIElement?)GetValue(ChildOverlaysProperty);
        set => SetValue(ChildOverlaysProperty, value);
    }

    public Action? OnRetryLast
    {
        get => (Action?)GetValue(OnRetryLastProperty);
        set => SetValue(OnRetryLastProperty, value);
    }

    public ChildAwaitState? ChildAwaitState
    {
        get => (ChildAwaitState?)GetValue(ChildAwaitStateProperty);
        set => SetValue(ChildAwaitStateProperty, value);
    }

    public string? ConversationId
    {
        get => (string?)GetValue(ConversationIdProperty);
        set => SetValue(ConversationIdProperty, value);
    }

    private static void OnLinesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TranscriptView transcriptView)
        {
            transcriptView.OnLinesCollectionChanged((ObservableCollection<TranscriptLine>?)e.OldValue, (ObservableCollection<TranscriptLine>?)e.NewValue);
        }
    }

    private static void OnChildAwaitStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TranscriptView transcriptView)
        {
            transcriptView.RefreshChildAwaitDisplay();
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateUsageLineLayout();

        _sidebarState.PropertyChanged += SidebarState_PropertyChanged;
        AppTheme.ThemeChanged += OnThemeChanged;
        Unloaded += OnUnloaded;
        SizeChanged += OnSizeChanged;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _sidebarState.PropertyChanged -= SidebarState_PropertyChanged;
        AppTheme.ThemeChanged -= OnThemeChanged;
        Unloaded -= OnUnloaded;
        SizeChanged -= OnSizeChanged;
    }

    private void OnThemeChanged(bool light) =>
        DispatcherQueue?.TryEnqueue(() => TranscriptLineTemplateSelector.Invalidate());

    private void SidebarState_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(SidebarState.IsExpanded) or nameof(SidebarState.SelectedView))
        {
            // Re-layout the usage line after the layout pass.
            DispatcherQueue?.TryEnqueue(() => UpdateUsageLineLayout());
        }
    }

    /// <summary>Create or update the streaming assistant TextBlock at the end of the list. Does NOT touch
    /// cumulative usage line — call <see cref="RefreshUsageLine"/> with the agent's actual session aggregate
    /// after the turn completes (never incrementally add per-Result stats during streaming — that doubles
    /// count token values that appear differently in each event).</summary>
    public void RefreshStreaming(ChildAssistantStream child, bool isStreaming)
    {
        // Empty text never creates or updates a row, so a retry that resets the text to "" leaves
        // the previous row until text arrives.
        if (string.IsNullOrEmpty(child.Streaming.Text))
        {
            return;
        }

        // If we're starting a NEW stream, always create fresh.
        // If text shrank (Text=Text assigned fresh per turn, Text=="" on retry), always create fresh.
        var isNewStream = _streamingChild != child || isStreaming || child.Streaming.Text.Length < _streamingChild?.Streaming.Text.Length;

        if (isNewStream)
        {
            // First, hard-reset all stale streaming state regardless of whether the flag says streaming.
            if (_streamingContainer is not null)
            {
                FindChild<StackPanel>(_streamingContainer)?.Children.Clear();
            }

            _streamingChild = child;
            _streamingContainer = null;
        }

        var line = new TranscriptLine
        {
            Kind = TranscriptLineKind.ChildAssistant,
            Child = child,
            Text = child.Streaming.Text,
            IsStreaming = isStreaming,
        };

        // A container is created once per stream and added to Lines; later calls for the same
        // child only re-render into it.
        if (_streamingContainer is null || _streamingChild != child)
        {
            // New stream — add a container
            _streamingContainer = new Grid { Tag = line, DataContext = line };
            // Registering the container before Lines.Add lets the queued Add handler see the line
            // as already known and skip building a second grid for it.
            _lineContainers[line] = _streamingContainer;
            Lines?.Add(line);
        }

        RenderStreamingContent();
    }

    private void RenderStreamingContent()
    {
        if (_streamingContainer == null || _streamingChild == null)
        {
            return;
        }

        var line = (TranscriptLine)_streamingContainer.Tag;
        // The running text is checked on every render, because the envelope kind can only be known
        // once its leading marker has arrived.
        var bomKind = Ralvotor.Core.Providers.RalvotorBom.Parse(_streamingChild.Streaming.Text).Kind;
        var isEnvelope = bomKind != Ralvotor.Core.Providers.RalvotorBomKind.Text;
        var hints = AgentReplyClassifier.SplitHint(_streamingChild.Streaming.Text);
        // A reply counts as a decision only when SplitHint yields no "It" part and the lead-in
        // classifies as something other than plain text.
        var isDecision = hints.It.Length == 0 && AgentReplyClassifier.Classify(ClaudeReplyParser.Parse(hints.LeadIn)) is not AgentReplyKind.Text;

        // BOM envelope (JSON envelope / BAIL:... / Aborted...) must never flash in
        // the transcript -- keep it for the pager and show running dots instead.
        line.Failed = false;
        line.IsRunning = isEnvelope;
        line.Text = (isEnvelope || isDecision)
            ? "" // defer/decision lines are labelled by the step dot, not the text
            : _streamingChild.Streaming.Text;

        var host = FindChild<StackPanel>(_streamingContainer);

        // The first render has no StackPanel yet, so the whole line is built into the container;
        // later renders rebuild the child rows and the line inside the existing panel.
        if (host is null)
        {
            _streamingContainer.Children.Add(TranscriptLineRenderer.Build(line, _ => Task.CompletedTask, OnRetryLast));
        }
        else
        {
            host.Children.Clear();
            // Each point child is rendered as its own streaming row above the main line, rebuilt
            // from scratch on every update.
            foreach (var child in _streamingChild.Streaming.PointChildren)
            {
                host.Children.Add(TranscriptLineRenderer.Build(
                    new TranscriptLine { Kind = TranscriptLineKind.ChildAssistant, Child = child, Text = child.Streaming.Text, IsStreaming = true },
                    _ => Task.CompletedTask));
            }

            host.Children.Add(TranscriptLineRenderer.Build(line, _ => Task.CompletedTask, OnRetryLast));
        }

        // Each streamed update keeps the newest text in view.
        ScrollToBottom();
    }

    /// <summary>Replace the cumulative usage line with the agent's aggregate session stats. Called from
    /// Functions.cs after each completed turn -- never called incrementally during streaming.</summary>
    public void RefreshUsageLine(string turnStats, string sessionStats)
    {
        UpdateUsageLine(BuildUsageLineText(turnStats, sessionStats));
    }

    /// <summary>
    /// Does nothing until the ScrollViewer is attached and loaded; the scroll itself is queued so
    /// it runs after the new rows are measured.
    /// </summary>
    public void ScrollToBottom()
    {
        var sv = ScrollViewer;
        if (sv == null || !sv.IsLoaded)
        {
            return;
        }

        DispatcherQueue?.TryEnqueue(() => TranscriptHost.ScheduleScrollToEnd(sv));
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        var newHeight = e.NewSize.Height;
        var newWidth = e.NewSize.Width;

        if (this.IsWindowsAvailable())
        {
            UpdateUsageLineLayout();
        }

        // Only rebeat the heartbeat if height or width actually changed.
        // Clicking the collapse arrow fires SizeChanged every open/close,
        // but the TranscriptView's visible area barely changes.
        var lastH = _lastLoggedHeight ?? -999;
        var lastW = _lastLoggedWidth ?? -999;
        var hDiff = Math.Abs(lastH - newHeight);
        var wDiff = Math.Abs(lastW - newWidth);
        // Changes under one pixel in both directions are ignored so repeated layout passes from
        // the collapse arrow do not flood the log.
        if (hDiff < 1.0 && wDiff < 1.0)
        {
            return;
        }

        _lastLoggedHeight = newHeight;
        _lastLoggedWidth = newWidth;

        // Beat: sidebar expanded/collapsed causes TranscriptView to resize.
        // Log whether Lines is still valid so we can spot any mid-layout wipe.
        var linesCount = Lines?.Count ?? -1;

        var builder = new Ralvotor.App.Logging.LogBuilder("heartbeat", "TranscriptView.SizeChanged");
        builder.Add("width", $"{newWidth:F0}");
        builder.Add("height", $"{newHeight:F0}");
        if (linesCount >= 0)
        {
            builder.Add("lines", $"{linesCount}");
        }

        builder.Log();

        // Detect Lines collection wipe
        if (linesCount == 0)
        {
            var builder2 = new Ralvotor.App.Logging.LogBuilder("heartbeat", "TranscriptView.SizeChanged.LinesWiped");
            builder2.Add("width", $"{newWidth:F0}");
            builder2.Add("height", $"{newHeight:F0}");
            builder2.Log();
        }
    }

    /// <summary>
    /// The old collection is unhooked before the new one is hooked, so events from a replaced
    /// collection never reach this view.
    /// </summary>
    private void OnLinesCollectionChanged(ObservableCollection<TranscriptLine>? oldCollection, ObservableCollection<TranscriptLine>? newCollection)
    {
        if (oldCollection is not null)
        {
            oldCollection.CollectionChanged -= OnLinesChanged_;

            foreach (var line in oldCollection)
            {
                _lineContainers.Remove(line);
            }
        }

        if (newCollection is not null)
        {
            foreach (var line in newCollection)
            {
                // These grids are discarded by RehydrateContainers right after, which builds the
                // same set again from Lines.
                _lineContainers[line] = TranscriptLineRenderer.Build(line, ExpanderFor, OnRetryLast);
            }

            newCollection.CollectionChanged += OnLinesChanged_;
        }

        RehydrateContainers();
        ScrollToBottom();
    }

    /// <summary>
    /// Collection changes are never applied inline; each one is queued on the current thread's
    /// dispatcher and handled on a later tick, so handlers run after the caller's own mutation has
    /// finished.
    /// </summary>
    private void OnLinesChanged_(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        var dispatched = false;
        var queue = DispatcherQueue.GetForCurrentThread();

        if (queue is not null)
        {
            // The lambda calls the local function declared below, which shadows this method by
            // name, so the queued work does not re-enter the queuing step.
            dispatched = queue.TryEnqueue(() => OnLinesChanged_(sender, e));
        }

        // When there is no dispatcher queue on this thread or the enqueue is refused, the change
        // is never applied to the UI; only the action name is logged.
        if (!dispatched)
        {
            new Ralvotor.App.Logging.LogBuilder("drop", "TranscriptView.TryEnqueue.Refused")
                .Add("action", e.Action.ToString())
                .Log();
        }

        // Mirrors Lines into TranscriptHost.Children and _lineContainers; both must stay keyed by
        // the same TranscriptLine instances or expand, collapse and removal lose track of the
        // rows.
        void OnLinesChanged_(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    {
                        foreach (TranscriptLine line in e.NewItems?.Cast<TranscriptLine>() ?? [])
                        {
                            // Check for duplicates
                            if (_lineContainers.ContainsKey(line))
                            {
                                // The logged text is capped at 60 characters; shorter text is
                                // logged whole.
                                Ralvotor.App.Logging.LogBuilder.Emit("drop", "Pager.DuplicateLine", ("kind", line.Kind.ToString()), ("text", line.Text[..Math.Min(60, line.Text.Length)]));
                                continue;
                            }

                            var grid = TranscriptLineRenderer.Build(line, ExpanderFor, OnRetryLast);
                            _lineContainers[line] = grid;
                            TranscriptHost.Children.Add(grid);
                        }

                        break;
                    }

                case NotifyCollectionChangedAction.Remove:
                    {
                        if (e.OldItems is not null)
                        {
                            foreach (TranscriptLine line in e.OldItems.Cast<TranscriptLine>())
                            {
                                if (_lineContainers.TryGetValue(line, out var grid))
                                {
                                    // If this was the usage line, clear the stored reference and reset indentation
                                    if (grid is Grid g && g.Children.Count > 0)
                                    {
                                        foreach (var child in g.Children)
                                        {
                                            if (child is TextBlock tb && ReferenceEquals(tb, _cumulativeUsageLine))
                                            {
                                                _cumulativeUsageLine = null;

                                                // Only when the TextBlock's parent is not the
                                                // wrapping usage row is it moved back into that row
                                                // inside its container.
                                                if (tb.Parent is Grid parentGrid && parentGrid != _cumulativeUsageRow)
                                                {
                                                    // This shouldn't happen per RehydrateContainers, but clear it defensively.
                                                    var parentContainer = FindContainer(parentGrid);
                                                    if (parentContainer is not null && _cumulativeUsageRow is not null)
                                                    {
                                                        parentContainer.Children.Remove(tb);
                                                        parentContainer.Children.Add(_cumulativeUsageRow);
                                                    }
                                                }

                                                break;
                                            }
                                        }
                                    }

                                    TranscriptHost.Children.Remove(grid);
                                    _lineContainers.Remove(line);
                                }
                            }
                        }

                        break;
                    }

                case NotifyCollectionChangedAction.Replace:
                    {
                        if (e.OldItems is not null)
                        {
                            foreach (TranscriptLine line in e.OldItems.Cast<TranscriptLine>())
                            {
                                if (_lineContainers.TryGetValue(line, out var grid))
                                {
                                    TranscriptHost.Children.Remove(grid);
                                    _lineContainers.Remove(line);
                                    Ralvotor.App.Logging.LogBuilder.Emit("drop", "Pager.ReplaceOldLine", ("kind", line.Kind.ToString()), ("text", line.Text[..Math.Min(60, line.Text.Length)]));
                                }
                            }
                        }

                        if (e.NewItems is not null)
                        {
                            foreach (TranscriptLine line in e.NewItems.Cast<TranscriptLine>())
                            {
                                var grid = TranscriptLineRenderer.Build(line, ExpanderFor, OnRetryLast);
                                _lineContainers[line] = grid;
                                TranscriptHost.Children.Add(grid);
                            }
                        }

                        break;
                    }

                // Reset carries no item list, so the whole view is rebuilt from the current Lines
                // rather than diffed.
                case NotifyCollectionChangedAction.Reset:
                    {
                        // Belt-and-braces: if something Clears() the collection while
                        // the panel is mid-pagers-in flight, snapshot the Lines count
                        // BEFORE the clear completes so the log tells us WHO wiped.
                        new Ralvotor.App.Logging.LogBuilder("drop", "TranscriptView.CollectionReset")
                            .Add("before_children", TranscriptHost.Children.Count.ToString())
                            .Add("before_lines", _lineContainers.Count.ToString())
                            .Log();

                        RehydrateContainers();

                        break;
                    }
            }
        }
    }

    /// <summary>
    /// Full rebuild: every child and cached container is thrown away and one grid per line in Lines
    /// is built again, in collection order.
    /// </summary>
    private void RehydrateContainers()
    {
        TranscriptHost.Children.Clear();
        _lineContainers.Clear();
        // The usage TextBlock belonged to the discarded grids; UpdateUsageLineLayout finds it
        // again in the new ones.
        _cumulativeUsageLine = null;

        // Any live streaming container points at the old child streams and is
        // invisible to Lines (those events drive a fresh Add), so its BOM
        // "running" state would otherwise linger forever after a session switch.
        _streamingChild = null;
        _streamingContainer = null;

        // With no Lines bound the view is left empty after the clear.
        if (Lines is null)
        {
            return;
        }

        foreach (var line in Lines)
        {
            var grid = TranscriptLineRenderer.Build(line, ExpanderFor, OnRetryLast);
            _lineContainers[line] = grid;
            TranscriptHost.Children.Add(grid);
        }
    }

    /// <summary>Find the cumulative usage line among restored Lines by its "Agent stats:" text.
    /// If none found (e.g. a brand-new session with only a plain user message), returns without changes.</summary>
    public void UpdateUsageLineLayout()
    {
        if (!this.IsWindowsAvailable())
        {
            return;
        }

        if (Lines is null)
        {
            return;
        }

        TranscriptLine? usageLine = null;

        foreach (var line in Lines)
        {
            if (line.Text.Contains("Agent stats:"))
            {
                usageLine = line;
                break;
            }
        }

        if (usageLine is null)
        {
            return;
        }

        // Stops when the line has no grid yet or its grid is empty, for example before the first
        // layout.
        if (!_lineContainers.TryGetValue(usageLine, out var container) || container is not Grid g || g.Children.Count == 0)
        {
            return;
        }

        foreach (var child in g.Children)
        {
            if (child is TextBlock tb)
            {
                _cumulativeUsageLine = tb;
                break;
            }
        }

        if (_cumulativeUsageLine is null)
        {
            return;
        }

        // Re-applies the current text so the row wrapper is created or resized for the new width
        // and sidebar state.
        UpdateUsageLine(_cumulativeUsageLine.Text);
    }

    /// <summary>
    /// Does nothing until a usage TextBlock has been located; the wrapper row is built only when
    /// missing or detached from the tree.
    /// </summary>
    private void UpdateUsageLine(string text)
    {
        if (_cumulativeUsageLine is null)
        {
            return;
        }

        _cumulativeUsageLine.Text = text;

        if (_cumulativeUsageRow is null || _cumulativeUsageRow.Parent is null)
        {
            _cumulativeUsageRow = new Grid
            {
                Padding = new Thickness(0),
                Margin = new Thickness(0, 2, 0, 2),
                MinHeight = TranscriptLineTemplateSelector.MinLineHeight,
            };

            var container = FindContainer(_cumulativeUsageLine);
            if (container is null)
            {
                return;
            }

            var row = FindParentGrid(_cumulativeUsageLine);
            if (row is null)
            {
                return;
            }

            // Before the first layout ActualWidth is 0, so the host's width is used; the result is
            // clamped at 0 so a narrow view never yields a negative width.
            var availableWidth = ActualWidth > 0 ? ActualWidth : TranscriptHost.ActualWidth;
            _cumulativeUsageRow.Width = Math.Max(0, availableWidth - TranscriptLineTemplateSelector.TranscriptRowPadding);
            _cumulativeUsageRow.Height = double.NaN; // Let it size naturally

            // A right margin for the scroll button is reserved whenever the sidebar is expanded or
            // any view other than New is selected.
            var pad = (bool)_sidebarState.IsExpanded || _sidebarState.SelectedView != SidebarView.New;
            _cumulativeUsageRow.Margin = new Thickness(pad ? TranscriptLineTemplateSelector.ScrollButtonRightMargin : 0, 2, 0, 2);

            // The TextBlock is removed from its container before being added to the row, since an
            // element can have only one parent.
            container.Children.Remove(_cumulativeUsageLine);
            _cumulativeUsageRow.Children.Add(_cumulativeUsageLine);
            container.Children.Add(_cumulativeUsageRow);
        }
    }

    /// <summary>
    /// Walks logical parents and returns the first Grid, including the element itself; null when
    /// the chain ends without one.
    /// </summary>
    private Grid? FindParentGrid(DependencyObject child)
    {
        DependencyObject? el = child;
        while (el is not Grid)
        {
            el = (el as FrameworkElement)?.Parent;

            if (el is null)
            {
                return null;
            }
        }

        return el as Grid;
    }

    /// <summary>
    /// Walks the visual tree instead of logical parents and returns the element itself if it is a
    /// Grid.
    /// </summary>
    private Grid? FindContainer(DependencyObject el)
    {
        while (el != null)
        {
            if (el is Grid g)
            {
                return g;
            }

            el = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(el);
        }

        return null;
    }

    /// <summary>
    /// Depth-first search that returns the first match, checking each child before its descendants.
    /// </summary>
    private T? FindChild<T>(DependencyObject container) where T : DependencyObject
    {
        int count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(container);
        for (int i = 0; i < count; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(container, i);
            if (child is T match)
            {
                return match;
            }

            var deeper = FindChild<T>(child);
            if (deeper != null)
            {
                return deeper;
            }
        }

        return null;
    }

    /// <summary>
    /// Only the clicked line is rebuilt as collapsed; descendants is used for logging here.
    /// </summary>
    private void CollapseLine(TranscriptLine clicked, IReadOnlyList<TranscriptLine> descendants)
    {
        new Ralvotor.App.Logging.LogBuilder("expander", "Collapse.Begin")
            .Add("clicked_kind", $"{clicked.Kind}")
            .Add("descendants_count", $"{descendants.Count}")
            .Add("clicked_has_detail", $"{clicked.HasDetail}")
            .Add("clicked_is_expanded", $"{clicked.IsExpanded}")
            .Log();

        // The flag is set before rebuilding so the renderer draws the collapsed form.
        clicked.IsExpanded = false;

        if (_lineContainers.TryGetValue(clicked, out var toggleContainer))
        {
            new Ralvotor.App.Logging.LogBuilder("expander", "Collapse.FoundToggleContainer")
                .Add("container_has_stack", $"{toggleContainer is Grid g2 && g2.Children.OfType<StackPanel>().Any()}")
                .Add("container_stack_count", $"{(toggleContainer is Grid g3 ? g3.Children.OfType<StackPanel>().Count() : -1)}")
                .Log();

            // The row is rebuilt inside the container's first StackPanel; a container without one
            // keeps its old rendering.
            if (toggleContainer is Grid tg && tg.Children.OfType<StackPanel>().FirstOrDefault() is { } toggleStack)
            {
                new Ralvotor.App.Logging.LogBuilder("expander", "Collapse.ClearingStack")
                    .Add("stack_children_count", $"{toggleStack.Children.Count}")
                    .Log();
                toggleStack.Children.Clear();
                new Ralvotor.App.Logging.LogBuilder("expander", "Collapse.ClearingStack.Done")
                    .Add("stack_children_count", $"{toggleStack.Children.Count}")
                    .Log();
                toggleStack.Children.Add(TranscriptLineRenderer.Build(clicked, ExpanderFor, OnRetryLast));
                new Ralvotor.App.Logging.LogBuilder("expander", "Collapse.Done")
                    .Add("stack_children_count", $"{toggleStack.Children.Count}")
                    .Log();
            }
        }
        else
        {
            LogBuilder.Emit("error", "Collapse.NoToggleContainer");
        }

        if (_lineContainers.TryGetValue(clicked, out var descToggleContainer) && descToggleContainer is Grid descGrid && descGrid.Children.OfType<StackPanel>().FirstOrDefault() is { } descStack)
        {
            descStack.Children.Clear();
            descStack.Children.Add(TranscriptLineRenderer.Build(clicked, ExpanderFor, OnRetryLast));
        }
        else
        {
            LogBuilder.Emit("error", "Collapse.NoDescToggleContainer");
        }
    }

    /// <summary>
    /// The clicked line is redrawn expanded, then its descendants are inserted into Lines directly
    /// after it, in the given order.
    /// </summary>
    public void ExpandTurn(TranscriptLine line, IReadOnlyList<TranscriptLine> descendants)
    {
        new Ralvotor.App.Logging.LogBuilder("expander", "Expand.Begin")
            .Add("clicked_kind", $"{line.Kind}")
            .Add("descendants_count", $"{descendants.Count}")
            .Add("clicked_has_detail", $"{line.HasDetail}")
            .Add("clicked_is_expanded", $"{line.IsExpanded}")
            .Log();

        line.IsExpanded = true;

        // Find the toggle's own container and replace its content.
        if (_lineContainers.TryGetValue(line, out var toggleContainer))
        {
            new Ralvotor.App.Logging.LogBuilder("expander", "Expand.FoundToggleContainer")
                .Add("container_has_stack", $"{toggleContainer is Grid g2 && g2.Children.OfType<StackPanel>().Any()}")
                .Add("container_stack_count", $"{(toggleContainer is Grid g3 ? g3.Children.OfType<StackPanel>().Count() : -1)}")
                .Log();

            if (toggleContainer is Grid tg && tg.Children.OfType<StackPanel>().FirstOrDefault() is { } toggleStack)
            {
                new Ralvotor.App.Logging.LogBuilder("expander", "Expand.ClearingStack")
                    .Add("stack_children_count", $"{toggleStack.Children.Count}")
                    .Log();
                toggleStack.Children.Clear();
                new Ralvotor.App.Logging.LogBuilder("expander", "Expand.ClearingStack.Done")
                    .Add("stack_children_count", $"{toggleStack.Children.Count}")
                    .Log();
                toggleStack.Children.Add(TranscriptLineRenderer.Build(line, ExpanderFor, OnRetryLast));
                new Ralvotor.App.Logging.LogBuilder("expander", "Expand.Done")
                    .Add("stack_children_count", $"{toggleStack.Children.Count}")
                    .Log();
            }
        }
        else
        {
            LogBuilder.Emit("error", "Expand.NoToggleContainer");
        }

        // Now build and insert descendants AFTER the toggle line IN THE
        // LINES COLLECTION AND THE UI CONTAINERS. The .Insert() on Lines
        // triggers CollectionChanged, which adds the grid to _lineContainers
        // AND to TranscriptHost.Children (via OnLinesChanged_ Add handler).
        // We must NOT also add the grid to _lineContainers or Children
        // ourselves — that would create duplicates.
        new Ralvotor.App.Logging.LogBuilder("expander", "Expand.InsertDescendants")
            .Add("insert_after_idx", $"{Lines?.IndexOf(line) + 1}")
            .Add("collection_count", $"{Lines?.Count}")
            .Log();

        if (Lines is null)
        {
            LogBuilder.Emit("error", "Expand.InsertDescendants.NoLines");
            return;
        }

        // IndexOf is -1 when the line is not in Lines, and then nothing is inserted.
        int insertAfter = Lines.IndexOf(line);

        foreach (var desc in descendants)
        {
            if (insertAfter < 0 || insertAfter >= Lines.Count)
            {
                break;
            }

            // Pre-increment puts each descendant after the previous one, so with the toggle at 4
            // the first goes to 5, the next to 6.
            Lines.Insert(++insertAfter, desc);
        }

        new Ralvotor.App.Logging.LogBuilder("expander", "Expand.InsertDescendants.Done")
            .Add("descendants_inserted", $"{descendants.Count}")
            .Log();
    }

    /// <summary>
    /// Every line gets the same toggle; whether it expands or collapses is decided at click time
    /// from IsExpanded.
    /// </summary>
    private Func<TranscriptLine, Task>? ExpanderFor(TranscriptLine line)
    {
        // Expand/collapse is the only direct action. Retry is its own button now.
        Task ToggleExpand(TranscriptLine clicked)
        {
            new Ralvotor.App.Logging.LogBuilder("expander", "Toggle.Clicked")
                .Add("kind", $"{clicked.Kind}")
                .Add("agent_turn_id", $"{clicked.AgentTurnId ?? clicked.Id}")
                .Log();

            // With no descendants the line is always drawn collapsed, even if it was marked
            // expanded.
            if (Lines is null || AgentTurnExpanderLogic.DescendantsFor(clicked, Lines) is not { Count: > 0 } descendants)
            {
                LogBuilder.Emit("warning", "Toggle.NoDescendants");
                CollapseLine(clicked, Array.Empty<TranscriptLine>());
                return Task.CompletedTask;
            }

            if (clicked.IsExpanded)
            {
                CollapseLine(clicked, descendants);
            }
            else
            {
                ExpandTurn(clicked, descendants);
            }

            new Ralvotor.App.Logging.LogBuilder("expander", "Toggle.Done")
                .Add("descendant_count", $"{descendants.Count}")
                .Add("is_expanded", $"{clicked.IsExpanded}")
                .Log();

            return Task.CompletedTask;
        }

        return ToggleExpand;
    }

    /// <summary>
    /// Only logs the text; onRetry is not stored or called.
    /// </summary>
    public void BeginSuspendedTurn(string text, Func<Task> onRetry) => LogBuilder.Emit("game-loaded", "TranscriptView.BeginSuspendedTurn", ("text", text));

    public void BindSuspendedExpander(Func<TranscriptLine, Task> expand) => _suspendedExpander = expand;

    public void ResolveSuspendedExpander() => _suspendedExpander = null;

    public void ClearChildAwait()
    {
        if (ChildAwaitState is not null)
        {
            ChildAwaitState.Status = ChildAwaitStatus.Idle;
        }
    }

    /// <summary>
    /// A null child or empty text adds nothing.
    /// </summary>
    public void WriteChildMessage(Ralvotor.Core.ChildProcedures.ChildResult child, string text)
    {
        if (child is null || string.IsNullOrEmpty(text))
        {
            return;
        }

        var line = new TranscriptLine
        {
            Kind = TranscriptLineKind.ChildAssistant,
            Child = child,
            Text = text
        };

        Lines?.Add(line);
    }

    /// <summary>
    /// Whitespace-only replies are skipped.
    /// </summary>
    public void ShowReply(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var line = new TranscriptLine { Kind = TranscriptLineKind.Reply, Text = text };
        Lines?.Add(line);
    }

    public void RefreshChildAwaitDisplay() => LogBuilder.Emit("game-loaded", "TranscriptView.RefreshChildAwaitDisplay");

    /// <summary>Detail line template: collapsible detail block with preview, full detail and
    /// "show more" link, the step dot, image links, the expand link and the header runs.
    /// Values follow the line's property changes.</summary>
    internal static StackPanel BuildDetailLineTemplate(TranscriptLine line)
    {
        var root = new StackPanel();
        var detailBorder = new Border();
        var detailStack = new StackPanel();
        var previewText = new TextBlock();
        var detailText = new TextBlock();
        var showMoreButton = new LinkButton { Tag = line };
        var stepDot = new StepDot();
        var imageLinks = new ImageLinks();
        var expandButton = new LinkButton { Tag = line };
        var header = new TextBlock();
        var arrowRun = new Run();
        var textRun = new Run();
        var leadRun = new Run();

        detailStack.Children.Add(previewText);
        detailStack.Children.Add(detailText);
        detailStack.Children.Add(showMoreButton);
        detailBorder.Child = detailStack;

        header.Inlines.Add(arrowRun);
        header.Inlines.Add(textRun);
        header.Inlines.Add(leadRun);

        root.Children.Add(detailBorder);
        root.Children.Add(stepDot);
        root.Children.Add(imageLinks);
        root.Children.Add(expandButton);
        root.Children.Add(header);

        void Apply()
        {
            var detailVisibility = Ui.Show(line.HasDetail);
            detailBorder.Visibility = detailVisibility;
            expandButton.Visibility = detailVisibility;

            Painted.SetCode(previewText, line.DetailPreview);
            previewText.Visibility = Ui.Hide(line.IsExpanded);

            Painted.SetCode(detailText, line.Detail);
            Painted.SetDiff(detailText, line.IsDiff);
            detailText.Visibility = Ui.Show(line.IsExpanded);

            // The show-more link appears only when the line is both expanded and cut short.
            showMoreButton.Visibility = Ui.ShowBoth(line.IsExpanded, line.IsCutShort);

            stepDot.Failed = line.Failed;
            stepDot.IsRunning = line.IsRunning;

            imageLinks.Images = line.Images;
            imageLinks.Visibility = Ui.Show(line.HasImages);

            arrowRun.Text = Ui.Arrow(line.IsExpanded);
            textRun.Text = line.Text ?? string.Empty;
            leadRun.Text = Ui.Lead(line.ShowsHint, line.Hint) ?? string.Empty;
        }

        Apply();
        line.PropertyChanged += (_, _) => Apply();

        return root;
    }

    /// <summary>Reply template: a reply text bound to its line.</summary>
    internal static ReplyText BuildReplyTemplate(TranscriptLine line) => new() { DataContext = line };

    private string BuildUsageLineText(string turnStats, string sessionStats)
    {
        string FirstLine(string raw)
        {
            // Example: a 50-character first line keeps 40 characters and gets " …", 42 in all;
            // line breaks become spaces first.
            const int max = 40;
            var s = raw.Replace("\r", "").Replace("\n", " ");
            return s.Length <= max ? s : s[..max] + " …";
        }

        var stats = FirstLine(turnStats);

        return $"Agent stats: {stats}";
    }
}
