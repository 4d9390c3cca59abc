/*
 * Hosts the tabs of one window, each a TaskPage bound to a TabState, or, when App.PageNow says so,
 * a tour, sign-in or starting page in their place, with a history panel over both and an error bar
 * for the kernel above. Public methods take a TabState and find its tab by reference, so a tab
 * that has left the window is quietly ignored. The private constructor builds the layout, places
 * the window and subscribes to kernel, account, language and window events, which Closed undoes;
 * the public constructors then add one tab, adopt a moved tab or restore a saved layout. Closing
 * the last tab or the window goes through ClosesNow, which may hide the window or ask first
 * instead, unless CloseForGood ran. Tab, selection, activation and layout changes are reported to
 * App.Current.
 */
using System.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Ralvotor.App.Services;
using Ralvotor.App.Support;
using Ralvotor.App.ViewModels;
using Ralvotor.App.Views;
using Ralvotor.App.Views.Onboarding;
using Ralvotor.App.Views.SignIn;
using Ralvotor.App.Views.WindowShell;
using Ralvotor.Core;
using Ralvotor.Core.Model;
using Ralvotor.Core.Preferences;
using Ralvotor.Core.Shell;
using Windows.System;

namespace Ralvotor.App;

/// <summary>
/// A Ralvotor window: a strip of tabs, each showing one task or a new one, with the task panel
/// over them. Until the tour has been gone through, or while a gateway build waits for its kernel
/// or its sign-in, the window shows that page instead of its tabs.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>Once the owner chose to let tasks finish in the background, later closes hide without asking.</summary>
    private static bool closesToBackground;

    /// <summary>
    /// The window's content: row 0 holds the error bar, row 1 the tabs or the other page, and the
    /// history panel spans both. Keyboard accelerators, the tint and Announce's automation peer all
    /// hang on this grid.
    /// </summary>
    private readonly Grid root = new();
    private readonly TabView tabs;
    /// <summary>
    /// Footer of the tab strip; UpdatePage makes it the title bar while tabs are shown, so the
    /// empty strip beside the tabs drags the window.
    /// </summary>
    private readonly Grid dragArea = new() { Background = new SolidColorBrush(Colors.Transparent) };
    /// <summary>
    /// The 32-pixel strip that serves as the title bar while the tour, sign-in or starting page is
    /// shown.
    /// </summary>
    private readonly Grid otherTitle = new() { Height = 32, Background = new SolidColorBrush(Colors.Transparent) };
    /// <summary>
    /// Holds the tour, sign-in or starting view; set to null while the tabs are shown.
    /// </summary>
    private readonly ContentControl other = new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch,
    };
    /// <summary>
    /// Two rows: otherTitle sized to its content, then other taking the remaining height.
    /// </summary>
    private readonly Grid otherPage = new();
    private readonly HistoryPanel history = new();
    /// <summary>
    /// Opened while the kernel has given up, titled with its problem; its button asks the kernel to
    /// retry.
    /// </summary>
    private readonly InfoBar problem;
    /// <summary>
    /// The page UpdatePage last set up; comparing against it lets repeated kernel or language
    /// changes leave the current page, and a running tour, in place.
    /// </summary>
    private WindowPage? shownPage;
    /// <summary>
    /// Bounds while neither maximized nor minimized, kept by Move and WindowChanged; Frame stays
    /// null until one of them has run.
    /// </summary>
    private PixelRect? normalBounds;
    /// <summary>
    /// Set only by CloseForGood, so WindowClosing lets the close through without asking or hiding.
    /// </summary>
    private bool closingForGood;
    /// <summary>
    /// Makes WindowShown reach App.Current on the first activation only.
    /// </summary>
    private bool shownOnce;

    /// <summary>
    /// A window with one tab on the given task, or on a new task for null, cascaded from the window
    /// given.
    /// </summary>
    public MainWindow(TaskItem? task, MainWindow? from) : this(from) => AddTab(task);

    /// <summary>
    /// A window for a tab that left another window, taking over its TabState as it is.
    /// </summary>
    public MainWindow(TabState moved, MainWindow from) : this(from) => Adopt(moved);

    /// <summary>
    /// Placed by the saved front frame or centred, since there is no window to cascade from;
    /// Restore then puts in the saved tabs.
    /// </summary>
    public MainWindow(WindowToOpen restored) : this((MainWindow?)null) => Restore(restored);

    private MainWindow(MainWindow? from)
    {
        // With dragArea as the strip's footer, the space right of the tabs becomes the drag region
        // once SetTitleBar is given it.
        tabs = new TabView
        {
            IsAddTabButtonVisible = true,
            TabWidthMode = TabViewWidthMode.Equal,
            CloseButtonOverlayMode = TabViewCloseButtonOverlayMode.OnPointerOver,
            TabStripFooter = dragArea,
        };
        AutomationProperties.SetAutomationId(tabs, "Tabs");
        tabs.AddTabButtonClick += (_, _) => AddTab(null);
        // The tab's × goes through CloseTab, so closing the last tab hides, asks or closes just as
        // the window's own close does.
        tabs.TabCloseRequested += (_, args) => CloseTab(StateOf(args.Tab));
        tabs.SelectionChanged += (_, _) => SelectionChanged();

        var retry = new Button();
        Tr.Set(retry, "重试", "Try again");
        retry.Click += (_, _) => App.Kernel!.Retry();
        problem = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = false, ActionButton = retry };
        AutomationProperties.SetAutomationId(problem, "KernelProblem");

        otherPage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        otherPage.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(other, 1);
        otherPage.Children.Add(otherTitle);
        otherPage.Children.Add(other);

        // The error bar is added without a row, so it sits in row 0; history goes last so it is
        // drawn above the tabs.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(tabs, 1);
        Grid.SetRow(otherPage, 1);
        Grid.SetRowSpan(history, 2);
        root.Children.Add(problem);
        root.Children.Add(tabs);
        root.Children.Add(otherPage);
        root.Children.Add(history);
        UiLanguage.Tag(root);
        // A named panel has an automation peer, which Announce speaks through.
        AutomationProperties.SetName(root, "Ralvotor");
        TextSize.SetOffset(root, 0);
        Shortcuts();
        Content = root;

        // With the content drawn under the title bar, SetTitleBar in UpdatePage decides which
        // element drags the window.
        ExtendsContentIntoTitleBar = true;
        SystemBackdrop = new MicaBackdrop();
        WindowChrome.Dress(AppWindow);
        RalvotorLook.Follow(this, null, ApplyTint);
        // Runs before AppWindow.Changed is subscribed, which is why Move records normalBounds
        // itself.
        Place(from);

        var kernel = App.Kernel!;
        kernel.PropertyChanged += KernelChanged;
        kernel.Mirror.Account.PropertyChanged += AccountChanged;
        Loc.Changed += LanguageChanged;
        Activated += WindowActivated;
        AppWindow.Changed += WindowChanged;
        AppWindow.Closing += WindowClosing;
        // The kernel, its account and Loc outlive the window, so their handlers come off here; the
        // history panel and every tab page left are closed, over a copy of the list.
        Closed += (_, _) =>
        {
            kernel.PropertyChanged -= KernelChanged;
            kernel.Mirror.Account.PropertyChanged -= AccountChanged;
            Loc.Changed -= LanguageChanged;
            history.Close();
            foreach (var item in Items.ToList()) Page(item).Close();
        };
        UpdatePage();
        UpdateTitle();
    }

    /// <summary>Raised once a restored window has its tabs and its frame.</summary>
    public event Action? Settled;

    /// <summary>
    /// A new list each call, so callers can close tabs while going through it.
    /// </summary>
    public IReadOnlyList<TabState> TabStates => [.. Items.Select(StateOf)];

    /// <summary>The tasks this window's tabs show.</summary>
    public IEnumerable<TaskItem> ShownTasks => TabStates.Select(tab => tab.SelectedTask).OfType<TaskItem>();

    public int SelectedIndex => tabs.SelectedIndex;

    /// <summary>Where the window is, for the saved layout: its bounds when not maximized.</summary>
    public SavedFrame? Frame => normalBounds is { } bounds ? new SavedFrame(bounds, IsMaximized) : null;

    /// <summary>One tab, which would lose nothing by being replaced.</summary>
    public bool IsBlank => Items.Count == 1 && Page(Items[0]).IsBlank;

    public bool IsActiveWindow { get; private set; }

    /// <summary>Hidden because it was closed while tasks go on.</summary>
    public bool IsHiddenForBackground { get; private set; }

    public nint Handle => Win32Interop.GetWindowFromWindowId(AppWindow.Id);

    /// <summary>
    /// A fresh snapshot of the tab items, safe to iterate while tabs are added or removed.
    /// </summary>
    private List<TabViewItem> Items => [.. tabs.TabItems.OfType<TabViewItem>()];

    private bool IsMaximized => AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Maximized };

    /// <summary>
    /// Adopt sets every item's Content to a TaskPage, which this cast relies on.
    /// </summary>
    private static TaskPage Page(TabViewItem item) => (TaskPage)item.Content;

    private static TabState StateOf(TabViewItem item) => Page(item).State;

    /// <summary>
    /// Null when the state belongs to no tab here, for instance after it was closed or moved away.
    /// </summary>
    private TabViewItem? ItemOf(TabState tab) => Items.FirstOrDefault(item => ReferenceEquals(StateOf(item), tab));

    // ----- tabs -------------------------------------------------------------

    /// <summary>A new tab on a task (a new task for null), selected.</summary>
    public void AddTab(TaskItem? task) => Adopt(new TabState(App.Kernel!, task));

    /// <summary>
    /// Wraps a TabState in a page and a tab item with its context menu, keeps the header, spoken
    /// name and, for the selected tab, the window title in step with the state, then adds and
    /// selects the tab. The state handler is taken off when the page closes.
    /// </summary>
    private void Adopt(TabState state)
    {
        var page = new TaskPage(state);
        var item = new TabViewItem { Content = page, ContextFlyout = TaskMenu.ForTab(state, this) };
        void Header(object? sender, PropertyChangedEventArgs args)
        {
            item.Header = state.Header;
            AutomationProperties.SetName(item, state.SpokenName);
            if (ReferenceEquals(tabs.SelectedItem, item)) UpdateTitle();
        }
        state.PropertyChanged += Header;
        page.Closing += () => state.PropertyChanged -= Header;
        // A first call with no property name fills the header and name before the item is shown.
        Header(null, new PropertyChangedEventArgs(null));
        tabs.TabItems.Add(item);
        // Selecting raises SelectionChanged, which updates the title and focuses the page's input.
        tabs.SelectedItem = item;
        App.Current.NoteTabsChanged();
    }

    public void Select(TabState tab)
    {
        if (ItemOf(tab) is { } item) tabs.SelectedItem = item;
    }

    /// <summary>Closes a tab; the last one closes the window, or hides it or asks first as its × does.</summary>
    public void CloseTab(TabState tab)
    {
        // On the last tab ClosesNow may hide the window or ask instead; then it returns false and
        // the tab stays.
        if (ItemOf(tab) is not { } item) return;
        if (tabs.TabItems.Count == 1 && !ClosesNow()) return;
        // Reported while the tab still holds its task, before the item is removed and its page
        // closed.
        App.Current.NoteTabClosed(tab.SelectedTask);
        tabs.TabItems.Remove(item);
        Page(item).Close();
        // Removing the last tab closes the window here, without another ClosesNow.
        if (tabs.TabItems.Count == 0) Close();
        else App.Current.NoteTabsChanged();
    }

    public void CloseOtherTabs(TabState tab)
    {
        foreach (var other in TabStates.Where(each => !ReferenceEquals(each, tab))) CloseTab(other);
    }

    public void CloseTabsToTheRight(TabState tab)
    {
        // For tabs A, B, C, D and tab B, SkipWhile stops at B and Skip(1) leaves C and D; a tab
        // not in this window leaves none.
        foreach (var other in TabStates.SkipWhile(each => !ReferenceEquals(each, tab)).Skip(1)) CloseTab(other);
    }

    public bool HasTabsToTheRight(TabState tab) => TabStates.SkipWhile(each => !ReferenceEquals(each, tab)).Skip(1).Any();

    /// <summary>The tab leaves this window for a new one of its own.</summary>
    public void MoveToNewWindow(TabState tab)
    {
        // Release rather than Close, since the same TabState goes on in the new window; the move
        // never passes through ClosesNow.
        if (ItemOf(tab) is not { } item) return;
        tabs.TabItems.Remove(item);
        Page(item).Release();
        App.Current.OpenWindow(tab, this);
        if (tabs.TabItems.Count == 0) Close();
        else App.Current.NoteTabsChanged();
    }

    public void ShowHistory(TabState from) => history.Open(this, from);

    /// <summary>The tab shows a new task again.</summary>
    public void ShowNewTask(TabState tab)
    {
        tab.SelectedTask = null;
        tab.ResetDraft();
        Select(tab);
    }

    /// <summary>Puts the saved window's tabs, selection and frame in place of what this window shows.</summary>
    public void Restore(WindowToOpen restored)
    {
        // The tabs there before are remembered, the restored ones added, and only then the old
        // ones removed, so the window is never without a tab. With Selected 3 and two restored
        // tabs the index is skipped and the last added tab stays selected.
        var blank = Items;
        foreach (var task in restored.Tabs) AddTab(task);
        foreach (var item in blank)
        {
            tabs.TabItems.Remove(item);
            Page(item).Close();
        }
        if (restored.Selected < tabs.TabItems.Count) tabs.SelectedIndex = restored.Selected;
        if (restored.Frame is { } frame) PlaceAt(frame);
        App.Current.NoteTabsChanged();
        // Queued, so Settled is raised after Restore and the current dispatcher work have
        // finished.
        DispatcherQueue.TryEnqueue(() => Settled?.Invoke());
    }

    private void SelectionChanged()
    {
        UpdateTitle();
        // FocusInput is queued rather than called at once, so it runs after the selection change
        // has been handled.
        if (tabs.SelectedItem is TabViewItem item) DispatcherQueue.TryEnqueue(Page(item).FocusInput);
        App.Current.NoteTabsChanged();
    }

    private void UpdateTitle()
    {
        var tab = tabs.SelectedItem is TabViewItem item ? StateOf(item) : null;
        // With no tab or no task, the title is built from an empty string and false.
        Title = TabKeys.WindowTitle(tab?.SelectedTask?.Title ?? "", tab?.SelectedTask is not null);
    }

    // ----- the page the window shows ------------------------------------------

    /// <summary>Shows the tabs, the tour, the sign-in or the starting page, as <see cref="App.PageNow"/> says.</summary>
    public void UpdatePage()
    {
        var kernel = App.Kernel!;
        problem.Title = kernel.Problem ?? "";
        problem.IsOpen = kernel.HasGivenUp;
        var now = App.PageNow;
        if (now == shownPage) return;
        shownPage = now;
        (other.Content as TourView)?.Stop();
        other.Content = now switch
        {
            WindowPage.Tour => new TourView(),
            WindowPage.SignIn => new SignInView(),
            WindowPage.Starting => Starting(),
            _ => null,
        };
        tabs.Visibility = Ui.Show(now == WindowPage.Tabs);
        otherPage.Visibility = Ui.Show(now != WindowPage.Tabs);
        SetTitleBar(now == WindowPage.Tabs ? dragArea : otherTitle);
        // Coming back to the tabs puts the keyboard in the selected task's input.
        if (now == WindowPage.Tabs && tabs.SelectedItem is TabViewItem item) Page(item).FocusInput();
    }

    private static StackPanel Starting()
    {
        var words = new TextBlock { Foreground = Ui.Brush("DimBrush"), HorizontalAlignment = HorizontalAlignment.Center };
        Tr.Set(words, "Ralvotor 正在启动…", "Ralvotor is starting…");
        var page = new StackPanel
        {
            Spacing = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { new BotFace { Width = 64, Height = 64, Mood = BotMood.Thinking }, words },
        };
        AutomationProperties.SetAutomationId(page, "StartingPage");
        return page;
    }

    /// <summary>
    /// Any kernel property may change the page or the error bar, so no property name is checked.
    /// </summary>
    private void KernelChanged(object? sender, PropertyChangedEventArgs args) => UpdatePage();

    private void AccountChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only a change of signed-in state can move the window to or from the sign-in page.
        if (args.PropertyName == nameof(AccountState.IsSignedIn)) UpdatePage();
    }

    /// <summary>
    /// UpdatePage refreshes the error bar's text even when the page stays the same.
    /// </summary>
    private void LanguageChanged()
    {
        UpdatePage();
        UpdateTitle();
    }

    // ----- the window itself ---------------------------------------------------

    /// <summary>The background colour and opacity chosen for the look on screen.</summary>
    public void ApplyTint()
    {
        // Colour and opacity come from the settings kept for the current look; the screen's own
        // setting then adjusts the opacity, and the tint's alpha is replaced: an opacity of 0.8
        // gives alpha round(204.0) = 204.
        var look = RalvotorLook.Current;
        var tint = Looks.Tint(look, Settings.Get(Looks.BackgroundColorKey(look)), Settings.GetNumber(Looks.BackgroundOpacityKey(look)));
        var opacity = SystemDisplay.Current.Opacity(tint.Opacity);
        var (_, red, green, blue) = tint.Argb;
        root.Background = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)Math.Round(opacity * 255), red, green, blue));
    }

    public void Flash() => ShellNative.FlashTaskbarButton(Handle);

    /// <summary>Says something to a screen reader.</summary>
    public void Announce(string text)
    {
        // Uses the root's existing peer, else creates one; if neither is available nothing is
        // said.
        var peer = FrameworkElementAutomationPeer.FromElement(root) ?? FrameworkElementAutomationPeer.CreatePeerForElement(root);
        peer?.RaiseNotificationEvent(AutomationNotificationKind.Other, AutomationNotificationProcessing.MostRecent, text, "RalvotorTaskEvent");
    }

    /// <summary>Shows the window (restored when minimized or hidden) and puts it in front.</summary>
    public void BringForward()
    {
        // A window hidden for the background is shown again and reported, then restored if
        // minimized, activated and pushed to the front.
        if (IsHiddenForBackground)
        {
            IsHiddenForBackground = false;
            AppWindow.Show();
            App.Current.WindowShown(this);
        }
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter) presenter.Restore();
        Activate();
        ShellNative.SetForegroundWindow(Handle);
    }

    /// <summary>Shows the window minimized, without taking the front (Ralvotor started at sign-in).</summary>
    public void ShowMinimized()
    {
        // The false arguments show the window without activating it.
        if (AppWindow.Presenter is OverlappedPresenter presenter) presenter.Minimize(false);
        else AppWindow.Show(false);
    }

    /// <summary>Closes while quitting: no question, no hiding.</summary>
    public void CloseForGood()
    {
        closingForGood = true;
        Close();
    }

    private void WindowActivated(object sender, WindowActivatedEventArgs args)
    {
        // Both code and pointer activation count as active; only deactivation clears it.
        IsActiveWindow = args.WindowActivationState != WindowActivationState.Deactivated;
        if (!IsActiveWindow) return;
        App.Current.LastActive = this;
        if (shownOnce) return;
        shownOnce = true;
        App.Current.WindowShown(this);
    }

    private void WindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // Bounds are recorded only in the restored state, so a maximized size never overwrites the
        // normal one kept for the saved layout.
        if (!args.DidPositionChange && !args.DidSizeChange && !args.DidPresenterChange) return;
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Restored })
            normalBounds = new PixelRect(AppWindow.Position.X, AppWindow.Position.Y, AppWindow.Size.Width, AppWindow.Size.Height);
        App.Current.NoteLayoutChanged();
    }

    /// <summary>
    /// Cancels the close unless CloseForGood ran or ClosesNow allows it.
    /// </summary>
    private void WindowClosing(AppWindow sender, AppWindowClosingEventArgs args) => args.Cancel = !closingForGood && !ClosesNow();

    /// <summary>Closing while tasks go on hides the window, or asks first, as <see cref="App.OnClose"/> decides; true when it may close now.</summary>
    private bool ClosesNow()
    {
        // Hide hides the window and Ask starts the dialog without waiting for it; both return
        // false so nothing closes now. Any other answer lets it close.
        switch (App.Current.OnClose(this, closesToBackground))
        {
            case CloseAction.Hide:
                Hide();
                return false;
            case CloseAction.Ask:
                AskBeforeClosing();
                return false;
        }
        return true;
    }

    private async void AskBeforeClosing()
    {
        // The question's texts depend on the busy tasks in the kernel's mirror.
        var (title, body, keep, stop, dismiss) = Lifetime.CloseQuestion(TaskList.Busy(App.Kernel!.Mirror.Tasks));
        var ask = RalvotorLook.Dialog(UiLanguage.Tag(new ContentDialog
        {
            XamlRoot = root.XamlRoot, Title = title,
            Content = new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = keep, SecondaryButtonText = stop, CloseButtonText = dismiss,
            DefaultButton = ContentDialogButton.Primary,
        }));
        AutomationProperties.SetAutomationId(ask, "CloseQuestion");
        switch (await ask.ShowAsync())
        {
            case ContentDialogResult.Primary:
                // Static, so from now on every window in this process passes true to OnClose.
                closesToBackground = true;
                Hide();
                break;
            // The dialog's close button matches no case, so the window simply stays.
            case ContentDialogResult.Secondary:
                await App.Current.StopAllAndQuit();
                break;
        }
    }

    private void Hide()
    {
        IsHiddenForBackground = true;
        AppWindow.Hide();
        App.Current.WentToBackground();
    }

    /// <summary>Cascades from the window it was opened from, else goes where the front window was last time, else the middle of the screen.</summary>
    private void Place(MainWindow? from)
    {
        // Offsets and default size are scaled to the display: at scale 1.5 the cascade step is 48
        // pixels and a centred window 1650 by 1140.
        double scale = WindowChrome.Scale(AppWindow);
        // The work area of the source window's display, else this window's, with the primary
        // display as fallback.
        var area = DisplayArea.GetFromWindowId(from?.AppWindow.Id ?? AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        var work = new PixelRect(area.X, area.Y, area.Width, area.Height);
        if (from is not null)
        {
            var at = from.AppWindow;
            Move(WindowFrame.Cascade(new PixelRect(at.Position.X, at.Position.Y, at.Size.Width, at.Size.Height), work, (int)(32 * scale)));
        }
        else if (OpenTabs.FrontFrame(Settings.Get(OpenTabs.SettingKey)) is { } saved) PlaceAt(saved);
        else Move(WindowFrame.Centered(work, (int)(1100 * scale), (int)(760 * scale)));
    }

    private void PlaceAt(SavedFrame frame)
    {
        // Fit is given every display's work area; when it returns null the window stays where it
        // is.
        var areas = DisplayArea.FindAll().Select(display => display.WorkArea).Select(area => new PixelRect(area.X, area.Y, area.Width, area.Height)).ToList();
        if (WindowFrame.Fit(frame.Bounds, areas, WindowChrome.Scale(AppWindow)) is { } fitted) Move(fitted);
        // Maximized after the move, so restoring later returns to the saved bounds.
        if (frame.Maximized && AppWindow.Presenter is OverlappedPresenter presenter) presenter.Maximize();
    }

    private void Move(PixelRect bounds)
    {
        AppWindow.MoveAndResize(new(bounds.X, bounds.Y, bounds.Width, bounds.Height));
        normalBounds = bounds;
    }

    // ----- keys ----------------------------------------------------------------

    private void Shortcuts()
    {
        // Each shortcut marks the key handled and runs on the root grid, so it works wherever
        // focus is in the window.
        void On(VirtualKey key, VirtualKeyModifiers modifiers, Action action)
        {
            var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
            accelerator.Invoked += (_, args) => { args.Handled = true; action(); };
            root.KeyboardAccelerators.Add(accelerator);
        }
        // Despite its name, shift means Ctrl+Shift.
        const VirtualKeyModifiers ctrl = VirtualKeyModifiers.Control, shift = VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift;
        On(VirtualKey.T, ctrl, () => AddTab(null));
        On(VirtualKey.N, ctrl, () => App.Current.OpenWindow((TaskItem?)null, this));
        On(VirtualKey.W, ctrl, () => { if (Selected() is { } tab) CloseTab(tab); });
        On(VirtualKey.T, shift, () => App.Current.ReopenClosedTab(this));
        On(VirtualKey.K, ctrl, () => { if (Selected() is { } tab) ShowHistory(tab); });
        On(VirtualKey.Tab, ctrl, () => Step(1));
        On(VirtualKey.Tab, shift, () => Step(-1));
        On((VirtualKey)188, ctrl, () => App.Current.OpenSettings());   // Ctrl+,
        for (var digit = 1; digit <= 9; digit++)
        {
            // The for loop has one variable for all passes, so each lambda captures its own copy
            // of the digit.
            var which = digit;
            // Number0 plus 1 to 9 gives the keys 1 to 9; TabKeys.TabFor turns the digit and tab
            // count into an index, or null to do nothing.
            On(VirtualKey.Number0 + digit, ctrl, () => { if (TabKeys.TabFor(which, tabs.TabItems.Count) is { } index) tabs.SelectedIndex = index; });
        }
        On((VirtualKey)187, ctrl, () => Size(1));    // Ctrl+=
        On((VirtualKey)189, ctrl, () => Size(-1));   // Ctrl+-
        On(VirtualKey.Number0, ctrl, () => Size(0));
        // Hidden keeps the shortcuts out of tooltips.
        root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;

        TabState? Selected() => tabs.SelectedItem is TabViewItem item ? StateOf(item) : null;
        void Step(int by)
        {
            // Skipped with no tabs; TaskList.Move picks the index one step forward or back.
            if (tabs.TabItems.Count > 0) tabs.SelectedIndex = TaskList.Move(tabs.SelectedIndex, by, tabs.TabItems.Count);
        }
        // Writes the new size to the fontSize setting; TabKeys.TextSize gets the current size, the
        // step and the range and default to work from.
        static void Size(int step) => Settings.Set("fontSize",
            TabKeys.TextSize(TextSize.Chosen, step, TextSize.Smallest, TextSize.Largest, TextSize.Default));
    }
}
