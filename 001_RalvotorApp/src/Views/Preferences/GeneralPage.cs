using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Ralvotor.App.Services;
using Ralvotor.App.Support;
using Ralvotor.Core;
using Ralvotor.Core.Model;
using Ralvotor.Core.Preferences;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using CoreModel = Ralvotor.Core.Model;

namespace Ralvotor.App.Views.Preferences;

/// The general settings page: look, language, default folder, login item and new-task defaults.
internal sealed class GeneralPage : SettingsPage
{
    private Window window;

    /// The look the page drew from; feeds the font reset's dirty check too.
    private Look shownLook;

    /// Why the login item couldn't be changed, when it couldn't.
    private string loginProblem;

    /// The reopen button an action note carries, when there is one; the button is
    /// remembered so a task starting or stopping enables it without a rebuild.
    private Button reopen;

    /// The restart button an action note carries, when there is one; enables like
    /// <see cref="reopen"/>.
    private Button textRestart;

    /// Whether the text-scale note is up.
    private bool textNoteShown;

    /// The tasks whose state can change what a reopen button offers.
    private readonly HashSet<TaskItem> watchedTasks = [];

    /// The login state the page drew from.
    private StartupState shownStartup;

    public GeneralPage(Window window) : base("SettingsGeneral") { this.window = window; }

    /// Kept alive: the events it listens to belong to the process, not the page.
    protected override bool RebuildsOnTextSize => false;

    protected override void Listen(bool on)
    {
        if (on)
        {
            Kernel.Mirror.Catalog.PropertyChanged += CatalogChanged;
            Settings.Changed += SettingChanged;
            Kernel.Mirror.Tasks.CollectionChanged += TasksChanged;
            SystemDisplay.Changed += DisplayChanged;
            RalvotorLook.Changed += LookChanged;
        }
        else
        {
            Kernel.Mirror.Catalog.PropertyChanged -= CatalogChanged;
            Settings.Changed -= SettingChanged;
            Kernel.Mirror.Tasks.CollectionChanged -= TasksChanged;
            SystemDisplay.Changed -= DisplayChanged;
            RalvotorLook.Changed -= LookChanged;
        }
        // Task subscriptions follow the page's listening state, so the per-task handlers come off
        // when it stops listening.
        WatchTasks(on);
    }

    private void TasksChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
    {
        // The task list moved, so the set of watched tasks is rebuilt before the buttons are
        // re-enabled; a task added while busy counts at once.
        WatchTasks(true);
        UpdateReopen();
    }

    private void WatchTasks(bool on)
    {
        // Every handler comes off before any goes on, so calling this again after the collection
        // changes never subscribes a task twice, and tasks that have left the collection stop
        // being watched.
        foreach (var item in watchedTasks) item.PropertyChanged -= TaskChanged;
        watchedTasks.Clear();
        if (!on) return;
        foreach (var item in Kernel.Mirror.Tasks)
        {
            item.PropertyChanged += TaskChanged;
            watchedTasks.Add(item);
        }
    }

    private void TaskChanged(object sender, PropertyChangedEventArgs args)
    {
        // A running task is what the reopen buttons hinge on.
        if (args.PropertyName == nameof(TaskItem.IsBusy)) UpdateReopen();
    }

    private void UpdateReopen()
    {
        // A restart is offered only while Relaunch.CanNow allows it, which a task starting or
        // finishing can change.
        if (reopen is not null) reopen.IsEnabled = Relaunch.CanNow;
        if (textRestart is not null) textRestart.IsEnabled = Relaunch.CanNow;
    }

    /// The text-scale note comes and goes with Windows' text scale.
    private void DisplayChanged()
    {
        // Rebuilds only when the note's presence would change, not on every display change.
        if (TextScaleRestart.Needed(SystemDisplay.Current.TextFactor) != textNoteShown) RebuildSoon();
    }

    /// The background and opacity rows hang on the look; a new look rebuilds them.
    private void LookChanged()
    {
        // The colour and opacity rows were built for the look they were given, so a different look
        // needs new rows.
        if (RalvotorLook.Current != shownLook) RebuildSoon();
    }

