/*
 * Builds the About settings page, which shows the app name and version, update buttons and status,
 * a WeChat contact QR image, and links to the website, policies, the tour and third-party notices.
 * While the page listens, it subscribes to Updater.SharedChanged and to the Changed event of the
 * current update flow. A flow change that keeps the same phase and button availability only
 * patches the status text and progress bar in place. Any other change triggers RebuildSoon. Build
 * records the shown update state and the status controls that FlowChanged compares against and
 * patches.
 */
using System;
using System.IO;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Ralvotor.App.Services;
using Ralvotor.App.Support;
using Ralvotor.Core;
using Ralvotor.Core.Updates;

namespace Ralvotor.App.Views.Preferences;

sealed class AboutPage : SettingsPage
{
    public const string Website = "https://ralvotor.example";
    public const string Privacy = "https://ralvotor.example/privacy";
    public const string Terms = "https://ralvotor.example/terms";
    UpdateFlow? listening;
    (UpdatePhase Phase, bool CanCheck, bool CanRestart)? shownUpdate;
    TextBlock? statusText;
    ProgressBar? progressBar;

    public AboutPage() : base("SettingsAbout") { }

    /// <summary>
    /// Unsubscribing passes null to Follow, so the page also detaches from the flow it was
    /// watching.
    /// </summary>
    protected override void Listen(bool on)
    {
        if (on)
        {
            Updater.SharedChanged += UpdaterChanged;
            Follow(Updater.Shared.Flow);
        }
        else
        {
            Updater.SharedChanged -= UpdaterChanged;
            Follow(null);
        }
    }

    /// <summary>
    /// Build captured the updater instance whose methods the buttons call, so a new shared updater
    /// needs both a new flow subscription and a fresh layout.
    /// </summary>
    void UpdaterChanged()
    {
        Follow(Updater.Shared.Flow);
        RebuildSoon();
    }

    /// <summary>
    /// Detaches from the previous flow before attaching to the new one, so at most one flow is ever
    /// subscribed. Following the same flow again ends with exactly one handler.
    /// </summary>
    void Follow(UpdateFlow? flow)
    {
        if (listening != null) listening.Changed -= FlowChanged;
        if ((listening = flow) != null) flow!.Changed += FlowChanged;
    }

    void FlowChanged()
    {
        // For example, a download going from 40 to 41 percent keeps phase and flags equal, so only
        // the text and bar value change. Reaching Ready changes the phase and rebuilds. With no
        // status control in the layout, the code always rebuilds.
        if (listening is { } f && shownUpdate == (f.Phase, f.CanCheck, f.CanRestart)
            && statusText != null)
        {
            statusText.Text = f.Status;
            if (progressBar != null)
            {
                progressBar.Value = f.Progress;
                AutomationProperties.SetName(progressBar, f.Status);
            }
            return;
        }
        RebuildSoon();
    }

