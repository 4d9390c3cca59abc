/*
 * Runs the settings window as a single static instance. Open creates it on first use, selects a
 * tab and activates it. The Closed handler clears the static field, so the next Open builds a
 * fresh window. Choosing a tab runs ShowPage, which creates each page once, caches it by tag, puts
 * it into the NavigationView and calls Shown. Activation and re-selecting the current tab call
 * Shown again. lastPage is static, so a reopened window returns to the last tab whenever Open gets
 * no valid tag.
 */
using System.Linq;
using Ralvotor.Core;
using Ralvotor.Core.Preferences;
using Ralvotor.App.Services;
using Ralvotor.App.Support;
using Ralvotor.App.Views.WindowShell;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Ralvotor.App.Views.Preferences;

/// <summary>设置窗：左侧一列标签，右边是对应的页。
/// 窗口是单例：重复打开只是置前并切到那一栏，不会叠出一摞同样的窗口。</summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// Cleared in Closed only if it still refers to the window being closed.
    /// </summary>
    static SettingsWindow shown;
    /// <summary>
    /// Survives window closes. It always holds a tag from Tabs, because it starts at "general" and
    /// ShowPage sets it only from tab tags.
    /// </summary>
    static string lastPage = "general";

    /// <summary>
    /// The order here is the order of the side menu. The phone entry is spread in only when
    /// App.OffersPhone is true at type initialization.
    /// </summary>
    static readonly (string tag, string glyph, string zh, string en)[] Tabs =
    [
        ("general", "\uE713", "通用", "General"),
        ("skills", "\uEA86", "技能", "Skills"),
        .. App.OffersPhone ? new[] { ("phone", "\uE8EA", "手机", "Phone") } : System.Array.Empty<(string, string, string, string)>(),
        ("account", "\uE77B", "账号", "Account"),
        ("usage", "\uE9D2", "用量", "Usage"),
        ("prices", "\uE8EC", "价格", "Prices"),
        ("about", "\uE946", "关于", "About"),
    ];

    readonly NavigationView tabs;
    /// <summary>
    /// Pages are created lazily and kept for the life of this window, so switching tabs keeps their
    /// state. A new window starts with an empty cache.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<string, SettingsPage> pages = new();
    readonly TextBlock titleText;
    readonly TextBlock pageTitle;

    SettingsWindow()
    {
        pageTitle = new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("FgBrush"),
            Margin = new Thickness(0, 4, 0, 4),
        };
        TextSize.SetOffset(pageTitle, 13);
        AutomationProperties.SetAutomationId(pageTitle, "SettingsPageTitle");
        AutomationProperties.SetHeadingLevel(pageTitle, AutomationHeadingLevel.Level1);
        // With selection not following focus, arrowing through the tabs moves focus only, and a
        // page is built only when a tab is invoked.
        tabs = new NavigationView
        {
            PaneDisplayMode = NavigationViewPaneDisplayMode.Left,
            IsPaneToggleButtonVisible = false,
            IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed,
            IsSettingsVisible = false,
            SelectionFollowsFocus = NavigationViewSelectionFollowsFocus.Disabled,
            OpenPaneLength = 220,
            Header = pageTitle,
            AlwaysShowHeader = true,
        };
        AutomationProperties.SetAutomationId(tabs, "SettingsTabs");
        // NavigationView 外壳（左栏、内容区）的底一律透明，露出根 Grid 的底色。
        foreach (var key in new[] { "NavigationViewContentBackground", "NavigationViewContentGridBorderBrush",
            "NavigationViewTopPaneBackground", "NavigationViewDefaultPaneBackground", "NavigationViewExpandedPaneBackground" })
            tabs.Resources[key] = new SolidColorBrush(Colors.Transparent);
        tabs.Resources["NavigationViewHeaderMargin"] = new Thickness(26, 24, 24, 4);
        foreach (var (tag, glyph, zh, en) in Tabs)
        {
            var item = new NavigationViewItem { Tag = tag, Icon = new FontIcon { Glyph = glyph } };
            Tr.Set(item, zh, en, "Content");
            TextSize.SetOffset(item, 0);
            AutomationProperties.SetAutomationId(item, $"SettingsTab-{tag}");
            tabs.MenuItems.Add(item);
        }
        // Focus is queued on the dispatcher so it runs after the Loaded handling, giving keyboard
        // focus to the tab selected by then.
        tabs.Loaded += (_, _) => DispatcherQueue.TryEnqueue(() => (tabs.SelectedItem as Control)?.Focus(FocusState.Programmatic));
        tabs.SelectionChanged += (_, args) =>
        {
            if (args.SelectedItem is NavigationViewItem { Tag: string page }) ShowPage(page);
        };
        titleText = new TextBlock
        {
            Foreground = Ui.Brush("DimBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0),
        };
        TextSize.SetOffset(titleText, -2);
        // A transparent background makes the whole 32-pixel strip hit-testable, and SetTitleBar
        // later uses it as the drag region.
        var titleBar = new Grid { Height = 32, Background = new SolidColorBrush(Colors.Transparent), Children = { titleText } };
        var root = new Grid
        {
            // 两栏共底：内容区透明之后，底色由这里统一铺。
            Background = Ui.Brush("WindowBrush"),
            RequestedTheme = RalvotorLook.ThemeFor(RalvotorLook.Current),
        };
        UiLanguage.Tag(root);
        // Row 0 is the custom title bar at its own height, and row 1 gives the rest to the
        // NavigationView.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(tabs, 1);
        root.Children.Add(titleBar);
        root.Children.Add(tabs);
        TextSize.SetOffset(root, 0);
        // 宽度过窄时把侧栏收成图标。
        root.SizeChanged += (_, args) =>
            tabs.PaneDisplayMode = SettingsLayout.Compact(args.NewSize.Width)
                ? NavigationViewPaneDisplayMode.LeftCompact : NavigationViewPaneDisplayMode.Left;
        // Ctrl+W 关掉设置窗。
        var keyboard = new KeyboardAccelerator { Key = VirtualKey.W, Modifiers = VirtualKeyModifiers.Control };
        // Marking the event handled stops the key from also reaching the focused control.
        keyboard.Invoked += (_, args) => { args.Handled = true; Close(); };
        root.KeyboardAccelerators.Add(keyboard);
        root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        Content = root;
        SetTitle();
        // Loc.Changed is static, so both handlers are removed in Closed, or the closed window
        // would stay referenced.
        Loc.Changed += SetTitle;
        Loc.Changed += SetPageTitle;
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(titleBar);
        WindowChrome.Dress(AppWindow);
        RalvotorLook.Follow(this, null);
        Place();
        AppPreferences.Track(this);
        // Any activation other than deactivation refreshes display data and calls Shown on the
        // current page again. For PricesPage, that re-reads Wanted and refreshes the account.
        Activated += (_, args) =>
        {
            if (args.WindowActivationState != WindowActivationState.Deactivated)
            {
                SystemDisplay.Refresh();
                SelectedPage?.Shown();
            }
        };
        Closed += (_, _) =>
        {
            InfoTip.Close();
            Loc.Changed -= SetTitle;
            Loc.Changed -= SetPageTitle;
            if (ReferenceEquals(shown, this)) shown = null;
        };
    }

    /// <summary>
    /// Null when nothing is selected or the selected tab's page has not been created yet.
    /// </summary>
    SettingsPage SelectedPage => tabs.SelectedItem is NavigationViewItem { Tag: string page } && pages.TryGetValue(page, out var current) ? current : null;

    /// <summary>打开设置窗并切到某一栏；窗已开着就只是置前。<paramref name="page"/> 用 Tabs 里的 tag；
    /// <paramref name="anchor"/> 是页内的目标："topUp" 让账号页落到充值上，价格页把它当作要比较的计量方式。</summary>
    public static void Open(string page, string anchor)
    {
        var window = shown ?? (shown = new SettingsWindow());
        // An unknown or null tag falls back to lastPage. For example, Open("phone", null) with
        // App.OffersPhone false finds no "phone" in Tabs and reopens the last tab.
        string target = page is not null && System.Linq.Enumerable.Any(Tabs, tab => tab.tag == page) ? page : lastPage;
        // Set whatever the target tab is.
        if (anchor == "topUp") AccountPage.WantsTopUp = true;
        // Set before Select, because Select ends in a Shown call that consumes Wanted.
        if (target == "prices" && anchor is not null) PricesPage.Wanted = anchor;
        window.Select(target);
        window.Activate();
        // Activate alone does not restore a minimized window, so Restore is called after it.
        if (window.AppWindow.Presenter is OverlappedPresenter overlapped && overlapped.State == OverlappedPresenterState.Minimized)
            overlapped.Restore();
    }

    public static void CloseIfOpen() => shown?.Close();

    /// <summary>
    /// Sizes are logical pixels scaled by the display factor. At a factor of 1.5, the 880×680
    /// request becomes 1320×1020 and the minimum becomes 840×690.
    /// </summary>
    void Place()
    {
        // 窗落在主窗所在的屏上；主窗不可见时落在主屏。
        AppWindow anchor = App.Current.LastActive is { } main && main.AppWindow.IsVisible ? main.AppWindow : null;
        var area = DisplayArea.GetFromWindowId(anchor?.Id ?? AppWindow.Id,
            anchor is null ? DisplayAreaFallback.Primary : DisplayAreaFallback.Nearest);
        // The scale comes from the main window when it is the anchor, so sizing matches the screen
        // the window lands on.
        double factor = anchor is null ? WindowChrome.Scale(AppWindow) : WindowChrome.Scale(anchor);
        var wa = area.WorkArea;
        var bounds = SettingsLayout.Place(
            anchor is null ? null : new ScreenBox(anchor.Position.X, anchor.Position.Y, anchor.Size.Width, anchor.Size.Height),
            new ScreenBox(wa.X, wa.Y, wa.Width, wa.Height), (int)(880 * factor), (int)(680 * factor));
        AppWindow.MoveAndResize(new(bounds.X, bounds.Y, bounds.Width, bounds.Height));
        if (AppWindow.Presenter is OverlappedPresenter overlapped)
        {
            overlapped.PreferredMinimumWidth = (int)(560 * factor);
            overlapped.PreferredMinimumHeight = (int)(460 * factor);
        }
    }

    void Select(string page)
    {
        // First finds a match because Open only passes tags present in Tabs.
        var item = tabs.MenuItems.OfType<NavigationViewItem>().First(item => (string)item.Tag == page);
        // 已经在这一栏上时不会再触发选择变化，直接让这一页重新 Shown。
        if (ReferenceEquals(tabs.SelectedItem, item)) { pages.GetValueOrDefault(page)?.Shown(); return; }
        // Setting SelectedItem raises SelectionChanged, which runs ShowPage.
        tabs.SelectedItem = item;
    }

    void ShowPage(string page)
    {
        // Set first so that SetPageTitle below reads the new tag.
        lastPage = page;
        if (!pages.TryGetValue(page, out var container))
        {
            // "general" and any other tag not listed fall to GeneralPage, which is the only page
            // given this window.
            container = page switch
            {
                "skills" => new SkillsPage(),
                "phone" => new PhonePage(),
                "account" => new AccountPage(),
                "usage" => new UsagePage(),
                "prices" => new PricesPage(),
                "about" => new AboutPage(),
                _ => new GeneralPage(this),
            };
            pages[page] = container;
        }
        // Any open tip is closed before the content swaps, so a tip from the previous page does
        // not stay on screen.
        InfoTip.Close();
        tabs.Content = container;
        SetPageTitle();
        container.Shown();
    }

    /// <summary>侧栏标签就是这一页的标题；跟着语言切。</summary>
    void SetPageTitle()
    {
        // An unmatched tag yields a default tuple with a null tag, and the title is then left
        // unchanged.
        var tab = Tabs.FirstOrDefault(tab => tab.tag == lastPage);
        if (tab.tag is not null) pageTitle.Text = Loc.L(tab.zh, tab.en);
    }

    void SetTitle()
    {
        Title = Loc.L("Ralvotor 设置", "Ralvotor Settings");
        // The content extends into the title bar, so the caption is mirrored into titleText to be
        // visible.
        titleText.Text = Title;
    }
}
