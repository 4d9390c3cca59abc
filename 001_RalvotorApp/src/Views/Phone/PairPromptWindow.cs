/*
 * Shows an always-on-top dialog window that asks whether a waiting phone may connect, with the
 * phone's name and its pairing number. The constructor builds a three-row layout (a drag strip,
 * the text and number, then the buttons) and wires up language changes, activation, closing and a
 * 100 ms timer. Allow starts disabled, and OpenGate enables it only when the gate reports open;
 * the gate is re-checked on each activation and each tick. The Deny button, some keys and closing
 * the window all lead to Choose(false), and Choose reports through the decide callback at most
 * once. Callers use Present or BringForward to show the window and CloseQuietly to dismiss it
 * without a second answer.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Ralvotor.App.Services;
using Ralvotor.App.Support;
using Ralvotor.App.Views.WindowShell;
using Ralvotor.Core;
using Ralvotor.Core.Preferences;
using Ralvotor.Core.Remote;
using Windows.Graphics;
using Windows.System;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace Ralvotor.App.Views.Phone;

/// <summary>有手机要连进来时，问用户是否允许的一张小问答页，显示手机名字和配对数字。</summary>
internal sealed class PairPromptWindow : Window
{
    /// <summary>
    /// Unscaled width. Place multiplies it by the window scale, so a scale of 1.5 gives a window
    /// 660 pixels wide.
    /// </summary>
    private const double PromptWidth = 440;

    private readonly WaitingPhone phone;
    /// <summary>
    /// Receives the answer, called at most once from Choose.
    /// </summary>
    private readonly Action<bool> decide;
    private readonly AllowGate gate;
    /// <summary>
    /// Passed to PairPromptRules.Offset so this window is staggered from the others.
    /// </summary>
    private readonly int others;
    /// <summary>
    /// Captured at construction rather than in Present, so the gate's timing starts from when the
    /// window was created.
    /// </summary>
    private readonly DateTimeOffset shownAt = DateTimeOffset.Now;

    private readonly Grid root;
    private readonly Button allowButton;
    private readonly Button denyButton;
    private readonly TextBlock title, body, code, caution;
    /// <summary>
    /// Started in the constructor and stopped by Choose or the Closed event.
    /// </summary>
    private readonly DispatcherQueueTimerHolder ticking;

    /// <summary>这张页面最近一次被激活的时刻；不在前台时为空。</summary>
    private DateTimeOffset? activeSince;
    /// <summary>答过或被一并收走后都不再认账，免得关闭事件回头改一次主意。</summary>
    private bool decided;
    /// <summary>答了以后这张页面只是走了，不算另一次拒绝。</summary>
    private bool closingQuietly;
    /// <summary>
    /// Set only by the Closed event, so CloseQuietly never calls Close on a window that is already
    /// closed.
    /// </summary>
    private bool closed;

    public PairPromptWindow(WaitingPhone phone, Action<bool> decide, AllowGate gate, int others)
    {
        this.phone = phone;
        this.decide = decide;
        this.gate = gate;
        this.others = others;

        title = new TextBlock { FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Ui.Brush("FgBrush") };
        TextSize.SetOffset(title, 3);
        AutomationProperties.SetAutomationId(title, "PairTitle");
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);

        body = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Ui.Brush("FgBrush") };
        TextSize.SetOffset(body, 0);

        var steady = new FontIcon { Glyph = "\uE8EA", Foreground = Ui.Brush("BlueBrush"),
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) };
        TextSize.SetOffset(steady, 15);
        AutomationProperties.SetAccessibilityView(steady, AccessibilityView.Raw);

        var words = new StackPanel { Spacing = 6, Children = { title, body } };
        var head = new Grid { ColumnSpacing = 14 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(words, 1);
        head.Children.Add(steady);
        head.Children.Add(words);

        code = new TextBlock { Text = RemoteControl.Spaced(phone.Code),
            FontFamily = (FontFamily)Application.Current.Resources["MonoFont"],
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Ui.Brush("FgBrush"), IsTextSelectionEnabled = false };
        TextSize.SetOffset(code, 31);
        AutomationProperties.SetAutomationId(code, "PairCode");
        var codeBox = new Border { Background = Ui.Brush("SelectionBrush"), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(0, 6, 0, 8), Child = code };

        caution = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Ui.Brush("DimBrush") };
        TextSize.SetOffset(caution, 0);
        AutomationProperties.SetAutomationId(caution, "PairCaution");

        var middle = new StackPanel { Spacing = 16, Padding = new Thickness(24, 8, 24, 24),
            Children = { head, codeBox, caution } };

        // Starts disabled so the phone cannot be allowed before the gate opens; only OpenGate
        // changes this.
        allowButton = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, IsEnabled = false };
        TextSize.SetOffset(allowButton, 0);
        AutomationProperties.SetAutomationId(allowButton, "PairAllow");
        // Choose re-checks IsEnabled, so a click that slips through while the button is disabled
        // still does nothing.
        allowButton.Click += (_, _) => Choose(true);

        denyButton = new Button { HorizontalAlignment = HorizontalAlignment.Stretch,
            Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        TextSize.SetOffset(denyButton, 0);
        AutomationProperties.SetAutomationId(denyButton, "PairDeny");
        denyButton.Click += (_, _) => Choose(false);

        var buttons = new Grid { ColumnSpacing = 8, Padding = new Thickness(24), Background = Ui.Brush("PanelBrush") };
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(denyButton, 1);
        buttons.Children.Add(allowButton);
        buttons.Children.Add(denyButton);

        // 标题栏只留一个名字，要拉动就拉它。
        var name = new TextBlock { Text = "Ralvotor", Foreground = Ui.Brush("DimBrush"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        TextSize.SetOffset(name, -2);
        var drag = new Grid { Height = 32, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            Children = { name } };

        root = new Grid { Background = Ui.Brush("WindowBrush"),
            RequestedTheme = RalvotorLook.ThemeFor(RalvotorLook.Current) };
        UiLanguage.Tag(root);
        TextSize.SetOffset(root, 0);
        AutomationProperties.SetAutomationId(root, "PairPrompt");
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(middle, 1);
        Grid.SetRow(buttons, 2);
        root.Children.Add(drag);
        root.Children.Add(middle);
        root.Children.Add(buttons);
        // PreviewKeyDown tunnels down, so the page sees Enter, Escape and Space before the focused
        // button does.
        root.PreviewKeyDown += KeyPressed;
        root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        Content = root;

        SetWords();
        // Removed again in the Closed handler, so a closed window stops reacting to language
        // changes.
        Loc.Changed += SetWords;

        ExtendsContentIntoTitleBar = true;
        // The 32-pixel drag strip stands in for the system title bar.
        SetTitleBar(drag);
        WindowChrome.Dress(AppWindow);
        RalvotorLook.Follow(this, null, null);

        var presenter = OverlappedPresenter.CreateForDialog();
        presenter.IsAlwaysOnTop = true;
        AppWindow.SetPresenter(presenter);
        // A close that CloseQuietly did not start counts as a refusal; if an answer was already
        // given, Choose ignores it.
        AppWindow.Closing += (_, _) =>
        {
            if (!closingQuietly) Choose(false);
        };
        Activated += (_, args) =>
        {
            // Each activation restarts the time in front, and deactivation clears it, so the gate
            // sees only the current stretch in front.
            activeSince = args.WindowActivationState == WindowActivationState.Deactivated ? null : DateTimeOffset.Now;
            OpenGate();
            // While Allow is still locked, keyboard focus goes to Deny. The XamlRoot check skips
            // this before the content is in a live tree.
            if (activeSince != null && !allowButton.IsEnabled && root.XamlRoot != null)
                denyButton.Focus(FocusState.Programmatic);
        };
        // Waits for Loaded so that the Measure call in ContentHeight sees the real content.
        root.Loaded += (_, _) => Place();
        // Polls the gate every 100 ms, so Allow unlocks even when no activation event occurs.
        ticking = new DispatcherQueueTimerHolder(DispatcherQueue, TimeSpan.FromMilliseconds(100), OpenGate);
        Closed += (_, _) =>
        {
            closed = true;
            ticking.Stop();
            Loc.Changed -= SetWords;
        };
    }

    /// <summary>等待允许的这部手机的标识。</summary>
    public string PhoneId => phone.Id;

    /// <summary>按界面语言给这张问答页确认用的字。</summary>
    private void SetWords()
    {
        // Rebuilds every visible string and automation name; runs once here and again on every
        // language change.
        title.Text = Loc.L($"「{phone.Name}」想连接这台电脑", $"\"{phone.Name}\" wants to connect to this PC");
        body.Text = Loc.L("允许后，这部手机可以在这台电脑上运行任务，看到任务里的对话和文件。",
            "Once allowed, this phone can run tasks on this PC and see their conversations and files.");
        // Screen readers get the spoken form of the code instead of the spaced display text.
        AutomationProperties.SetName(code, Loc.L("配对数字 " + RemoteControl.Spoken(phone.Code),
            "Pairing number " + RemoteControl.Spoken(phone.Code)));
        caution.Text = Loc.L("只有你正在用自己的手机连接，而且手机上显示的数字和这里一样时，才允许。",
            "Allow only if you are connecting your own phone right now and it shows the same number.");
        allowButton.Content = Loc.L("允许", "Allow");
        AutomationProperties.SetName(allowButton, Loc.L($"允许「{phone.Name}」", $"Allow \"{phone.Name}\""));
        denyButton.Content = Loc.L("不允许", "Don't allow");
        AutomationProperties.SetName(denyButton, Loc.L($"不允许「{phone.Name}」", $"Don't allow \"{phone.Name}\""));
        Title = Loc.L($"「{phone.Name}」想连接 - Ralvotor", $"\"{phone.Name}\" wants to connect - Ralvotor");
    }

    internal bool CanAllow => allowButton.IsEnabled;

    /// <summary>
    /// Places the window first so it appears at its final spot. When Ralvotor is not in front, the
    /// window is shown without activation and the taskbar button flashes, so the prompt does not
    /// take the keyboard.
    /// </summary>
    public void Present(bool ralvotorInFront)
    {
        Place();
        if (ralvotorInFront) Activate();
        else
        {
            AppWindow.Show(activateWindow: false);
            Flash();
        }
        Log.Write($"phone: asked whether {phone.Id} may control this computer ({(ralvotorInFront ? "in front" : "without taking the keyboard")})");
    }

    public void BringForward()
    {
        // A minimized prompt is restored before it is activated.
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            presenter.Restore();
        Activate();
        Flash();
    }

    /// <summary>
    /// Both flags are set before Close, so the Closing handler skips Choose(false) and decide is
    /// not called again. Repeated calls do nothing.
    /// </summary>
    public void CloseQuietly()
    {
        closingQuietly = true;
        decided = true;
        if (!closed) Close();
    }

    public bool IsClosed => closed;

    private void Flash() => ShellNative.FlashTaskbarButton(Microsoft.UI.Win32Interop.GetWindowFromWindowId(AppWindow.Id));

    private void Choose(bool allowed)
    {
        // Ignores every answer after the first one, and ignores Allow while the button is locked.
        if (decided || (allowed && !allowButton.IsEnabled)) return;
        // Set before decide runs, so any Choose reached during the callback (for example from a
        // Closing event) returns at once.
        decided = true;
        // Stopping the timer keeps OpenGate from toggling Allow after the answer.
        ticking.Stop();
        Log.Write($"phone: {(allowed ? "allowed" : "did not allow")} {phone.Id} on the prompt");
        decide(allowed);
    }

    /// <summary>回车/Esc/空格先由页面自己按规则判断，需要时当作不允许处理。</summary>
    private void KeyPressed(object sender, KeyRoutedEventArgs args)
    {
        PromptKey key = args.Key switch
        {
            VirtualKey.Enter => PromptKey.Enter,
            VirtualKey.Escape => PromptKey.Escape,
            VirtualKey.Space => PromptKey.Space,
            _ => PromptKey.Other,
        };
        // True only when Allow holds keyboard focus. Without a XamlRoot, no focus can be read, so
        // the value is false.
        bool focusedAllow = root.XamlRoot is { } xr
                            && FocusManager.GetFocusedElement(xr) is DependencyObject focused
                            && ReferenceEquals(focused, allowButton);
        // Only a Deny answer is acted on. Any other result leaves the key unhandled, so the
        // focused button processes it as usual.
        if (PairPromptRules.OnKey(key, focusedAllow) == PromptAnswer.Deny)
        {
            args.Handled = true;
            Choose(false);
        }
    }

    private void OpenGate()
    {
        // After an answer the button is left as it is, so Allow cannot re-enable itself.
        if (decided) return;
        bool open = gate.IsOpen(shownAt, activeSince, DateTimeOffset.Now);
        // Writes only on a change, to avoid resetting the property on every 100 ms tick.
        if (allowButton.IsEnabled != open) allowButton.IsEnabled = open;
    }

    /// <summary>挨着当前可见的 Ralvotor 主窗口所在的屏幕摆；没有就放到主屏幕上。几张问答页同时在时依次错开。</summary>
    private void Place()
    {
        // Anchors to the last active main window, but only while it is visible.
        AppWindow? owner = App.Current.LastActive is { AppWindow.IsVisible: true } w ? w.AppWindow : null;
        // With no owner the window goes to the primary display; otherwise it goes to the display
        // nearest the owner.
        DisplayArea area = DisplayArea.GetFromWindowId(owner?.Id ?? AppWindow.Id,
            owner == null ? DisplayAreaFallback.Primary : DisplayAreaFallback.Nearest);
        double percent = WindowChrome.Scale(owner ?? AppWindow);
        RectInt32 work = area.WorkArea;
        int width = (int)(PromptWidth * percent);
        // Measures at the unscaled width, then scales the height the same way as the width.
        int height = (int)(ContentHeight(PromptWidth) * percent);
        ScreenBox slot = SettingsLayout.Place(null, new ScreenBox(work.X, work.Y, work.Width, work.Height), width, height);
        (int dx, int dy) = PairPromptRules.Offset(others);
        // The scaled offset is clamped so the window stays inside the work area. For example, with
        // work X 0, width 1920, slot X 630, slot width 660 and dx 40 at scale 1.5, x becomes 630 +
        // 60 = 690, inside the range 0 to 1260.
        int x = Math.Clamp(slot.X + (int)(dx * percent), work.X, work.X + work.Width - slot.Width);
        int y = Math.Clamp(slot.Y + (int)(dy * percent), work.Y, work.Y + work.Height - slot.Height);
        AppWindow.MoveAndResize(new RectInt32(x, y, slot.Width, slot.Height));
    }

    private double ContentHeight(double width)
    {
        // An infinite height lets the content report its natural height.
        root.Measure(new Windows.Foundation.Size(width, double.PositiveInfinity));
        // Heights of 100 or less are not trusted. The fallback with TextSize.Body 15 is about 340
        // × 15 / 13 ≈ 392.
        return root.DesiredSize.Height is > 100 and var natural
            ? natural
            : 340 * TextSize.Body / 13; // 测不出靠谱的高度时用的大致高度，按当前字号放大一点
    }

    /// <summary>按固定间隔在界面线程上反复调用一个动作，直到停下。</summary>
    private sealed class DispatcherQueueTimerHolder
    {
        private readonly DispatcherQueueTimer timer;

        public DispatcherQueueTimerHolder(DispatcherQueue queue, TimeSpan interval, Action tick)
        {
            timer = queue.CreateTimer();
            timer.Interval = interval;
            timer.IsRepeating = true;
            // Repeats until Stop. Each tick runs through UiErrors.Guarded.
            timer.Tick += (_, _) => UiErrors.Guarded(tick);
            timer.Start();
        }

        public void Stop() => timer.Stop();
    }
}
