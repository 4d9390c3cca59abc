/*
 * Base control for preference pages. It holds a scrolling body that Build fills, plus a zero-size
 * Tips layer in the same grid where InfoTip hosts its tips. Each time the page loads it subscribes
 * to language changes, and to text-size changes unless a subclass opts out, and it rebuilds. When
 * unloaded it drops these subscriptions. RebuildSoon batches change events into one queued
 * Rebuild, and Rebuild restores the scroll position after the content is recreated.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Ralvotor.App.Support;
using Ralvotor.Core;
using Ralvotor.Core.Kernel;
using StackPanel = Microsoft.UI.Xaml.Controls.StackPanel;

namespace Ralvotor.App.Views.Preferences;

/// <summary>A settings page whose content Build recreates on each Rebuild.</summary>
internal abstract class SettingsPage : UserControl
{
    private readonly ScrollViewer scroll;
    private readonly StackPanel body = new();
    internal Grid Tips { get; }
    private bool rebuildQueued, listening;

    //  The automation id goes on the page and, suffixed, on its scroll host.
    protected SettingsPage(string id)
    {
        // Zero size at the top-left, so the layer takes no layout space over the scrolling content
        // while still being inside the page's visual tree.
        Tips = new Grid
        {
            Width = 0,
            Height = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        AutomationProperties.SetAutomationId(this, id);
        scroll = new ScrollViewer
        {
            Content = new Border { Padding = new Thickness(24, 18, 24, 12), Child = body },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        AutomationProperties.SetAutomationId(scroll, id + "Scroll");
        TextSize.SetOffset(this, 0);
        Content = new Grid
        {
            Children = { scroll, Tips },
        };
        Loaded += (_, _) =>
        {
            // The flag keeps handlers from being added twice if Loaded fires again without an
            // Unloaded in between.
            if (!listening)
            {
                listening = true;
                Loc.Changed += RebuildSoon;
                if (RebuildsOnTextSize) TextSize.Changed += RebuildSoon;
                Listen(true);
            }
            // Runs on every load, even when already listening, so a page that is shown again is
            // rebuilt from current state.
            Rebuild();
        };
        Unloaded += (_, _) =>
        {
            if (listening)
            {
                listening = false;
                Loc.Changed -= RebuildSoon;
                // This is removed even when RebuildsOnTextSize was false; removing a handler that
                // was never added has no effect.
                TextSize.Changed -= RebuildSoon;
                Listen(false);
            }
        };
    }

    protected ScrollViewer Scroller => scroll;
    protected virtual bool RebuildsOnTextSize => true;
    protected abstract void Build(StackPanel into);

    protected virtual void Listen(bool on) { }

    public virtual void Shown() { }

    public void Rebuild()
    {
        // The offset is read before the body is cleared and refilled, so the reader's position can
        // be restored afterwards.
        double offset = scroll.VerticalOffset;
        // An open tip targets a button from the old content, so it is closed before that content
        // is removed.
        InfoTip.Close();
        body.Children.Clear();
        Build(body);
        if (offset > 0)
        {
            // The layout pass measures the new content first, so ChangeView can scroll to the old
            // offset without animation.
            scroll.UpdateLayout();
            scroll.ChangeView(null, offset, null, true);
        }
    }

    protected void RebuildSoon()
    {
        // Several changes in the same dispatcher turn, such as language and text size, lead to a
        // single rebuild.
        if (rebuildQueued) return;
        rebuildQueued = true;
        DispatcherQueue.TryEnqueue(() =>
        {
            rebuildQueued = false;
            // If the page was unloaded before the queued work ran, nothing is rebuilt.
            if (listening) Rebuild();
        });
    }

    protected static KernelLink? Kernel => App.Kernel;
}