    protected override void Build(StackPanel into)
    {
        var face = new BotFace { Width = 44, Height = 44, Bob = 0.03, Fps = 30 };
        var name = Form.Text("Ralvotor", 2, "FgBrush");
        name.FontWeight = FontWeights.SemiBold;
        var version = Form.Text(Loc.L("版本 " + App.Version, "Version " + App.Version), 0, "DimBrush");
        AutomationProperties.SetAutomationId(version, "AboutVersion");
        var t = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center,
            Children = { name, version } };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14,
            Children = { face, t } };

        var updater = Updater.Shared;
        var update = updater.Flow;
        // Recorded here so FlowChanged can tell later whether the buttons and status layout still
        // match the flow.
        shownUpdate = (update.Phase, update.CanCheck, update.CanRestart);
        var check = Form.Button(Loc.L("检查更新", "Check for updates"), updater.CheckNow,
            "CheckForUpdates", update.CanCheck);
        // The restart button exists only when the flow allows a restart; otherwise only the check
        // button is placed.
        var restart = update.CanRestart
            ? Form.Button(Loc.L("重新启动并更新", "Restart and update"), updater.RestartToUpdate,
                "RestartToUpdate")
            : null;
        var actions = Form.Row(Loc.L("更新", "Updates"),
            Form.Line(restart!, check!));
        var image = new Image { Width = 132, Height = 132,
            Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory,
                "Assets", "Settings", "wechat-qr.png"))) };
        AutomationProperties.SetName(image, Loc.L("微信二维码", "WeChat QR code"));
        var code = new Border { CornerRadius = new CornerRadius(6), Child = image };
        var contact = Form.Row(Form.TwoLines(Loc.L("联系我们", "Contact us"),
                Loc.L("微信扫码，添加 RenleRa 为朋友", "Scan with WeChat to add RenleRa")),
            code, false);
        UIElement[] updateStatus = [Form.Row(head, null, true), actions, UpdateStatus(update), contact];
        // The update flow's Note is passed to this first section.
        into.Children.Add(Form.Section(null, new Many<UIElement>(updateStatus), update.Note));
        into.Children.Add(Form.Section(null, new Many<UIElement>(
            Form.Row(Loc.L("官网", "Website"), Link("ralvotor.example", Website, "AboutWebsite")),
            Form.Row(Loc.L("隐私政策", "Privacy policy"),
                Link(Loc.L("打开", "Open"), Privacy, "AboutPrivacy")),
            Form.Row(Loc.L("用户条款", "Terms of use"),
                Link(Loc.L("打开", "Open"), Terms, "AboutTerms")),
            Form.Row(Loc.L("新手导览", "The tour"),
                Form.Button(Loc.L("再看一遍", "Show it again"), App.Current.ReplayTour, "ReplayTour")),
            Form.Row(Loc.L("第三方许可", "Third-party notices"),
                Form.Button(Loc.L("查看", "View"), OpenNotices,
                    "AboutNotices")))));
    }

    UIElement? UpdateStatus(UpdateFlow flow)
    {
        // Cleared first, so a layout without status (Idle phase or empty text) leaves FlowChanged
        // nothing to patch. A status appearing later then forces a rebuild.
        statusText = null;
        progressBar = null;
        if (flow.Phase == UpdatePhase.Idle || flow.Status.Length == 0) return null;
        var text = Form.Dim(flow.Status);
        text.Foreground = Ui.Brush(flow.Phase == UpdatePhase.Ready ? "OrangeBrush" : "DimBrush");
        AutomationProperties.SetAutomationId(text, "UpdateStatus");
        statusText = text;
        // Only the Downloading phase gets a progress bar, on a 0 to 100 scale. The other phases
        // show the text alone.
        if (flow.Phase != UpdatePhase.Downloading)
            return Form.Row(text, null, true);

        var progress = new ProgressBar { Minimum = 0, Maximum = 100,
            Value = flow.Progress, Foreground = Ui.Brush("BlueBrush") };
        AutomationProperties.SetAutomationId(progress, "UpdateProgress");
        AutomationProperties.SetName(progress, flow.Status);
        progressBar = progress;
        return Form.Row(new StackPanel { Spacing = 8, Children = { text, progress } }, null, true);
    }

    static HyperlinkButton Link(string text, string url, string id)
    {
        var link = new HyperlinkButton { Content = text, NavigateUri = new Uri(url),
            Padding = new Thickness(0) };
        TextSize.SetOffset(link, 0);
        AutomationProperties.SetAutomationId(link, id);
        return link;
    }

    static void OpenNotices()
    {
        // Opens ThirdPartyNotices.txt beside the app when present, else the font license text
        // under Assets/Fonts.
        var path = Path.Combine(AppContext.BaseDirectory, "ThirdPartyNotices.txt");
        Shell.Open(File.Exists(path) ? path :
            Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", "CascadiaMono-OFL.txt"));
    }
}
