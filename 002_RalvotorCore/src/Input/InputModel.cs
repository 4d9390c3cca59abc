using System.Collections.ObjectModel;
using Ralvotor.Core.Model;
namespace Ralvotor.Core.Input;
/// <summary>The entire state of the input, including /commands, models and prompt history. Kept below the view, so it runs headless.</summary>
public sealed class InputModel
{
    public const int VisibleRows = 8;
    private readonly IInputHost host;
    public FileIndex Files { get; } = new();
    /// <summary>
    /// This list is static, so every InputModel shares it. It holds at most 100 prompts, and the
    /// oldest is dropped first.
    /// </summary>
    private static readonly List<string> recent = new();
    private int? historyIndex;
    private string draft = "";
    private bool replaced;
    private string synced = "";
    private string? questionId;
    private IReadOnlyList<MenuRow>? rows;
    public InputModel(IInputHost host)
    {
        this.host = host;
        // A change to the file index makes the cached rows stale, so they are rebuilt on next use.
        Files.Changed += () => { rows = null; Changed?.Invoke(); };
    }
    public event Action? TextSet;
    public event Action? Changed;
    /// <summary>Prompts sent in the last while, newest last — for Up and Down.</summary>
    public static IReadOnlyList<string> RecentInputs => recent;
    public string Text { get; private set; } = "";
    public MenuState Menu { get; private set; } = MenuState.Closed;
    public int Highlight { get; private set; }
    /// <summary>The open menu's rows, filtered by what is typed. Built on demand and cached until something changes.</summary>
    public IReadOnlyList<MenuRow> Rows => rows ??= MakeRows();
    /// <summary>
    /// Scrolls just far enough to keep Highlight on screen, but never past the last full page. With
    /// 20 rows and Highlight 10 this gives min(max(0, 3), 12) = 3, so rows 3 to 10 are shown.
    /// </summary>
    public int FirstVisible => Math.Min(Math.Max(0, Highlight - VisibleRows + 1), Math.Max(0, Rows.Count - VisibleRows));
    /// <summary>These menus insert the chosen name into the box, so that what is typed after becomes its argument. The others act.</summary>
    public bool Completes => Menu.Kind is MenuKind.Commands or MenuKind.Files;
    public string MenuHint => (Completes
        ? Localizer.L("↑↓ 选择 · Tab 补全 · 回车确定 · Esc 关闭", "↑↓ to choose · Tab to complete · Enter to confirm · Esc to close")
        : Localizer.L("↑↓ 选择 · 回车确定 · Esc 关闭", "↑↓ to choose · Enter to confirm · Esc to close")) +
        (Rows.Count > VisibleRows ? $" · {Highlight + 1}/{Rows.Count}" : "");
    /// <summary>What to show in the empty box while a question waits for typed text: its hint, or else a general prompt.</summary>
    public string Placeholder
    {
        get
        {
            if (host.Task?.OpenQuestion is not { Question.TakesText: true } q) return "";
            if (q.Hint.Length != 0) return q.Hint;
            return Localizer.L("在这里输入回答，回车提交", "Type your answer here, Enter to send");
        }
    }
    /// <summary>Remembers a sent prompt for Up, skipping an immediate duplicate.</summary>
    public static void Remember(string text)
    {
        if (text.Length == 0 || (recent.Count > 0 && recent[^1] == text)) return;
        recent.Add(text);
        if (recent.Count > 100) recent.RemoveAt(0);
    }
    /// <summary>The user changed the box. Do not write it back into it.</summary>
    public void Typed(string text)
    {
        Text = text;
        Done(raiseTextSet: false);
    }
    /// <summary>Rebuilds the rows after something else changed them.</summary>
    public void Refresh()
    {
        rows = null;
        Changed?.Invoke();
    }
    /// <summary>There is a different task now, so a half-typed answer and an open menu are not theirs.</summary>
    public void TaskChanged()
    {
        Menu = MenuState.Closed;
        historyIndex = null;
        Done();
        QuestionChanged();
    }
    /// <summary>Put the question's suggestion in the box, once, and only if there is nothing there.</summary>
    public void QuestionChanged()
    {
        var current = host.Task?.OpenQuestion;
        // A question already handled is not handled again, so clearing the box does not bring its
        // suggestion back.
        if (current?.Id == questionId) return;
        questionId = current?.Id;
        var prefill = current?.Question?.Prefill;
        // The suggestion is put in only the first time this question is seen, and never over text
        // the user has already typed.
        if (prefill is not null && Text.Length == 0) Replace(prefill);
        Done();
    }
    /// <summary>Take back what allowed no question.</summary>
    public void GiveBack(string text)
    {
        if (text.Length == 0) return;
        // Returned text goes before whatever is in the box, on a line of its own.
        Replace(Text.Length == 0 ? text : text + "\n" + Text);
        Done();
    }
    /// <summary>Put something typed elsewhere into the box, at the end, with a separating space.</summary>
    public void Insert(string text)
    {
        // A space goes before the inserted text only when it is needed, and one always follows it:
        // "hi" plus "x" gives "hi x ".
        Replace(Text + (Text.Length == 0 || char.IsWhiteSpace(Text[^1]) ? "" : " ") + text + " ");
        Done();
    }
    /// <summary>With Alt, takes back what is queued. Otherwise moves in the menu, among a question's options, or through
    /// prompts sent before.</summary>
    public bool Up(bool caretAtStart, bool alt = false)
    {
        if (alt)
        {
            // Alt+Up is handled only when the task has queued lines. Otherwise the key is left to
            // the box.
            if (host.Task?.Lines.Any(line => line.Queued) != true) return false;
            host.TakeBack();
            return true;
        }
        var handled = Move(-1) || Pick(-1) || Browse(-1, caretAtStart);
        Done();
        return handled;
    }
    public bool Down()
    {
        var handled = Move(1) || Pick(1) || Browse(1, false);
        Done();
        return handled;
    }
    /// <summary>Completes a /command or an @file. Send decides the rest. Refuses where there is nothing typed to complete, so
    /// that Tab stays free everywhere else in the box.</summary>
    public bool Tab()
    {
        var rows = Rows;
        // Tab is only for completing menus with a row in range. Anything else returns false, so
        // the box keeps Tab for itself.
        if (!Completes || Highlight < 0 || Highlight >= rows.Count) return false;
        if (Menu.Kind == MenuKind.Files) Choose(rows[Highlight]);
        else { Replace(rows[Highlight].Name + " "); SetMenu(MenuState.Closed); }
        Done();
        return true;
    }
    /// <summary>First closes the menu, then declines the question if one is waiting, then stops a running task.</summary>
    public bool Escape()
    {
        var handled = EscapeCore();
        Done();
        return handled;
    }
    private bool EscapeCore()
    {
        switch (Menu.Kind)
        {
            case MenuKind.Files:
            case MenuKind.Forks:
                SetMenu(MenuState.Closed);
                return true;
            case MenuKind.Options:
                SetMenu(MenuState.Closed);
                return true;
            case MenuKind.Commands:
                SetMenu(MenuState.Closed);
                // Leaving the command menu also clears the command word, or typing the slash would
                // reopen the menu straight away.
                Replace("");
                return true;
            default:
                // A waiting question gets declined.
                if (host.Task is { OpenQuestion.Question: not null } declined)
                {
                    host.Answer(declined, false, declined.OpenQuestion);
                    return true;
                }
                if (host.Task is { IsBusy: true })
                {
                    host.Stop();
                    return true;
                }
                return false;
        }
    }
    public void Submit(bool later = false)
    {
        SubmitCore(later);
        Done();
    }
    private void SubmitCore(bool later)
    {
        if (Menu.IsOpen)
        {
            var rows = Rows;
            // With a menu open, Enter acts on the highlighted row. It sends the text only when
            // there is no row to act on.
            if (Highlight >= 0 && Highlight < rows.Count) { Choose(rows[Highlight]); return; }
            SetMenu(MenuState.Closed);
        }
        var text = Text;
        var task = text.Trim();
        var images = host.Attachments.ToList();
        // A box with no text and no images sends nothing. Instead the current task gets an
        // accepting answer with no question given.
        if (task.Length == 0 && images.Count == 0)
        {
            if (host.Task is { } answering) host.Answer(answering, true, null);
            return;
        }
        Replace("");
        historyIndex = null;
        draft = "";
        host.Attachments.Clear();
        // Every command is a single word, so the second word starts an argument. Anything else goes to Send.
        if (task.StartsWith('/') && images.Count == 0)
        {
            var body = task[1..];
            // This finds the first whitespace, of any kind. For "/name  New title", typed is
            // "name" and the argument is "New title" once trimmed.
            var parts = body.ToList().FindIndex(char.IsWhiteSpace);
            var typed = parts < 0 ? body : body[..parts];
            if (typed.Length > 0 && SlashCommands.Named(typed) is { } command)
            {
                Run(command, parts < 0 ? "" : body[(parts + 1)..].Trim());
                return;
            }
        }
        // When the host refuses to send, the untrimmed text and the attachments go back, so that
        // nothing the user wrote is lost.
        if (!SendOut(task, later, images)) { Replace(text); images.ForEach(host.Attachments.Add); }
    }
    /// <summary>A row was clicked.</summary>
    public void Choose(int index)
    {
        var rows = Rows;
        if (index >= 0 && index < rows.Count) Choose(rows[index]);
        Done();
    }
    /// <summary>Opens a command's options, clearing a bare command word from the box.</summary>
    public void Open(SlashCommand command)
    {
        // Only a bare command word is cleared. A command with an argument already typed is left
        // alone.
        if (IsCommandWord(Text)) Replace("");
        SetMenu(MenuState.Options(command));
        Done();
    }
    /// <summary>Opens the list of commands, as typing a slash into an empty box does.</summary>
    public void OpenCommands()
    {
        if (Text.Length == 0 || IsCommandWord(Text)) Replace("/");
        Done();
    }
    public void TogglePlan() => host.TogglePlan();
    public void ShowSession() => host.ShowSession();
    /// <summary>
    /// Any menu change resets the highlight to the first row and drops the cached rows.
    /// </summary>
    private void SetMenu(MenuState menu) { Menu = menu; Highlight = 0; rows = null; }
    /// <summary>The whole of the box is still a command word: a slash and no whitespace.</summary>
    private static bool IsCommandWord(string text) => text.StartsWith('/') && !text.Any(char.IsWhiteSpace);
    /// <summary>The word at the end of the box, without its @, if it is an <c>@file</c> mention.</summary>
    public static string? FileQuery(string text)
    {
        // This walks back to the last whitespace. "see @src/a" gives "src/a", and "hi @" gives "".
        // Text ending in a space gives null, which closes the file menu. A quoted mention, @"my docs/", is one
        // word, spaces and all, and comes back with its quotes.
        var quoted = text.EndsWith('"') ? text.LastIndexOf("@\"", StringComparison.Ordinal) : -1;
        if (quoted >= 0 && text.IndexOf('"', quoted + 2) == text.Length - 1) return text[(quoted + 1)..];
        var left = text.Length;
        while (left > 0 && !char.IsWhiteSpace(text[left - 1])) left--;
        var word = text[left..];
        return word.StartsWith('@') ? word[1..] : null;
    }
    private void SyncMenu()
    {
        // While a command's options are open, a bare command word in the box leaves them open
        // instead of swapping them for the command list.
        if (IsCommandWord(Text)) { if (Menu.Kind != MenuKind.Options) SetMenu(MenuState.Commands); return; }
        if (FileQuery(Text) is not null)
        {
            // An options menu is never replaced by the file menu.
            if (Menu.Kind == MenuKind.Options) return;
            Files.Refresh(host.Folder);
            SetMenu(MenuState.Files);
            return;
        }
        // A command or file menu closes once the box no longer asks for it; the fork menu closes once something is typed.
        if (Menu.Kind is MenuKind.Commands or MenuKind.Files || Menu.Kind == MenuKind.Forks && Text.Length > 0)
            SetMenu(MenuState.Closed);
    }
    private IReadOnlyList<MenuRow> MakeRows()
    {
        var current = Localizer.L("当前", "Current");
        switch (Menu.Kind)
        {
            case MenuKind.Commands:
            {
                var all = SlashCommands.All.Select(command =>
                        new MenuRow(SlashCommands.Word(command), SlashCommands.Name(command), SlashCommands.Title(command), CurrentValue(command)))
                    .Concat(host.PiCommands.Where(command => SlashCommands.NamedExactly(command.Name) is null)
                        .Select(command => new MenuRow("pi:" + command.Name, "/" + command.Name, command.Note, SlashCommands.SourceLabel(command.Source))))
                    .ToList();
                var typed = (Text.StartsWith('/') ? Text[1..] : Text).ToLowerInvariant();
                if (typed.Length == 0) return all;
                // Rows whose name, without its slash, starts with what is typed come first. Rows
                // that only contain it come after them, and the begins check keeps them from
                // appearing twice. The contains check runs against the name with its slash, so
                // typing "od" still finds "/model".
                var begins = all.Where(row => row.Name[1..].ToLowerInvariant().StartsWith(typed, StringComparison.Ordinal)).ToList();
                var contains = all.Where(row => row.Name.ToLowerInvariant().Contains(typed, StringComparison.Ordinal) && !begins.Contains(row));
                return [.. begins, .. contains];
            }
            case MenuKind.Options:
                switch (Menu.Command)
                {
                    case SlashCommand.Model:
                        return [.. host.Models.Select(option
                            => new MenuRow(option.Id, option.Name, option.Note, option.Equals(host.Model) ? current : ""))];
                    case SlashCommand.Think:
                        return [.. host.Model.Think.Select(level
                            => new MenuRow(level.Wire(), level.Label(), level.Note(), level == host.Think ? current : ""))];
                    case SlashCommand.Mode:
                        return [.. Enum.GetValues<RunMode>().Select(mode
                            => new MenuRow(mode.Wire(), mode.Label(), mode.Note(), mode == host.Mode ? current : ""))];
                }
                break;
            case MenuKind.Forks:
                var turns = (host.Task?.Lines ?? new ObservableCollection<TranscriptLine>())
                    .Where(line => line.Kind == LineKind.User && !line.Queued).ToList();
                // Messages are numbered from the oldest, then shown newest first. Queued messages
                // are left out, since they have not been sent yet.
                return [.. turns.Select((line, index) => new MenuRow(
                    line.Id,
                    Localizer.L($"第 {index + 1} 句", $"Message {index + 1}"),
                    line.Text.Replace('\n', ' '),
                    "")).Reverse()];
            case MenuKind.Files:
                return [.. Files.Matches((FileQuery(Text) ?? "").Trim('"'), 20).Select(path =>
                {
                    var folder = path.EndsWith('/');
                    var trimmed = folder ? path[..^1] : path;
                    var at = trimmed.LastIndexOf('/');
                    // A path ending in "/" is a folder. For "src/app/" the row reads "app/" with
                    // "src" as its note. For a top-level "a.txt", the at index is -1, so the name
                    // is "a.txt" and the note is empty.
                    return new MenuRow(path, trimmed[(at + 1)..] + (folder ? "/" : ""), at < 0 ? "" : trimmed[..at], "");
                })];
        }
        return Array.Empty<MenuRow>();
    }
    /// <summary>What a row would now show as the current value, if anything says so.</summary>
    private string CurrentValue(SlashCommand command) => command switch
    {
        SlashCommand.Model => host.Model.Name,
        SlashCommand.Think => host.Think.Label(),
        SlashCommand.Mode => host.Mode.Label(),
        SlashCommand.Folder => RalvotorPaths.Label(host.Folder),
        SlashCommand.Plan => host.PlanFirst ? Localizer.L("已开", "On") : "",
        _ => ""
    };
    private bool Move(int delta)
    {
        var rows = Rows;
        if (!Menu.IsOpen || rows.Count == 0) return false;
        // Wraps in both directions. The extra "+ rows.Count" keeps C#'s negative remainder in
        // range: with 5 rows and Highlight 0, moving by -1 gives ((-1 % 5) + 5) % 5 = 4, the last
        // row.
        Highlight = ((Highlight + delta) % rows.Count + rows.Count) % rows.Count;
        return true;
    }
    private bool Pick(int delta)
    {
        // Up and Down move among a question's options only when no menu is open and the box is
        // empty. This way they never take those keys from the menu or from typed text.
        if (!Menu.IsOpen && Text.Length <= 0 && host.Task?.OpenQuestion?.Question is { Options.Count: > 0 } question)
        {
            question.Move(delta);
            return true;
        }
        return false;
    }
    /// <summary>Sets the text from here, so that the box is told to show it.</summary>
    private void Replace(string text)
    {
        Text = text;
        replaced = true;
        rows = null;
    }
    /// <summary>Brings the menu in line with the text, tells the box of text set from here, and raises Changed.</summary>
    private void Done(bool raiseTextSet = true)
    {
        // The menu is brought in line with the text only when the text differs from the last text
        // seen, so repeated calls cost nothing.
        if (Text != synced)
        {
            synced = Text;
            rows = null;
            SyncMenu();
        }
        // A typed change is not echoed back to the box. The flag is still cleared, so that a later
        // Done does not raise TextSet for that change.
        if (replaced && raiseTextSet) { replaced = false; TextSet?.Invoke(); }
        replaced = false;
        Changed?.Invoke();
    }
    /// <summary>Up and Down walk prompts sent before, once the box is empty or the caret is at its start. A draft is put back on the way down.</summary>
    private bool Browse(int delta, bool caretAtStart)
    {
        if (Menu.IsOpen) return false;
        var history = host.Task?.History ?? RecentInputs;
        // The walk through history goes on only while the box still holds the entry it last put
        // there. Once that entry is edited, the walk restarts from the newest prompt, and the edit
        // becomes the new draft.
        if (historyIndex is { } current && current >= 0 && current < history.Count && Text == history[current])
        {
            var next = current + delta;
            if (next >= history.Count) { historyIndex = null; Replace(draft); }
            else if (next >= 0) { historyIndex = next; Replace(history[next]); }
            else replaced = true;
            return true;
        }
        historyIndex = null;
        // Down never starts a walk. Up starts one only when the box is empty or the caret is at
        // its start, so that Up can still move the caret in a box with several lines.
        if (delta >= 0 || history.Count == 0 || Text.Length != 0 && !caretAtStart) return false;
        // The half-typed text is kept, so that going down past the newest entry brings it back.
        draft = Text;
        historyIndex = history.Count - 1;
        Replace(history[^1]);
        return true;
    }
    /// <summary>What a command does once chosen.</summary>
    private void Run(SlashCommand command, string argument)
    {
        var wanted = argument.ToLowerInvariant();
        SetMenu(MenuState.Closed);
        switch (command)
        {
            case SlashCommand.Model:
                // An exact id or lowercase name match is tried first, then a name that contains
                // the argument. An empty argument is excluded from the contains match, so "/model"
                // alone opens the list of models.
                if ((host.Models.FirstOrDefault(each => each.Id == wanted || each.Name.ToLowerInvariant() == wanted)
                    ?? host.Models.FirstOrDefault(each => wanted.Length > 0 && each.Name.ToLowerInvariant().Contains(wanted, StringComparison.Ordinal))) is { } model)
                    Set(model);
                else SetMenu(MenuState.Options(command));
                return;
            case SlashCommand.Think:
                // The wire name is compared in lowercase, but the label is compared with the
                // argument exactly as typed.
                var levels = host.Model.Think.Where(each => each.Wire() == wanted || each.Label() == argument).ToList();
                if (levels.Count > 0) Set(levels[0]);
                else SetMenu(MenuState.Options(command));
                return;
            case SlashCommand.Mode:
                var modes = Enum.GetValues<RunMode>().Where(each => each.Wire() == wanted || each.Label() == argument).ToList();
                if (modes.Count > 0) Set(modes[0]);
                else SetMenu(MenuState.Options(command));
                return;
            case SlashCommand.Folder:
                host.ChooseFolder();
                return;
            case SlashCommand.Plan:
                if (argument.Length == 0) { host.TogglePlan(); return; }
                // The argument is sent with planning switched on; if it cannot be sent, the switch goes back.
                var oneTurn = !host.PlanFirst;
                if (oneTurn) host.TogglePlan();
                if (!SendOut(argument, false, Array.Empty<ImageAttachment>()))
                {
                    if (oneTurn) host.TogglePlan();
                    // On failure the whole command goes back into the box, so that it can be sent
                    // again.
                    Replace(SlashCommands.Name(command) + " " + argument);
                }
                return;
            case SlashCommand.Compact:
                host.Compact(argument);
                return;
            case SlashCommand.Session:
                host.ShowSession();
                return;
            case SlashCommand.Name:
                if (host.Task is { } named)
                {
                    // Without a name this only shows a hint, and the task keeps its title.
                    if (argument.Length == 0) { host.Note(Localizer.L("在 /name 后面写上新名字，例如 /name 官网改版", "Write the new name after /name, for example /name Website redesign")); return; }
                    host.Rename(named, argument);
                    host.Note(Localizer.L($"任务改名为「{named.Title}」", $"Task renamed to \"{named.Title}\""));
                }
                return;
            case SlashCommand.Fork:
                if (host.Task is { Lines: var lines } && lines.Any(line => line.Kind == LineKind.User)) SetMenu(MenuState.Forks);
                else host.Note(Localizer.L("这个任务还没有对话，没法从中另开", "This task has no conversation yet, so there is nothing to start a new task from"));
                return;
            case SlashCommand.Clone:
                if (host.Task is { } cloned) host.Duplicate(cloned);
                return;
            case SlashCommand.Export:
                if (host.Task is { } exported) host.Export(exported);
                return;
            case SlashCommand.Copy:
                if (host.Task is { } asked) host.CopyLastReply(asked);
                return;
            case SlashCommand.Help:
                host.Note(SlashCommands.HelpText());
                return;
        }
    }
    /// <summary>Changes the model. Mid-task the change takes effect with the next message rather than the one already off.</summary>
    private void Set(ModelOption option)
    {
        host.SetModel(option);
        host.Note(host.Task?.IsBusy == true
            ? Localizer.L("模型换成了 " + option.Name + "，从下一句话开始用", "Model changed to " + option.Name + ", starting with the next message")
            : Localizer.L("模型换成了 " + option.Name, "Model changed to " + option.Name));
    }
    private void Set(ThinkLevel level)
    {
        host.SetThink(level);
        host.Note(Localizer.L($"思考强度调成了「{level.Label()}」", $"Thinking set to {level.Label()}"));
    }
    private void Set(RunMode mode)
    {
        host.SetMode(mode);
        host.Note(Localizer.L($"切换到{mode.Label()}模式：{mode.Note()}", $"Switched to {mode.Label()} mode: {mode.Note()}"));
    }
    private void Choose(MenuRow row)
    {
        switch (Menu.Kind)
        {
            case MenuKind.Commands:
            {
                // A command that takes an argument goes into the box to be completed, unless it is already typed out; the rest run.
                if (SlashCommands.NamedExactly(row.Id) is { } command)
                {
                    // Choosing a command that takes text completes it in the box. Only when the
                    // box already holds the whole command, in any case, does it run at once with
                    // no argument.
                    if (SlashCommands.TakesText(command) && Text.ToLowerInvariant() != SlashCommands.Name(command))
                        { Replace(SlashCommands.Name(command) + " "); SetMenu(MenuState.Closed); }
                    else { Replace(""); Run(command, ""); }
                }
                else { Replace(row.Name + " "); SetMenu(MenuState.Closed); }
                return;
            }
            case MenuKind.Forks:
                SetMenu(MenuState.Closed);
                if (host.Task is { } forking && forking.Lines.FirstOrDefault(line => line.Id == row.Id) is { } at)
                    host.Branch(forking, at);
                return;
            case MenuKind.Files:
            {
                // Replaces the @word at the end of the box with the mention. A folder keeps the menu open, so that its
                // contents can be chosen next.
                var query = "@" + FileQuery(Text);
                // The text may have moved on since the menu was built. If it no longer ends with
                // this @word, nothing is replaced.
                if (!Text.EndsWith(query, StringComparison.Ordinal)) return;
                var folder = row.Id.EndsWith('/');
                // A path that contains a space is quoted, so that the mention stays a single word.
                var mention = row.Id.Contains(' ') ? "@\"" + row.Id + "\"" : "@" + row.Id;
                // A folder gets no trailing space, so the @word stays open and the file menu shows
                // that folder's contents next.
                Replace(Text[..^query.Length] + mention + (folder ? "" : " "));
                if (!folder) SetMenu(MenuState.Closed);
                Highlight = 0;
                return;
            }
            case MenuKind.Options:
            {
                var command = Menu.Command;
                SetMenu(MenuState.Closed);
                switch (command)
                {
                    case SlashCommand.Model when host.Models.FirstOrDefault(option => option.Id == row.Id) is { } option:
                        Set(option); break;
                    case SlashCommand.Think when Kinds.Parse<ThinkLevel>(row.Id) is { } level:
                        Set(level); break;
                    case SlashCommand.Mode when Kinds.Parse<RunMode>(row.Id) is { } mode:
                        Set(mode); break;
                }
                // Marks the text as set from here, so the box shows it again.
                replaced = true;
                return;
            }
        }
    }
    /// <summary>Sends the prompt and, if the host wants that, remembers it for Up.</summary>
    private bool SendOut(string text, bool later, IReadOnlyList<ImageAttachment> images)
    {
        if (!host.Send(text, later, images)) return false;
        if (host.RemembersInput) Remember(text);
        return true;
    }
}
