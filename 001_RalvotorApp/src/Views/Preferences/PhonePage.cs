/*
 * Builds the phone part of Preferences from RemoteControl's current status and redraws it whenever
 * that status changes. Listen(true) subscribes to the remote's property changes and starts a
 * one-minute timer; Listen(false) undoes both. Build reads the status once and adds up to three
 * sections: the main switch and state, phones waiting for approval, and allowed phones. Removal is
 * confirmed through Remote.ConfirmingRemoval. When it is set, a dialog opens; when it is cleared,
 * the dialog hides; the dialog's answer then either removes the phone or cancels. Row buttons call
 * RemoteControl methods rather than editing the page themselves.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using Ralvotor.App.Services;
using Ralvotor.App.Support;

using Ralvotor.Core;
using Ralvotor.Core.Remote;

using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

using System.ComponentModel;

using static Ralvotor.Core.Localizer;

namespace Ralvotor.App.Views.Preferences;

/// <summary>
/// The phone inside Preferences. The master switch, the phones waiting to be allowed, and the
/// phones that may drive this computer.
/// </summary>
internal sealed class PhonePage : SettingsPage
{
    /// <summary>
    /// Refresh timer that exists only while the page is listening and is null otherwise.
    /// </summary>
    private DispatcherQueueTimer? minutes;
    /// <summary>
    /// The removal dialog now on screen, or null. It stops a second dialog from opening and lets
    /// RemoteChanged hide the open one.
    /// </summary>
    private ContentDialog? removing;

    public PhonePage() : base("SettingsPhone") { }

    private static RemoteControl Remote => Kernel.Remote;

    protected override void Listen(bool on)
    {
        if (on)
        {
            Remote.PropertyChanged += RemoteChanged;

            // The phones stay "last seen … ago" unless something re-reads them: a phone that
            // stops talking just stops asking.
            minutes = DispatcherQueue.CreateTimer();
            // Each minute's rebuild recomputes AllowedRow's detail text against
            // DateTimeOffset.Now, so relative times keep advancing even with no property change.
            minutes.Interval = TimeSpan.FromMinutes(1);
            minutes.Tick += (_, _) => RebuildSoon();
            minutes.Start();
            return;
        }

        // Unsubscribing and stopping the timer keep a hidden page from rebuilding. The next
        // Listen(true) creates a fresh timer.
        Remote.PropertyChanged -= RemoteChanged;
        minutes?.Stop();
        minutes = null;
    }

    private void RemoteChanged(object? sender, PropertyChangedEventArgs args)
    {
        switch (args.PropertyName)
        {
            case nameof(RemoteControl.ConfirmingRemoval):
                // A cleared request hides the open dialog. A new request opens a dialog only when
                // none is showing. The task is not awaited, because AskBeforeRemoving catches its
                // own display failures.
                if (Remote.ConfirmingRemoval is null) removing?.Hide();
                else if (removing is null) _ = AskBeforeRemoving(Remote.ConfirmingRemoval);
                break;

            // Only these properties feed Build. Changes to any other property are ignored.
            case nameof(RemoteControl.Status):
            case nameof(RemoteControl.Requested):
            case nameof(RemoteControl.KeepsAwake):
            case nameof(RemoteControl.StateText):
                RebuildSoon();
                break;
        }
    }

    protected override void Build(StackPanel into)
    {
        // Status is read once so every section agrees. A null status counts as unavailable, with
        // no phones.
        var status = Remote.Status;
        var on = status?.IsAvailable == true;
        var phones = status?.Phones ?? [];
        string title = L("让手机遥控这台电脑", "Let my phone control this PC");

        // The switch still shows Remote.SwitchIsOn but cannot be toggled while the status is
        // unavailable.
        var main = new List<UIElement>
        {
            Form.Row(Form.TwoLines(title,
                L("在任何地方用 iPhone 查看、回复这台电脑上的任务，也能发新任务；任务照旧在这台电脑上运行。",
                  "See and answer the tasks on this PC from your iPhone, wherever you are, and start new ones; they still run on this PC."),
                "FgBrush"),
                Enabled(Form.Switch(Remote.SwitchIsOn, Remote.SetEnabled, "PhoneSwitch", title), on), true, null),
            Form.Row(L("状态", "Status"), StateLine(status), null),
        };

        // The computer name row needs both an available status and a known name.
        if (on && status?.ComputerName is { } computerName)
            main.Add(Form.Row(L("在手机上显示为", "Shown on your phone as"), computerName, "PhoneComputerName"));

        // Only while something is answering and remote control is switched on.
        if (on && status?.Enabled == true)
        {
            string keep = L("有任务在做时不让电脑睡眠", "Keep this PC awake while a task runs");
            main.Add(Form.Row(Form.TwoLines(keep, L("只在接着电源时；显示器照常会关。", "Only while plugged in; the display still turns off."), "FgBrush"),
                Form.Switch(Remote.KeepsAwake, on => Remote.KeepsAwake = on, "PhoneKeepAwake", keep), true, null));
        }

        into.Children.Add(Form.Section(null, main, Remote.UnavailableText, "PhoneMain"));

        // The pattern skips the section when Pending is null or empty.
        if (status?.Pending is { Count: > 0 } pending)
            into.Children.Add(Form.Section(L("等你允许", "Waiting for you to allow"), pending.Select(WaitingRow),
                L("只有你正在用自己的手机连接，而且手机上显示的数字和这里一样时，才允许。",
                  "Allow only if you are connecting your own phone right now and it shows the same number."),
                "PhonePending"));

        // The list shows when remote is available or phones are already known. For example, if
        // remote is unavailable but two phones exist, both stay listed. If it is available with
        // none, a note takes their place.
        if (on || phones.Count > 0)
        {
            var rows = new List<UIElement>();
            if (phones.Count == 0)
            {
                // The note depends on whether remote control is switched on: NoPhonesText when
                // enabled, NoPhonesWhileOff otherwise.
                var none = Form.Note(status?.Enabled == true ? Remote.NoPhonesText : RemoteControl.NoPhonesWhileOff, "DimBrush");
                AutomationProperties.SetAutomationId(none, "PhoneNone");
                rows.Add(none);
            }
            rows.AddRange(phones.Select(AllowedRow));

            into.Children.Add(Form.Section(L("可以遥控这台电脑的手机", "Phones that can control this PC"), rows,
                L("每部手机第一次连接时，都要在这台电脑上允许。", "Each phone has to be allowed on this PC the first time it connects."),
                "PhoneList"));
        }
    }

    /// <summary>
    /// Only direct ToggleSwitch children of the line are changed; switches nested deeper keep their
    /// state.
    /// </summary>
    private static StackPanel Enabled(StackPanel line, bool enabled)
    {
        foreach (var toggle in line.Children.OfType<ToggleSwitch>()) toggle.IsEnabled = enabled;
        return line;
    }

    private static StackPanel StateLine(RemoteStatus? status)
    {
        // The dot is dim when status is null or not on. Otherwise Online is green, Offline is
        // orange, and any other connection state is blue.
        string brush = status?.IsOn != true ? "DimBrush" : (status.Connection) switch
        {
            RemoteConnection.Online => "GreenBrush",
            RemoteConnection.Offline => "OrangeBrush",
            _ => "BlueBrush",
        };
        var dot = new Ellipse { Width = 7, Height = 7, Fill = Ui.Brush(brush), VerticalAlignment = VerticalAlignment.Center };
        // The dot is hidden from screen readers because the text beside it carries the meaning.
        AutomationProperties.SetAccessibilityView(dot, AccessibilityView.Raw);

        var line = Form.Text(Remote.StateText, color: "DimBrush", shrink: true);
        AutomationProperties.SetAutomationId(line, "PhoneState");

        var row = Form.Line(dot, line);
        row.Spacing = 8;
        return row;
    }

    private static Grid WaitingRow(WaitingPhone phone)
    {
        var icon = PhoneIcon("BlueBrush");
        var name = Form.Text(phone.Name);
        name.FontWeight = FontWeights.SemiBold;
        name.TextTrimming = TextTrimming.CharacterEllipsis;

        // The visible number uses the Spaced form, while the screen-reader name uses the Spoken
        // form of the same code.
        var code = Form.Text(RemoteControl.Spaced(phone.Code), size: 7);
        code.FontFamily = (FontFamily)Application.Current.Resources["MonoFont"];
        code.FontWeight = FontWeights.SemiBold;
        AutomationProperties.SetAutomationId(code, "PhoneWaitingCode");
        AutomationProperties.SetName(code, L("配对数字 " + RemoteControl.Spoken(phone.Code), "Pairing number " + RemoteControl.Spoken(phone.Code)));

        // Deny acts at once, while Allow goes through ShowPrompt, as the trailing ellipsis on its
        // label signals.
        var deny = Form.Button(L("不允许", "Don't allow"), () => Remote.Deny(phone.Id), "PhoneRowDeny", true,
            L("不允许「" + phone.Name + "」", "Don't allow \"" + phone.Name + "\""));
        var allow = Form.Button(L("允许…", "Allow…"), () => Remote.ShowPrompt(phone.Id), "PhoneRowAllow", true,
            L("允许「" + phone.Name + "」…", "Allow \"" + phone.Name + "\"…"));

        return Form.Row(Form.Line(icon, name), Form.Line(code, deny, allow), true, "PhoneWaiting");
    }

    private static Grid AllowedRow(RemotePhone phone)
    {
        var icon = PhoneIcon("DimBrush");
        var name = Form.Text(phone.Name);
        name.FontWeight = FontWeights.SemiBold;
        name.TextTrimming = TextTrimming.CharacterEllipsis;

        // This text depends on the current time, which is why the page rebuilds every minute.
        var detail = Form.Text(RemoteControl.PhoneDetail(phone, DateTimeOffset.Now),
            size: -1, color: phone.Connected ? "GreenBrush" : "DimBrush", shrink: true);
        AutomationProperties.SetAutomationId(detail, "PhoneDetail");

        var identity = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { name, detail } };
        // The button only requests removal. The confirmation dialog opens from RemoteChanged once
        // ConfirmingRemoval changes.
        var remove = Form.Button(L("移除", "Remove"), () => Remote.AskToRemove(phone), "PhoneRemove", true,
            L("移除「" + phone.Name + "」", "Remove \"" + phone.Name + "\""));

        return Form.Row(Form.Line(icon, identity), remove, true, "PhoneAllowed");
    }

    private static FontIcon PhoneIcon(string brush)
    {
        var icon = new FontIcon { Glyph = "\uE8EA", Foreground = Ui.Brush(brush) };
        TextSize.SetOffset(icon, 3);
        AutomationProperties.SetAccessibilityView(icon, AccessibilityView.Raw);
        return icon;
    }

    private async Task AskBeforeRemoving(RemotePhone phone)
    {
        // A dialog cannot be shown without a XamlRoot, so the pending removal is cancelled rather
        // than left waiting.
        if (XamlRoot is null)
        {
            Remote.CancelRemoval();
            return;
        }

        var dialog = RalvotorLook.Dialog(UiLanguage.Tag(new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = L($"移除「{phone.Name}」？", $"Remove \"{phone.Name}\"?"),
            Content = new TextBlock
            {
                Text = L("移除后，这部手机不能再查看或控制这台电脑，除非在这台电脑上重新允许它。",
                         "That phone will no longer be able to see or control this PC unless it is allowed here again."),
                TextWrapping = TextWrapping.Wrap,
            },
            PrimaryButtonText = L("移除", "Remove"),
            CloseButtonText = L("取消", "Cancel"),
            DefaultButton = ContentDialogButton.Close,
        }));
        AutomationProperties.SetAutomationId(dialog, "RemoveQuestion");
        // Set before showing, so a further ConfirmingRemoval change while the dialog is open hides
        // it instead of opening another.
        removing = dialog;

        ContentDialogResult answer;
        try
        {
            answer = await dialog.ShowAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // A dialog that fails to show counts as no answer, which cancels the removal below.
            Log.Write($"phone: the question on removing was not shown ({ex.Message})");
            answer = ContentDialogResult.None;
        }
        finally
        {
            // Cleared in finally so a later request can open a new dialog even after a failure.
            removing = null;
        }

        // The phone is removed only when Remove was pressed and the pending request still names
        // this phone. A dialog hidden because the request was cleared returns None, finds nothing
        // pending and does nothing. Any other unconfirmed request still pending is cancelled.
        if (answer == ContentDialogResult.Primary && Remote.ConfirmingRemoval?.Id == phone.Id) Remote.Remove(phone);
        else if (Remote.ConfirmingRemoval is not null) Remote.CancelRemoval();
    }
}