    /// A provider's new default moves one of the new-task rows.
    private void CatalogChanged(object sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(ModelCatalog.DefaultOption)) RebuildSoon();
    }

    /// A change from elsewhere refills the rows that show the setting.
    private void SettingChanged(string key)
    {
        // Only these keys have rows that read the setting at build time; font size and opacity
        // update their own controls.
        if (key is "defaultModel" or "defaultThink" or "defaultMode" or "defaultFolder" or "appearance") RebuildSoon();
    }

    /// Coming back to the page redraws the login row if its state moved meanwhile.
    public override void Shown()
    {
        // Only rebuilds when the login state differs from what was drawn, or when a failure note
        // is up; coming back always clears the failure note.
        if (IsLoaded && (LoginItem.State != shownStartup || loginProblem is not null))
        {
            loginProblem = null;
            RebuildSoon();
        }
    }

    protected override void Build(StackPanel into)
    {
        shownLook = RalvotorLook.Current;

        into.Children.Add(Form.Section(null,
        [
            FontSizeRow(),
            .. TextScaleRows(),
            AppearanceRow(),
            BackgroundRow(shownLook),
            OpacityRow(shownLook),
            LanguageRow(),
            .. ReopenRows(),
            FolderRow(),
            .. StartupRows(),
        ]));
        into.Children.Add(Form.Section(Loc.L("新任务默认用", "Defaults for new tasks"), DefaultsRows(), null, "SettingsDefaults"));
    }

    /// The text size, with a readout and a reset to the default.
    private static Grid FontSizeRow()
    {
        var readout = Form.Text(Number(TextSize.Chosen), 0, "FgBrush", false);
        readout.FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["MonoFont"];
        readout.MinWidth = 24;
        readout.TextAlignment = TextAlignment.Right;
        // The default size is 13; the reset starts disabled when the chosen size already equals
        // it.
        var reset = Form.Button(Loc.L("默认", "Default"), () => Settings.Set("fontSize", 13d), "FontSizeDefault", TextSize.Chosen != 13);
        var slider = new Slider
        {
            Minimum = 11, Maximum = 20, StepFrequency = 1,
            SnapsTo = SliderSnapsTo.StepValues,
            Value = TextSize.Chosen, Width = 180, VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetAutomationId(slider, "FontSizeSlider");
        AutomationProperties.SetName(slider, Loc.L("字体大小", "Font size"));
        slider.ValueChanged += (_, args) =>
        {
            // Rounding keeps the saved size whole even if a drag reports a fractional value; with
            // SnapsTo on steps of 1 the range is 11 to 20.
            Settings.Set("fontSize", Math.Round(args.NewValue));
            readout.Text = Number(TextSize.Chosen);
            reset.IsEnabled = TextSize.Chosen != 13;
        };
        // Setting the slider, rather than the setting alone, runs the ValueChanged handler, so the
        // readout, the saved value and the reset's state all move together.
        reset.Click += (_, _) => slider.Value = 13;
        return Form.Row(Loc.L("字体大小", "Font size"), Form.Line(slider, readout, reset));
    }

    /// The appearance setting's choices, in their saved words.
    private static Grid AppearanceRow()
    {
        var atmospheres = Looks.Choices;
        // An unknown or missing saved value gives -1, which falls back to the first choice below.
        var index = atmospheres.ToList().IndexOf(Looks.Parse(Settings.GetString("appearance")));
        var labels = new List<string>();
        labels.AddRange(atmospheres.Select(Looks.Label));
        var choice = Form.Choice(labels, Math.Max(index, 0), i => Settings.Set("appearance", Looks.Value(atmospheres[i])), "AppearanceChoice");
        return Form.Row(Loc.L("外观", "Appearance"), choice);
    }

    /// The window background: a swatch that opens a colour picker, and a reset to
    /// the look's default colour.
    private static Grid BackgroundRow(Look look)
    {
        // The key depends on the look, so each look keeps its own background colour and opacity; a
        // look change rebuilds these rows.
        var key = Looks.BackgroundColorKey(look);
        var swatch = new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Width = 34, Height = 18, RadiusX = 3, RadiusY = 3,
            Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(SavedBackground(look)),
            Stroke = Support.Ui.Brush("LineBrush"), StrokeThickness = 1,
        };
        var picker = new ColorPicker
        {
            Color = SavedBackground(look), IsAlphaEnabled = false,
            IsMoreButtonVisible = false, IsColorSliderVisible = true,
            IsColorChannelTextInputVisible = false, IsHexInputVisible = true,
            ColorSpectrumShape = ColorSpectrumShape.Box,
            IsTextScaleFactorEnabled = true,
        };
        AutomationProperties.SetAutomationId(picker, "BackgroundPicker");
        var colour = new Button { Content = swatch, Flyout = RalvotorLook.FollowFlyout(new Flyout { Content = picker }), Padding = new Thickness(6, 4, 6, 4) };
        AutomationProperties.SetAutomationId(colour, "BackgroundColor");
        AutomationProperties.SetName(colour, Loc.L("窗口背景色", "Window background"));
        var reset = Form.Button(Loc.L("默认", "Default"), () => { }, "BackgroundDefault", !IsDefaultColor(look));
        picker.ColorChanged += (_, args) =>
        {
            var colour = args.NewColor;
            // Saved as three channels from 0 to 1, so 255, 128, 0 becomes [1, 0.50196…, 0]; alpha
            // is left out because the opacity row owns it.
            Settings.Set(key, (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonArray(colour.R / 255d, colour.G / 255d, colour.B / 255d));
            swatch.Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(colour);
            reset.IsEnabled = !IsDefaultColor(look);
        };
        reset.Click += (_, _) =>
        {
            // The reset writes the look's default colour explicitly, then reads it back through
            // SavedBackground so the picker and swatch show exactly what the setting now holds.
            Settings.Set(key, (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonArray(Looks.DefaultBackground(look).Select(part => (System.Text.Json.Nodes.JsonNode)part).ToArray()));
            picker.Color = SavedBackground(look);
            swatch.Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(SavedBackground(look));
            reset.IsEnabled = false;
        };
        return Form.Row(Loc.L("窗口背景色", "Window background"), Form.Line(colour, reset));
    }

    /// Background opacity, with a readout and a reset to the look's default.
    private static Grid OpacityRow(Look look)
    {
        var key = Looks.BackgroundOpacityKey(look);
        var fallback = Looks.DefaultOpacity(look);
        // With nothing saved, the look's own default opacity is shown and compared against.
        var current = Settings.GetNumber(key) ?? fallback;
        var readout = Form.Text(Percent(current), 0, "FgBrush", false);
        readout.FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["MonoFont"];
        readout.MinWidth = 40;
        readout.TextAlignment = TextAlignment.Right;
        var reset = Form.Button(Loc.L("默认", "Default"), () => Settings.Set(key, fallback), "OpacityDefault", Math.Abs(current - fallback) >= 0.001);
        var slider = new Slider
        {
            Minimum = 0.3, Maximum = 1.0, StepFrequency = 0.01,
            Value = current, Width = 180, VerticalAlignment = VerticalAlignment.Center,
            IsThumbToolTipEnabled = false,
        };
        AutomationProperties.SetAutomationId(slider, "OpacitySlider");
        AutomationProperties.SetName(slider, Loc.L("背景不透明度", "Background opacity"));
        slider.ValueChanged += (_, args) =>
        {
            // Rounded to two places to match the slider's step, so 0.8349 is saved as 0.83 and
            // reads "83%".
            var value = Math.Round(args.NewValue, 2);
            Settings.Set(key, value);
            readout.Text = Percent(value);
            // Compares within 0.001 rather than with equality, so a rounded value that lands on
            // the default counts as default.
            reset.IsEnabled = Math.Abs(value - fallback) >= 0.001;
        };
        // Moving the slider back to the default saves it through ValueChanged, like the font size
        // reset.
        reset.Click += (_, _) => slider.Value = fallback;
        return Form.Row(Loc.L("背景不透明度", "Background opacity"), Form.Line(slider, readout, reset));
    }

    /// The language choice. The app's own words change now; an already-placed
    /// system menu gets there after a reopen.
    private Grid LanguageRow()
    {
        string[] codes = ["system", "zh", "en"];
        var saved = Settings.GetString("language") ?? "system";
        // A saved code outside the three known ones gives -1 and shows the first choice, "Match
        // system".
        var index = Array.IndexOf(codes, saved);
        // The rebuild brings in the reopen note and relabels every row in the newly picked
        // language.
        var choice = Form.Choice([Loc.L("跟随系统", "Match system"), "中文", "English"], Math.Max(index, 0), i => { PickLanguage(codes[i]); RebuildSoon(); }, "LanguageChoice");
        return Form.Row(Loc.L("语言", "Language"), choice);
    }

    /// Save a language pick and switch the app's words to it.
    public static void PickLanguage(string choice)
    {
        Settings.Set("language", choice);
        // The override is set before Loc switches, so the reopen check sees the new pick when the
        // page rebuilds.
        LanguageOverride.Picked = choice;
        Loc.Use(choice);
    }

    /// A note and a restart button while the words that come with Windows still
    /// show the language the app started in.
    private IEnumerable<UIElement> ReopenRows()
    {
        reopen = null;
        // Nulled first so a rebuild without the note leaves no stale button for UpdateReopen to
        // touch.
        if (!LanguageOverride.NeedsReopen(System.Globalization.CultureInfo.CurrentUICulture.Name)) yield break;
        reopen = Form.Button(Loc.L("立即重新启动", "Restart now"), Relaunch.Now, "ReopenRalvotor", Relaunch.CanNow);
        var note = new InfoBar
        {
            Severity = InfoBarSeverity.Informational, IsOpen = true, IsClosable = false,
            Message = Loc.L("重新启动 Ralvotor 后，右键菜单、标签栏按钮这些 Windows 自带的文字才会换过来。",
                            "Words that come with Windows, such as the right-click menu and the tab bar's buttons, change after Ralvotor restarts."),
            ActionButton = reopen,
        };
        // The note keeps its own text size rather than following the page's offset.
        TextSize.SetOffset(note, 0);
        AutomationProperties.SetAutomationId(note, "ReopenNote");
        yield return note;
    }

    /// The text-size note, while Windows' text scale differs from the one the app
    /// started with.
    private IEnumerable<UIElement> TextScaleRows()
    {
        // Cleared for the same reason as the reopen button; the flag it sets is what
        // DisplayChanged compares against.
        textRestart = null;
        textNoteShown = TextScaleRestart.Needed(SystemDisplay.Current.TextFactor);
        if (!textNoteShown) yield break;
        textRestart = Form.Button(Loc.L("立即重新启动", "Restart now"), Relaunch.Now, "TextScaleRestart", Relaunch.CanNow);
        var note = new InfoBar
        {
            Severity = InfoBarSeverity.Informational, IsOpen = true, IsClosable = false,
            Message = Loc.L("Windows 的文本大小变了。重新启动 Ralvotor 后，菜单和提示这些 Windows 自带的文字才会跟着变。",
                            "Windows' text size changed. Menus and tooltips follow once Ralvotor restarts."),
            ActionButton = textRestart,
        };
        TextSize.SetOffset(note, 0);
        AutomationProperties.SetAutomationId(note, "TextScaleNote");
        yield return note;
    }

    /// The default working folder.
    private Grid FolderRow()
    {
        var folder = RalvotorPaths.DefaultFolder;
        var path = Form.Text(RalvotorPaths.Label(folder), 0, "DimBrush", false);
        path.TextTrimming = TextTrimming.CharacterEllipsis;
        path.MaxWidth = 300;
        ToolTipService.SetToolTip(path, folder);
        AutomationProperties.SetAutomationId(path, "DefaultFolder");
        var change = Form.Button(Loc.L("更改…", "Change…"), () => _ = ChooseFolder(), "ChangeFolder");
        return Form.Row(Loc.L("默认工作文件夹", "Default working folder"), Form.Line(path, change));
    }

    /// The login toggle, with a note when Windows or the user turned it off or
    /// the change failed.
    private IEnumerable<UIElement> StartupRows()
    {
        var startup = LoginItem.State;
        shownStartup = startup;
        // A failure from the last toggle wins over the "turned off in Windows Settings" note; with
        // neither, no note row is shown.
        var problem = loginProblem ?? (startup == StartupState.DisabledByUser
            ? Loc.L("Windows 设置里把 Ralvotor 的启动项关掉了。到「设置 → 应用 → 启动」里打开它，Ralvotor 才会在开机时启动。",
                    "Ralvotor is turned off under Startup apps in Windows Settings. Turn it on there for Ralvotor to start when you sign in.")
            : null);
        var title = Loc.L("开机时启动", "Start Ralvotor when I sign in");
        // The switch is on only for Enabled; DisabledByUser shows it off, with the note explaining
        // why.
        yield return Form.Row(title, Form.Switch(startup == StartupState.Enabled, SetOpensAtLogin, "OpenAtLogin", title));
        if (problem is not null)
        {
            var text = Form.Dim(problem);
            AutomationProperties.SetAutomationId(text, "LoginItemProblem");
            yield return Form.Row(text, Form.Button(Loc.L("打开系统设置", "Open Windows Settings"), LoginItem.OpenWindowsSettings, "OpenStartupSettings"), true);
        }
    }

    /// The new-task pickers: model, thinking and mode.
    private IEnumerable<UIElement> DefaultsRows()
    {
        var catalog = Kernel.Mirror.Catalog;
        var model = NewTaskDefaults.Model(catalog);
        var think = NewTaskDefaults.Think(catalog);
        var mode = NewTaskDefaults.Mode;
        var models = catalog.Options;
        // An id not found among the options selects the first model.
        yield return Form.Row(Loc.L("模型", "Model"), Form.Choice([.. models.Select(option => option.Name)], Math.Max(0, models.ToList().FindIndex(option => option.Id == model.Id)), index => NewTaskDefaults.PickModel(models[index], catalog), "DefaultModel"));
        // The thinking levels come from the chosen model, so a different model changes this list;
        // the catalog's default-changed event rebuilds it.
        var levels = model.Think;
        yield return Form.Row(Loc.L("思考强度", "Thinking"), Form.Choice([.. levels.Select(level => Kinds.Label(level))], Math.Max(0, levels.ToList().IndexOf(think)), index => NewTaskDefaults.PickThink(levels[index], catalog), "DefaultThink"));
        RunMode[] modes = [RunMode.Auto, RunMode.Manual];
        // The mode is expected to be Auto or Manual; any other value gives index -1.
        yield return Form.Row(Loc.L("模式", "Mode"), Form.Choice([.. modes.Select(each => Kinds.Label(each))], Array.IndexOf(modes, mode), index => NewTaskDefaults.PickMode(modes[index]), "DefaultMode"));
    }

    /// Turns the login item on or off, keeping the reason when that fails.
    private void SetOpensAtLogin(bool on)
    {
        string problem = null;
        try { LoginItem.Set(on); }
        catch (Exception error) when (error is SecurityException or UnauthorizedAccessException or IOException)
        {
            problem = on
                ? Loc.L("没能设成开机时启动：" + error.Message, "Couldn't set Ralvotor to start when you sign in: " + error.Message)
                : Loc.L("没能取消开机时启动：" + error.Message, "Couldn't stop Ralvotor from starting when you sign in: " + error.Message);
        }
        // Set even on success, so a previous failure note goes away with the rebuild.
        loginProblem = problem;
        RebuildSoon();
    }

    /// The folder picker, opened from the window that owns this page.
    private async Task ChooseFolder()
    {
        var picker = new Microsoft.Windows.Storage.Pickers.FolderPicker(window.AppWindow.Id)
        {
            CommitButtonText = Loc.L("选这个", "Choose"),
        };
        // Only suggested when the folder still exists, so a removed default folder doesn't become
        // the picker's start.
        if (Directory.Exists(RalvotorPaths.DefaultFolder)) picker.SuggestedStartFolder = RalvotorPaths.DefaultFolder;
        try
        {
            var path = (await picker.PickSingleFolderAsync())?.Path;
            // A cancelled pick gives a null path and an empty one is skipped; neither changes the
            // setting.
            if (path is { Length: > 0 })
            {
                Settings.Set("defaultFolder", path);
                // Pushes the new folder to new-task pages already open.
                AppPreferences.PutFolderOnNewTaskPages();
            }
        }
        catch (Exception error) when (error is System.Runtime.InteropServices.COMException or InvalidOperationException or ArgumentException)
        {
            Log.Write("settings: the folder picker failed: " + error.Message);
        }
    }

    /// The background at full alpha: the property's colour where one is set, the
    /// look's default colour otherwise. The opacity slider owns the alpha, so the
    /// picker's opacity channel stays off and the preview shows colour alone.
    private static Windows.UI.Color SavedBackground(Look look)
    {
        // Only the red, green and blue channels are kept; alpha is forced to 255 below.
        var (_, r, g, b) = Looks.Tint(look, Settings.Get(Looks.BackgroundColorKey(look))).Argb;
        return Microsoft.UI.ColorHelper.FromArgb(255, r, g, b);
    }

    /// Whether the saved colour is the look's own — the reset's dirty check.
    private static bool IsDefaultColor(Look look)
    {
        var c = SavedBackground(look);
        return Looks.IsDefaultBackground(look, (c.R, c.G, c.B));
    }

    /// A setting number as the font size card reads it: whole, un-padded.
    private static string Number(double value) => ((int)value).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// An alpha value as the background opacity reads it: a whole percentage.
    private static string Percent(double value) => ((int)Math.Round(value * 100, System.MidpointRounding.AwayFromZero)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
}
