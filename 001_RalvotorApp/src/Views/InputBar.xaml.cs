/*
 * Binds a multi-line text box to a per-tab InputModel and draws everything around it: the command
 * menu, placeholder, credit notice, task widgets, image attachments, status segments and stop
 * button. Setting State attaches the bar to a tab, building a TabInputHost and a model and
 * subscribing to the tab, its selected task, the kernel mirror, language and text size; Detach
 * removes those subscriptions and hands the unsent text to the tab's inbox. Typed text flows from
 * the box into the model, text the model sets flows back into the box, and IME composition holds
 * typing back until it ends. Key presses, pastes, drops and status clicks go to the model or the
 * host, and each Render method redraws one part from current state.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Ralvotor.App.Controls;
using Ralvotor.App.Services;
using Ralvotor.App.Support;
using Ralvotor.App.ViewModels;
using Ralvotor.App.Views.InputParts;
using Ralvotor.App.Views.Transcript;
using Ralvotor.Core;
using Ralvotor.Core.Input;
using Ralvotor.Core.Kernel;
using Ralvotor.Core.Model;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;

namespace Ralvotor.App.Views;

public sealed partial class InputBar : UserControl
{
    // The virtual key of a key the IME has taken.
    private const VirtualKey ProcessKey = (VirtualKey)229;

    // The faint middot between status segments.
    private const string Separator = "·";

    // The command menu's row slots.
    private const int MenuSlots = 8;

    // The tab this bar shows.
    private TabState? state;

    // The bar's answers for this tab, built when the tab is attached.
    private TabInputHost? host;

    /// <summary>
    /// Keyed weakly by tab, so an entry does not keep a tab alive; Attach registers this bar for
    /// its tab and Detach removes it.
    /// </summary>
    private static readonly ConditionalWeakTable<TabState, InputBar> bars = new();

    // What this tab's line is and asks of the keyboard.
    private InputModel? model;

    // The task whose widgets the bar is showing.
    private TaskItem? task;

    // The IME is between opening and accepting a composition.
    private bool composing;

    // When the composition last ended.
    private long composedAt;

    // The command menu's rows, built once.
    private readonly List<(Button, TextBlock, TextBlock, TextBlock)> rowSlots = new();

    // Character widths, measured once per font size.
    private readonly Dictionary<double, double> cellWidths = new();

    /// <summary>
    /// The box's events are hooked once for the control's whole life, whatever tab is attached
    /// later, and the menu's slots are built here so RenderMenu only fills or hides them.
    /// </summary>
    public InputBar()
    {
        InitializeComponent();
        Box.PreviewKeyDown += BoxKeyDown;
        Box.TextChanged += BoxTextChanged;
        Box.Paste += BoxPaste;
        // Starting a composition only raises the flag; BoxTextChanged and BoxKeyDown read it to
        // leave the IME's unfinished text and keys alone.
        Box.TextCompositionStarted += (_, _) => composing = true;
        Box.TextCompositionEnded += (_, _) =>
        {
            // When the composition ends, the flag clears, the time is stamped for HandleKey's
            // Enter check, and the finished text is taken at once, because the text changes that
            // carried it were skipped while composing.
            composing = false;
            composedAt = Environment.TickCount64;
            TakeTyping();
        };
        // Once loaded, the box's height range is measured with its real font and the caret is
        // offered to the line.
        Loaded += (_, _) => { UpdateHeights(); FocusInput(); };
        for (var slot = 0; slot < MenuSlots; slot++)
        {
            rowSlots.Add(MakeRow(slot));
        }
    }

    /// <summary>The tab the bar answers for.</summary>
    public TabState State
    {
        // Reads null while no tab is attached, even though the type says otherwise.
        get => state!;
        set
        {
            // The old tab is detached before the new one attaches, so the bar never listens to two
            // tabs at once; assigning null only detaches.
            if (state is { } previous)
            {
                Detach(previous);
            }
            state = value;
            if (state is { } attached)
            {
                Attach(attached);
            }
        }
    }

    /// <summary>Detaches the bar from its tab.</summary>
    public void Close() => State = null!;

    /// <summary>The line is empty.</summary>
    public bool IsEmpty => model is not { Text.Length: > 0 };

    /// <summary>Puts the caret in the line, unless something else has the focus.</summary>
    public void FocusInput()
    {
        // Queued rather than run now, so the focus request runs after the current input or layout
        // pass. The box takes focus and the caret goes to the end only when the box itself is
        // unfocused; otherwise the caret stays where it is.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (Box.FocusState == FocusState.Unfocused)
            {
                Box.Focus(FocusState.Programmatic);
                Box.Select(Box.Text.Length, 0);
            }
        });
    }

    /// <summary>
    /// Lets files and pictures dropped on the area go to this bar's line.
    /// </summary>
    public void TakeDrops(UIElement area)
    {
        // Drag-over offers Copy only for files or bitmaps; anything else is not accepted.
        area.AllowDrop = true;
        area.DragOver += (_, args) =>
        {
            if (args.DataView.Contains(StandardDataFormats.StorageItems) ||
                args.DataView.Contains(StandardDataFormats.Bitmap))
            {
                args.AcceptedOperation = DataPackageOperation.Copy;
            }
        };
        area.Drop += async (_, args) =>
        {
            // The deferral keeps the drop's data readable across the awaits below and is completed
            // in finally, before the files or picture are handled, so it is released even when
            // reading fails.
            var deferral = args.GetDeferral();
            IReadOnlyList<string> files = Array.Empty<string>();
            RandomAccessStreamReference? picture = null;
            try
            {
                var data = args.DataView;
                // Files win when both files and a bitmap are offered; items whose path is empty
                // are left out.
                if (data.Contains(StandardDataFormats.StorageItems))
                {
                    var items = await data.GetStorageItemsAsync();
                    var list = new List<string>();
                    list.AddRange(items.Select(item => item.Path)
                        .Where(path => path.Length > 0));
                    files = list;
                }
                else if (data.Contains(StandardDataFormats.Bitmap))
                {
                    picture = await data.GetBitmapAsync();
                }
            }
            catch (COMException problem)
            {
                // A failed read is logged and leaves both files and picture empty, so nothing is
                // taken.
                Log.Write($"input: could not take what was dropped: {problem.Message}");
            }
            finally
            {
                deferral.Complete();
            }
            if (files.Count > 0)
            {
                await TakeFiles(files);
            }
            else if (picture is not null)
            {
                await TakePicture(picture);
            }
        };
    }

    private void Attach(TabState tab)
    {
        // Registers this bar as the tab's bar, replacing any bar registered for it before.
        bars.AddOrUpdate(tab, this);
        // The host asks for the window id through the lambda each time, so it sees the current
        // XamlRoot and gets null while there is none.
        host = new TabInputHost(tab, () => XamlRoot?.ContentIslandEnvironment?.AppWindowId);
        // A fresh model for each attach: text the model sets comes back through ModelTextSet, and
        // any other change redraws the menu and placeholder.
        model = new InputModel(host);
        model.TextSet += ModelTextSet;
        model.Changed += ModelChanged;
        tab.PropertyChanged += StateChanged;
        // Text the tab's inbox gives back reaches the model through GivenBack.
        tab.Inbox.Connect(GivenBack);
        tab.Attachments.CollectionChanged += AttachmentsChanged;
        // Kernel, mirror, catalog, account, language and text-size events are app-wide; each
        // subscription here has a matching removal in Detach.
        var kernel = App.Kernel;
        kernel.PropertyChanged += KernelChanged;
        kernel.Mirror.PropertyChanged += MirrorChanged;
        kernel.Mirror.Catalog.PropertyChanged += CatalogChanged;
        kernel.Mirror.Account.PropertyChanged += AccountChanged;
        Loc.Changed += LanguageChanged;
        TextSize.Changed += TextSizeChanged;
        // Starts watching the selected task, tells the model the task is set, then draws every
        // part once.
        Watch(tab.SelectedTask);
        model.TaskChanged();
        RenderAll();
    }

    private void Detach(TabState tab)
    {
        // Unregisters the bar and unsubscribes from the same sources Attach subscribed to.
        bars.Remove(tab);
        if (model is not null)
        {
            model.TextSet -= ModelTextSet;
            model.Changed -= ModelChanged;
        }
        tab.PropertyChanged -= StateChanged;
        // The unsent line goes to the inbox as it disconnects, or an empty string when no model
        // was built.
        tab.Inbox.Disconnect(model?.Text ?? "");
        tab.Attachments.CollectionChanged -= AttachmentsChanged;
        var kernel = App.Kernel;
        kernel.PropertyChanged -= KernelChanged;
        kernel.Mirror.PropertyChanged -= MirrorChanged;
        kernel.Mirror.Catalog.PropertyChanged -= CatalogChanged;
        kernel.Mirror.Account.PropertyChanged -= AccountChanged;
        Loc.Changed -= LanguageChanged;
        TextSize.Changed -= TextSizeChanged;
        // With the task watch dropped and model and host cleared, every handler that checks them
        // for null does nothing until the next attach.
        Watch(null);
        model = null;
        host = null;
    }

    // The bar follows its tab's task - the model's and the widgets'.
    private void Watch(TaskItem? next)
    {
        // The old task is unhooked before the next is hooked, so a task is never subscribed twice;
        // null only unhooks.
        if (task is not null)
        {
            task.PropertyChanged -= TaskChanged;
        }
        task = next;
        if (task is not null)
        {
            task.PropertyChanged += TaskChanged;
        }
    }

    private void StateChanged(object? sender, PropertyChangedEventArgs args)
    {
        switch (args.PropertyName)
        {
            // A new task redraws every part and puts the caret back in the line.
            case nameof(TabState.SelectedTask):
                Watch(state?.SelectedTask);
                model?.TaskChanged();
                RenderAll();
                FocusInput();
                break;
            // These settings appear in the status line, so it is redrawn and the model is asked to
            // refresh.
            case nameof(TabState.Model):
            case nameof(TabState.Think):
            case nameof(TabState.Mode):
            case nameof(TabState.Folder):
            case nameof(TabState.PlanFirst):
                RenderStatus();
                model?.Refresh();
                break;
            // Busy only toggles the stop button.
            case nameof(TabState.IsBusy):
                RenderStop();
                break;
        }
    }

    private void TaskChanged(object? sender, PropertyChangedEventArgs args)
    {
        switch (args.PropertyName)
        {
            // Only the model is told of a changed open question; the bar itself redraws nothing
            // here.
            case nameof(TaskItem.OpenQuestion):
                model?.QuestionChanged();
                break;
            // These three only feed the status line, so only it is redrawn.
            case nameof(TaskItem.Statuses):
            case nameof(TaskItem.PlanProgress):
            case nameof(TaskItem.ContextPercent):
                RenderStatus();
                break;
            case nameof(TaskItem.Widgets):
                RenderWidgets();
                break;
        }
    }

    /// <summary>
    /// Any kernel property redraws the status line, which shows a starting or not-running notice
    /// until the kernel is ready.
    /// </summary>
    private void KernelChanged(object? sender, PropertyChangedEventArgs args) => RenderStatus();

    private void MirrorChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only the mirror's Commands property matters here, while catalog changes refresh the
        // model whatever property changed.
        if (args.PropertyName == "Commands")
        {
            model?.Refresh();
        }
    }

    private void CatalogChanged(object? sender, PropertyChangedEventArgs args) => model?.Refresh();

    /// <summary>
    /// Account changes only affect the credit notice.
    /// </summary>
    private void AccountChanged(object? sender, PropertyChangedEventArgs args) => RenderCredit();

    private void AttachmentsChanged(object? sender, NotifyCollectionChangedEventArgs args) =>
        RenderAttachments();

    /// <summary>
    /// A language switch refreshes the model and redraws every part, since the labels are chosen
    /// through Loc.L when drawn.
    /// </summary>
    private void LanguageChanged()
    {
        model?.Refresh();
        RenderAll();
    }

    /// <summary>
    /// A new size changes line height and character width, so the box heights, the menu's name
    /// column and the status gaps are redone; widths already measured stay cached per size.
    /// </summary>
    private void TextSizeChanged()
    {
        UpdateHeights();
        RenderMenu();
        RenderStatus();
    }

    private void GivenBack(string text) => model?.GiveBack(text);

    /// <summary>The line, not the editor's idea of its line breaks.</summary>
    private static string Normalize(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');

    // The IME's own edits are not the person's choice - the half-finished
    // word does not reach the line until the composition ends.
    private void BoxTextChanged(object sender, TextChangedEventArgs args)
    {
        // Outside a composition every change is taken at once.
        if (!composing)
        {
            TakeTyping();
        }
    }

    // The line follows the box's own changes.
    private void TakeTyping()
    {
        // Before a tab is attached there is no model and typing is ignored.
        if (model is null)
        {
            return;
        }
        // Compared in normalized form, so the box's carriage returns are not a change. When the
        // text already equals the model's, as right after ModelTextSet writes it, Typed is not
        // called, which keeps a set from echoing back as typing.
        var text = Normalize(Box.Text);
        if (text != model.Text)
        {
            model.Typed(text);
        }
    }

    // The model put the line here: the box shows it and the caret goes to
    // the end. What was typed never goes through here: the box is its own
    // source while the person is at it.
    private void ModelTextSet()
    {
        // Nothing to show while detached.
        if (model is null)
        {
            return;
        }
        // Written only when the normalized text differs, so a matching set raises no TextChanged;
        // writing it does raise one, which TakeTyping then finds equal.
        if (Normalize(Box.Text) != model.Text)
        {
            Box.Text = model.Text;
        }
        // Focus and caret move to the end on every set, even when the text was already equal.
        Box.Focus(FocusState.Programmatic);
        Box.Select(Box.Text.Length, 0);
    }

    private void ModelChanged()
    {
        // Model changes only reach the menu and the placeholder; the status line has its own
        // triggers.
        RenderMenu();
        RenderPlaceholder();
    }

    /// <summary>
    /// The pixel width one character takes at this size, measured once per
    /// size through the line's own font: ten letters' width over ten.
    /// </summary>
    private double CellWidth(double size)
    {
        // Measured on first use for a size and cached; text scaling is off so the measure follows
        // the raw font size.
        if (!cellWidths.TryGetValue(size, out var width))
        {
            var probe = new TextBlock
            {
                FontFamily = Box.FontFamily,
                FontSize = size,
                Text = new string('M', 10),
                IsTextScaleFactorEnabled = false,
            };
            probe.Measure(new Windows.Foundation.Size(
                double.PositiveInfinity, double.PositiveInfinity));
            // For example, if ten letters measure 84 pixels at size 14, the width cached for 14 is
            // 8.4.
            width = probe.DesiredSize.Width / 10;
            cellWidths[size] = width;
        }
        return width;
    }

    private void UpdateHeights()
    {
        // Two lines to five, by the line height measured through the
        // line's own font with Latin and CJK letters.
        var probe = new TextBlock
        {
            FontFamily = Box.FontFamily,
            FontSize = TextSize.Body,
            Text = "Mg中",
            IsTextScaleFactorEnabled = false,
        };
        // Measured with no bounds, so the probe's height is its natural one-line height.
        probe.Measure(new Windows.Foundation.Size(
            double.PositiveInfinity, double.PositiveInfinity));
        // Rounded up to a whole pixel: a measured 18.6 becomes 19, giving a MinHeight of 38 and a
        // MaxHeight of 95.
        var line = Math.Ceiling(probe.DesiredSize.Height);
        Box.MinHeight = line * 2;
        Box.MaxHeight = line * 5;
    }

    /// <summary>
    /// Modifier state is read from the keyboard when the key arrives rather than from the event.
    /// </summary>
    private static bool IsDown(VirtualKey key) => Keys.IsDown(key);

    // Enter, arrows, Tab and Escape go to the line's model; keys the IME
    // has taken are left alone.
    private void BoxKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // While composing, or for a key the IME has claimed, the box keeps the key, so an Enter
        // inside a composition never submits.
        if (model is null || composing || args.Key == ProcessKey)
        {
            return;
        }
        // Handled follows HandleKey's answer; false lets the box do its own editing, such as
        // moving the caret.
        args.Handled = HandleKey(args.Key,
            IsDown(VirtualKey.Shift), IsDown(VirtualKey.Menu), IsDown(VirtualKey.Control));
    }

    /// <summary>
    /// Whether the line takes the key, acting on it if so.
    /// </summary>
    private bool HandleKey(VirtualKey key, bool shift, bool alt, bool control)
    {
        if (model is null)
        {
            return false;
        }
        switch (key)
        {
            // An Enter within 80 milliseconds of the composition ending is swallowed: ended at
            // tick 1000 and Enter at 1050 gives 50, under 80, so nothing is sent.
            case VirtualKey.Enter:
                // The Enter that ends a composition is the IME's.
                if (Environment.TickCount64 - composedAt < 80)
                {
                    return true;
                }
                // Shift+Enter adds a line break instead of sending; plain Enter submits, with Alt
                // passed to Submit as its flag.
                if (shift)
                {
                    InsertLineBreak();
                    return true;
                }
                model.Submit(alt);
                return true;
            case VirtualKey.Up:
                // Alt+Up always goes to the model with its second flag set, and the model's answer
                // decides whether the key is taken.
                if (alt)
                {
                    return model.Up(false, true);
                }
                // Shift or Control with Up stays with the box, for selecting.
                if (shift || control)
                {
                    return false;
                }
                // The model gets first say, told whether the caret sits at the very start with
                // nothing selected. If it declines and the caret is on the first painted line but
                // not at 0, the caret jumps to the start, so the next Up reaches the model with
                // that flag true.
                if (model.Up(Box.SelectionStart == 0 && Box.SelectionLength == 0, false))
                {
                    return true;
                }
                if (Box.SelectionStart > 0 && OnFirstLine())
                {
                    Box.Select(0, 0);
                    return true;
                }
                return false;
            case VirtualKey.Down:
                if (shift || control || alt)
                {
                    return false;
                }
                // Down mirrors Up: if the model declines and the selection ends before the text's
                // end on the last painted line, the caret jumps to the end.
                if (model.Down())
                {
                    return true;
                }
                if (Box.SelectionStart + Box.SelectionLength < Box.Text.Length && OnLastLine())
                {
                    Box.Select(Box.Text.Length, 0);
                    return true;
                }
                return false;
            case VirtualKey.Tab:
                // Tab goes to the model only with no modifier held; otherwise, or when the model
                // declines, the key is left unhandled.
                return !shift && !control && !alt && model.Tab();
            case VirtualKey.Escape:
                // Escape is taken only when the model says it acted.
                return model.Escape();
            default:
                return false;
        }
    }

    // The text box's own line break is a carriage return.
    private void InsertLineBreak()
    {
        // The selection is replaced by one carriage return and the caret placed after it: with
        // text selected from index 3, the break sits at 3 and the caret at 4.
        var index = Box.SelectionStart;
        Box.SelectedText = "\r";
        Box.Select(index + 1, 0);
    }

    private bool OnFirstLine()
    {
        // The caret's line and the first character's line count as one when their tops are within
        // a pixel. When either top is unknown it answers true, so Up still jumps to the start.
        var top = LineTop(Box.SelectionStart);
        var first = LineTop(0);
        if (top is { } t && first is { } f)
        {
            return Math.Abs(t - f) < 1;
        }
        return true;
    }

    private bool OnLastLine()
    {
        // Uses the selection's end, so a selection reaching into the last line counts as on it.
        var top = LineTop(Box.SelectionStart + Box.SelectionLength);
        var last = LineTop(Box.Text.Length);
        if (top is { } t && last is { } l)
        {
            return Math.Abs(t - l) < 1;
        }
        return true;
    }

    // Where the line holding an index is painted, or nothing when the box
    // cannot say.
    private double? LineTop(int index)
    {
        try
        {
            // An empty box has a single line at top 0, so both line checks agree.
            if (Box.Text.Length == 0)
            {
                return 0;
            }
            // At or past the end there is no character there, so the last character's
            // trailing-edge rectangle is used instead.
            return index >= Box.Text.Length
                ? Box.GetRectFromCharacterIndex(Box.Text.Length - 1, true).Top
                : Box.GetRectFromCharacterIndex(index, false).Top;
        }
        catch (Exception problem) when (problem is ArgumentException or COMException)
        {
            // Only argument and COM failures from the measurement become null; any other exception
            // still propagates.
            return null;
        }
    }

    private void BoxPaste(object sender, TextControlPasteEventArgs args)
    {
        DataPackageView content;
        try
        {
            // If the clipboard can't be read, the paste is left to the box.
            content = Clipboard.GetContent();
        }
        catch (COMException)
        {
            return;
        }
        // Files the line takes instead, and a picture becomes a picture.
        if (content.Contains(StandardDataFormats.StorageItems))
        {
            // Handled stops the box pasting on its own; the file work starts without being awaited
            // and catches its own COM errors.
            args.Handled = true;
            _ = PasteFiles(content);
        }
        else if (!content.Contains(StandardDataFormats.Text) &&
                 content.Contains(StandardDataFormats.Bitmap))
        {
            args.Handled = true;
            _ = PastePicture(content);
        }
    }

    private async Task PasteFiles(DataPackageView content)
    {
        try
        {
            // Paths of items without a file-system path are empty and left out before the files
            // are taken.
            var items = await content.GetStorageItemsAsync();
            var paths = new List<string>();
            paths.AddRange(items.Select(item => item.Path).Where(path => path.Length > 0));
            await TakeFiles(paths);
        }
        catch (COMException problem)
        {
            Log.Write($"input: could not read the files on the clipboard: {problem.Message}");
        }
    }

    private async Task PastePicture(DataPackageView content)
    {
        try
        {
            // A failed read is logged and the paste does nothing more.
            var picture = await content.GetBitmapAsync();
            await TakePicture(picture);
        }
        catch (COMException problem)
        {
            Log.Write($"input: could not read the picture on the clipboard: {problem.Message}");
        }
    }

    // Images become attachments; other files are written into the line as
    // paths.
    private async Task TakeFiles(IReadOnlyList<string> paths)
    {
        // The tab is read once up front, so a detach during the awaits below does not change which
        // tab receives the images.
        var tab = state;
        if (tab is null)
        {
            return;
        }
        var written = new List<string>();
        foreach (var path in paths)
        {
            string? imported = null;
            // Each path is tried as an image first: it must look like one and exist. If Keep
            // returns null, it falls back to the text PathText builds from it and the tab's
            // folder.
            if (AttachmentFiles.IsImage(path) && File.Exists(path))
            {
                imported = await Pictures.Keep(path);
            }
            if (imported is not null)
            {
                tab.Attach(new ImageAttachment(imported, path));
            }
            else
            {
                written.Add(AttachmentFiles.PathText(path, tab.Folder));
            }
        }
        // All written paths go in with one insert, joined by single spaces; two non-image files
        // give their two texts with one space between.
        if (written.Count > 0)
        {
            model?.Insert(string.Join(" ", written));
        }
        // The caret returns to the line even when nothing was taken.
        FocusBox();
    }

    // A picture is kept as a PNG file and attached like any other image.
    private async Task TakePicture(RandomAccessStreamReference picture)
    {
        try
        {
            // The stream stays open only for this block and is disposed when it ends.
            using var stream = await picture.OpenReadAsync();
            // A null result means nothing is attached.
            string? imported = await Pictures.KeepAsPng(stream);
            if (imported is not null)
            {
                // The attachment has no source path, since the picture came from a stream.
                state?.Attach(new ImageAttachment(imported, null));
            }
        }
        catch (COMException problem)
        {
            Log.Write($"input: could not read a picture: {problem.Message}");
        }
        FocusBox();
    }

    private void FocusBox()
    {
        Box.Focus(FocusState.Programmatic);
        Box.Select(Box.Text.Length, 0);
    }

    /// <summary>
    /// Redraws every part from current state, for a new tab, task or language.
    /// </summary>
    private void RenderAll()
    {
        RenderMenu();
        RenderPlaceholder();
        RenderCredit();
        RenderWidgets();
        RenderAttachments();
        RenderStatus();
        RenderStop();
    }

    /// <summary>
    /// One row's slot in the command menu, built once.
    /// </summary>
    private (Button, TextBlock, TextBlock, TextBlock) MakeRow(int slot)
    {
        // Name, title and value stay on one line each; name and title are
        // cut short with an ellipsis.
        var name = new TextBlock
        {
            Foreground = Ui.Brush("BlueBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        };
        // Titles sit in the star column, so they take whatever width the name and value leave.
        var title = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        };
        // Values keep their full text and a left margin apart from the title.
        var value = new TextBlock
        {
            Foreground = Ui.Brush("DimBrush"),
            TextWrapping = TextWrapping.NoWrap,
            Margin = new Thickness(26, 0, 0, 0),
        };
        // Three columns: names at auto width (RenderMenu sets each name's Width to one shared
        // value), titles taking the rest, values sized to fit.
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(title, 1);
        Grid.SetColumn(value, 2);
        grid.Children.Add(name);
        grid.Children.Add(title);
        grid.Children.Add(value);
        var button = new Button
        {
            Style = (Style)Resources["MenuRowStyle"],
            Content = grid,
            Visibility = Visibility.Collapsed,
        };
        // Offset 0 keeps the row at the body text size.
        TextSize.SetOffset(button, 0);
        AutomationProperties.SetAutomationId(button, "CommandMenuRow");
        button.Click += (_, _) =>
        {
            // The slot is captured, not the row, so the same button chooses whatever row the
            // current page shows: slot 2 with FirstVisible 8 chooses row 10.
            if (model is not null)
            {
                // The slot's row on the model's current page.
                model.Choose(model.FirstVisible + slot);
                FocusBox();
            }
        };
        // Rows are added in slot order, so slot 0 is the top of the menu.
        MenuRows.Children.Add(button);
        return (button, name, title, value);
    }

    private void RenderMenu()
    {
        var rows = model?.Rows ?? Array.Empty<MenuRow>();
        // The menu shows only when it is open and has at least one row; otherwise the panel hides
        // and the slots keep their old contents.
        var showing = model is { Menu.IsOpen: true } && rows.Count > 0;
        MenuPanel.Visibility = Ui.Show(showing);
        if (!showing || model is null)
        {
            return;
        }
        // Every slot's name column gets one width, the widest name's cells times the body cell
        // width plus 6: 12 cells at 8.4 pixels give 106.8.
        var first = model.FirstVisible;
        // The name column is as wide as the names need, so the titles line up.
        var nameWidth = MenuRow.NameCells(rows) * CellWidth(TextSize.Body) + 6;
        var highlight = Ui.Brush("SelectionBrush");
        var clear = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        for (var slot = 0; slot < rowSlots.Count; slot++)
        {
            var (button, name, title, value) = rowSlots[slot];
            // Slot s shows row FirstVisible + s: with 10 rows and FirstVisible 4, slots 0 to 5
            // show rows 4 to 9 and slots 6 and 7 collapse.
            var index = first + slot;
            if (index >= rows.Count)
            {
                button.Visibility = Visibility.Collapsed;
                continue;
            }
            var row = rows[index];
            button.Visibility = Visibility.Visible;
            // The highlight is compared by absolute row index, not slot.
            button.Background = index == model.Highlight ? highlight : clear;
            name.Width = nameWidth;
            name.Text = row.Name;
            title.Text = row.Title;
            value.Text = row.Value;
            value.Visibility = Ui.ShowText(row.Value);
            // The spoken name joins name and title with a space; the value is left out.
            AutomationProperties.SetName(button, row.Name + " " + row.Title);
        }
        MenuHint.Text = model.MenuHint;
    }

    // The placeholder the box shows now.
    private string placeholder = "";

    private void RenderPlaceholder()
    {
        // The box's placeholder is only set when it changes.
        var next = model?.Placeholder ?? "";
        // Compared with the last value set rather than the box, so the box is written only when
        // the model's placeholder changes.
        if (next != placeholder)
        {
            placeholder = next;
            Box.PlaceholderText = next;
        }
    }

    private void RenderCredit()
    {
        var account = App.Kernel.Mirror.Account;
        // The credit panel shows only while the account is out of credit, with its notice or
        // nothing.
        CreditPanel.Visibility = Ui.Show(account.OutOfCredit);
        CreditText.Text = account.CreditNotice ?? "";
    }

    private void RenderWidgets()
    {
        // Each call clears and rebuilds the panel's lines and hides the panel when there are none.
        void Fill(StackPanel panel, IReadOnlyList<string> lines)
        {
            panel.Children.Clear();
            foreach (var line in lines)
            {
                var block = new TextBlock
                {
                    Text = line,
                    Foreground = Ui.Brush("DimBrush"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextWrapping = TextWrapping.NoWrap,
                    // Monochrome glyphs.
                    IsColorFontEnabled = false,
                };
                TextSize.SetOffset(block, -1);
                panel.Children.Add(block);
            }
            panel.Visibility = Ui.Show(lines.Count > 0);
        }
        // The same task gives two lists: lines asked for with false fill the panel above the line,
        // with true the one below.
        Fill(WidgetsAbove, StatusLine.WidgetLines(task, false));
        Fill(WidgetsBelow, StatusLine.WidgetLines(task, true));
    }

    private void RenderAttachments()
    {
        // The strip is rebuilt from scratch on every attachment change.
        AttachmentStrip.Children.Clear();
        // A snapshot list, so numbering stays fixed while removals change the collection.
        var images = state?.Attachments.ToList() ?? new List<ImageAttachment>();
        for (var index = 0; index < images.Count; index++)
        {
            var image = images[index];
            // Numbers count from 1 in list order, so the third attachment reads as image 3
            // followed by its name, in the current language.
            var label = Loc.L(
                $"图 {index + 1} {AttachmentFiles.Name(image)}",
                $"Image {index + 1} {AttachmentFiles.Name(image)}");
            var show = Link(label, "BlueBrush", -1, "AttachmentOpen");
            show.Click += (_, _) => FileActions.OpenImage(image);
            var remove = Link("✕", "DimBrush", -1, "AttachmentRemove");
            // Each handler captures its own image, not an index, so it removes that attachment
            // even after others shift; the removal's CollectionChanged then redraws the strip.
            remove.Click += (_, _) =>
            {
                state?.Attachments.Remove(image);
                FocusBox();
            };
            AttachmentStrip.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { show, remove },
            });
        }
        AttachmentStrip.Visibility = Ui.Show(images.Count > 0);
    }

    private void RenderStatus()
    {
        static TextBlock Dim(string text)
        {
            var block = new TextBlock
            {
                Text = text,
                Foreground = Ui.Brush("DimBrush"),
                TextWrapping = TextWrapping.NoWrap,
            };
            TextSize.SetOffset(block, -2);
            return block;
        }

        // Cleared first; with no host the line stays empty.
        StatusBar.Children.Clear();
        if (host is null)
        {
            return;
        }
        var kernel = App.Kernel;
        // No notice once the kernel is ready; while not ready, a starting notice when no problem
        // is recorded, otherwise a not-running notice.
        var problem = kernel.IsReady ? null
            : kernel.Problem is null
                ? Loc.L("Ralvotor 正在启动…", "Ralvotor is starting…")
                : Loc.L("Ralvotor 的内核没有在运行", "Ralvotor's engine is not running");
        var segments = StatusLine.Segments(host, problem);
        // The dot is spaced one character on each side.
        var gap = CellWidth(TextSize.At(-2));
        // The gap is one character at the status size, two steps below body, on each side of a
        // dot: a 7-pixel cell gives 7 pixels each side. A dot precedes every segment but the
        // first, so n segments get n - 1 dots.
        for (var index = 0; index < segments.Count; index++)
        {
            if (index > 0)
            {
                var dot = Dim(Separator);
                dot.Margin = new Thickness(gap, 0, gap, 0);
                StatusBar.Children.Add(dot);
            }
            var segment = segments[index];
            // Read segments are plain text and cannot be clicked.
            if (segment.Action == StatusAction.Read)
            {
                var read = Dim(segment.Text);
                AutomationProperties.SetAutomationId(read, segment.Id);
                StatusBar.Children.Add(read);
                continue;
            }
            var link = Link(segment.Text, "DimBrush", -2, segment.Id);
            // Copied into a local so each link's handler keeps its own action.
            var action = segment.Action;
            link.Click += (_, _) => StatusClicked(action);
            // The folder segment also answers a context request with the folder menu.
            if (action == StatusAction.ChooseFolder)
            {
                link.ContextRequested += FolderMenu;
            }
            StatusBar.Children.Add(link);
        }
    }

    // Clicking the status text does what its words say: the folder is
    // changed, the commands list opens, the model or the mode moves on.
    private void StatusClicked(StatusAction action)
    {
        // Both model and host are needed; when either is missing, the click does nothing, not even
        // refocus.
        if (model is null)
        {
            return;
        }
        if (host is null)
        {
            return;
        }
        switch (action)
        {
            case StatusAction.ChooseFolder:
                host.ChooseFolder();
                break;
            case StatusAction.OpenCommands:
                model.OpenCommands();
                break;
            case StatusAction.ChooseModel:
                model.Open(SlashCommand.Model);
                break;
            case StatusAction.ChooseThink:
                model.Open(SlashCommand.Think);
                break;
            case StatusAction.ChooseMode:
                model.Open(SlashCommand.Mode);
                break;
            case StatusAction.TogglePlan:
                model.TogglePlan();
                break;
            case StatusAction.ShowSession:
                model.ShowSession();
                break;
        }
        // Focus goes back to the line after any action.
        FocusBox();
    }

    // The folder's own menu, opened where it was asked for.
    private void FolderMenu(UIElement sender, ContextRequestedEventArgs args)
    {
        // Detached, the request is left unhandled.
        var menu = FolderMenu();
        if (menu is null)
        {
            return;
        }
        args.Handled = true;
        // A pointer request has a position and the menu opens there; without one, the menu opens
        // at the link.
        if (args.TryGetPosition(sender, out var point))
        {
            menu.ShowAt(sender, new FlyoutShowOptions { Position = point });
        }
        else
        {
            menu.ShowAt((FrameworkElement)sender);
        }
    }

    /// <summary>
    /// The folder's own menu: change the folder, or open it in File Explorer.
    /// </summary>
    internal MenuFlyout? FolderMenu()
    {
        // No menu without a tab and a host.
        if (state is not { } tab || host is null)
        {
            return null;
        }
        // The folder is read once, so Open in File Explorer opens the folder current when the menu
        // was built, even if the tab's folder changes before the click.
        var folder = tab.Folder;
        var menu = RalvotorLook.FollowFlyout(UiLanguage.Follow(new MenuFlyout()));
        var change = new MenuFlyoutItem
        {
            Text = Loc.L("更换文件夹…", "Change folder…"),
            Icon = new FontIcon { Glyph = "\uE8B7" },
        };
        AutomationProperties.SetAutomationId(change, "StatusChangeFolder");
        // The host is looked up at click time and null-checked, since the bar may be detached by
        // then.
        change.Click += (_, _) => host?.ChooseFolder();
        var reveal = new MenuFlyoutItem
        {
            Text = Loc.L("在文件资源管理器中打开", "Open in File Explorer"),
            Icon = new FontIcon { Glyph = "\uE838" },
        };
        AutomationProperties.SetAutomationId(reveal, "StatusOpenFolder");
        reveal.Click += (_, _) => Shell.OpenMade(folder);
        menu.Items.Add(change);
        menu.Items.Add(reveal);
        return menu;
    }

    private void RenderStop()
    {
        // Hidden while not busy and while no tab is attached.
        StopButton.Visibility = Ui.Show(state?.IsBusy ?? false);
    }

    // A clickable text in the bar's look, found by its automation id.
    private static LinkButton Link(string text, string brush, double offset, string id)
    {
        var label = new TextBlock { Text = text, TextWrapping = TextWrapping.NoWrap };
        var button = new LinkButton
        {
            Content = label,
            Foreground = Ui.Brush(brush),
            // Clicking it leaves the keyboard focus in the input box.
            AllowFocusOnInteraction = false,
        };
        TextSize.SetOffset(button, offset);
        // The automation name equals the visible text, so screen readers say what is shown.
        AutomationProperties.SetAutomationId(button, id);
        AutomationProperties.SetName(button, text);
        return button;
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        // Stops the tab's work, if a tab is attached, then returns the caret to the line.
        state?.Stop();
        FocusBox();
    }

    // Opens Settings on the account page, at the top-up card.
    private void TopUp_Click(object sender, RoutedEventArgs e)
    {
        // Only opens Settings; the bar reacts to credit changes through AccountChanged.
        App.Current.OpenSettings("account", "topUp");
    }

    // The pill's shape: whatever the button's height, the corners close.
    private void TopUpPill_SizeChanged(object sender, SizeChangedEventArgs e) =>
        TopUpPill.CornerRadius = new CornerRadius(e.NewSize.Height / 2);
}
