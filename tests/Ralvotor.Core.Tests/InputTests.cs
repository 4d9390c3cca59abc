using Ralvotor.Core.Input;
using Ralvotor.Core.Model;

namespace Ralvotor.Core.Tests;

/// <summary>The composer's host, recording what the composer asks of it.</summary>
internal sealed class RecordingHost : IInputHost
{
    public static readonly ModelOption Small = new("small", "Small", "s-1", "openai", "OpenAI", [ThinkLevel.Low, ThinkLevel.Medium]);
    public static readonly ModelOption Large = new("large", "Large One", "l-1", "anthropic", "Anthropic", []);

    public TaskItem? Task { get; set; } = new("T", "task", "/work", Small, ThinkLevel.Medium, RunMode.Auto);
    public ModelOption Model { get; set; } = Small;
    public ThinkLevel Think { get; set; } = ThinkLevel.Medium;
    public RunMode Mode { get; set; }
    public string Folder { get; set; } = "/work";
    public bool PlanFirst { get; set; }
    public IReadOnlyList<ModelOption> Models { get; } = [Small, Large];
    public IReadOnlyList<PiCommand> PiCommands { get; set; } = [new("shout", "Capitals", "prompt"), new("model", "Shadowed", "user")];
    public IList<ImageAttachment> Attachments { get; } = [];
    public bool RemembersInput => true;
    public bool Accepts { get; set; } = true;
    public List<string> Did { get; } = [];

    public bool Send(string text, bool later, IReadOnlyList<ImageAttachment> images)
    {
        Did.Add($"send {text}{(later ? " later" : "")}{(PlanFirst ? " planning" : "")}");
        return Accepts;
    }
    public void SetModel(ModelOption model) { Model = model; Did.Add("model " + model.Id); }
    public void SetThink(ThinkLevel level) { Think = level; Did.Add("think " + level); }
    public void SetMode(RunMode mode) { Mode = mode; Did.Add("mode " + mode); }
    public void ChooseFolder() => Did.Add("folder");
    public void TogglePlan() { PlanFirst = !PlanFirst; Did.Add("plan"); }
    public void Compact(string focus) => Did.Add("compact " + focus);
    public void ShowSession() => Did.Add("session");
    public void Rename(TaskItem task, string name) { task.Title = name; Did.Add("rename " + name); }
    public void Note(string text) => Did.Add("note " + text);
    public void Branch(TaskItem task, TranscriptLine line) => Did.Add("branch " + line.Id);
    public void Duplicate(TaskItem task) => Did.Add("duplicate");
    public void Export(TaskItem task) => Did.Add("export");
    public void CopyLastReply(TaskItem task) => Did.Add("copy");
    public void Answer(TaskItem task, bool ok, TranscriptLine? line = null) => Did.Add($"answer {ok} {line?.Id}");
    public void Stop() => Did.Add("stop");
    public void TakeBack() => Did.Add("take back");
}

public class InputModelTests
{
    private static (InputModel Input, RecordingHost Host) Composer()
    {
        RecordingHost host = new();
        return (new InputModel(host), host);
    }

    [Fact]
    public void TypingAndEnterSendsAPrompt()
    {
        var (input, host) = Composer();
        input.Typed("hello there");
        input.Submit(later: true);
        Assert.Equal(["send hello there later"], host.Did);
        Assert.Equal("", input.Text);
        Assert.Equal("hello there", InputModel.RecentInputs[^1]);
    }

    [Fact]
    public void ARefusedSendPutsTheWordsAndPicturesBack()
    {
        var (input, host) = Composer();
        host.Accepts = false;
        ImageAttachment picture = new("a.png", null);
        host.Attachments.Add(picture);
        input.Typed("keep me");
        input.Submit();
        Assert.Equal("keep me", input.Text);
        Assert.Equal([picture], host.Attachments);
    }

    [Fact]
    public void TheSlashMenuListsOwnCommandsAndTheKernelsUnshadowed()
    {
        var (input, _) = Composer();
        input.Typed("/");
        Assert.Equal(MenuKind.Commands, input.Menu.Kind);
        Assert.Equal("/model", input.Rows[0].Name);
        Assert.Equal("Small", input.Rows[0].Value);
        Assert.Single(input.Rows, row => row.Name == "/model");
        Assert.Contains(input.Rows, row => row is { Id: "pi:shout", Value: "Prompt" });

        input.Escape();
        input.OpenCommands();
        Assert.Equal((MenuKind.Commands, "/"), (input.Menu.Kind, input.Text));
        input.Typed("/od");
        Assert.Equal("/model", input.Rows[0].Name);
        input.Typed("/na");
        Assert.True(input.Tab());
        Assert.Equal("/name ", input.Text);
        Assert.False(input.Menu.IsOpen);
    }

    [Fact]
    public void EscapeClosesTheMenuThenDeclinesTheQuestionThenStops()
    {
        var (input, host) = Composer();
        input.Typed("/");
        Assert.True(input.Escape());
        Assert.Equal("", input.Text);

        TaskItem task = host.Task!;
        TranscriptLine ask = new(LineKind.Ask, "sure?", "L1") { Question = new Question() };
        task.Lines.Add(ask);
        Assert.True(input.Escape());
        ask.Answered = false;
        task.Status = TaskState.Running;
        Assert.True(input.Escape());
        task.Status = TaskState.Idle;
        Assert.False(input.Escape());
        Assert.Equal(["answer False L1", "stop"], host.Did);
    }

    [Fact]
    public void CommandsRunWithTheirArgumentsOrOpenTheirOptions()
    {
        var (input, host) = Composer();
        Send(input, "/MODEL large");
        Send(input, "/think high");
        Assert.Equal(ThinkLevel.High, host.Think);
        Send(input, "/mode");
        Assert.Equal(MenuKind.Options, input.Menu.Kind);
        Assert.Equal(["auto", "manual"], input.Rows.Select(row => row.Id));
        input.Down();
        input.Submit();
        Send(input, "/name  New title ");
        Send(input, "/compact tests");
        Send(input, "/nosuch thing");
        Assert.Equal(["model large", "think High", "mode Manual", "rename New title", "compact tests", "send /nosuch thing"],
            host.Did.Where(each => !each.StartsWith("note", StringComparison.Ordinal)));
        Assert.Contains("note Task renamed to \"New title\"", host.Did);
    }

    [Fact]
    public void APlannedPromptThatCannotGoRollsThePlanSwitchBack()
    {
        var (input, host) = Composer();
        host.Accepts = false;
        Send(input, "/plan do it");
        Assert.Equal(["plan", "send do it planning", "plan"], host.Did);
        Assert.False(host.PlanFirst);
        Assert.Equal("/plan do it", input.Text);
    }

    [Fact]
    public void ForkingListsTheSentMessagesNewestFirst()
    {
        var (input, host) = Composer();
        Send(input, "/fork");
        Assert.Contains("note This task has no conversation yet", host.Did[^1]);

        host.Task!.Lines.Add(new TranscriptLine(LineKind.User, "first", "U1"));
        host.Task.Lines.Add(new TranscriptLine(LineKind.User, "second\nline", "U2"));
        host.Task.Lines.Add(new TranscriptLine(LineKind.User, "queued", "U3") { Queued = true });
        Send(input, "/fork");
        Assert.Equal(["Message 2", "Message 1"], input.Rows.Select(row => row.Name));
        Assert.Equal("second line", input.Rows[0].Title);
        input.Submit();
        Assert.Equal("branch U2", host.Did[^1]);
    }

    [Fact]
    public void UpAndDownWalkOptionsOfAQuestionThenHistory()
    {
        var (input, host) = Composer();
        Question question = new() { Options = ["a", "b"] };
        host.Task!.Lines.Add(new TranscriptLine(LineKind.Ask, "which?", "L1") { Question = question });
        Assert.True(input.Up(caretAtStart: true));
        Assert.Equal(1, question.Highlight);

        host.Task.Lines.Clear();
        host.Task.History = ["one", "two"];
        input.Typed("dra");
        Assert.False(input.Up(caretAtStart: false));
        Assert.True(input.Up(caretAtStart: true));
        Assert.Equal("two", input.Text);
        input.Up(caretAtStart: true);
        Assert.Equal("one", input.Text);
        input.Down();
        input.Down();
        Assert.Equal("dra", input.Text);
    }

    [Fact]
    public void EnterOnAnEmptyBoxAcceptsAndAltUpTakesBackQueuedWords()
    {
        var (input, host) = Composer();
        input.Submit();
        Assert.False(input.Up(caretAtStart: true, alt: true));
        host.Task!.Lines.Add(new TranscriptLine(LineKind.User, "later", "U1") { Queued = true });
        Assert.True(input.Up(caretAtStart: true, alt: true));
        Assert.Equal(["answer True ", "take back"], host.Did);
    }

    [Fact]
    public async Task AFileMentionIsCompletedAndQuotedWhenItHasASpace()
    {
        string folder = Directory.CreateTempSubdirectory("ralvotor-files-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "src"));
        File.WriteAllText(Path.Combine(folder, "src", "my file.txt"), "x");
        var (input, host) = Composer();
        host.Folder = folder;
        await input.Files.Refresh(folder);

        input.Typed("look at @my");
        Assert.Equal(MenuKind.Files, input.Menu.Kind);
        Assert.Equal("my file.txt", input.Rows[0].Name);
        Assert.Equal("src", input.Rows[0].Title);
        input.Submit();
        Assert.Equal("look at @\"src/my file.txt\" ", input.Text);
        Assert.False(input.Menu.IsOpen);
    }

    /// <summary>Types a line and presses Enter; a bare command word is followed by a space, so that the menu is closed.</summary>
    private static void Send(InputModel input, string text)
    {
        input.Typed(text.StartsWith('/') && !text.Contains(' ') ? text + " " : text);
        input.Submit();
    }
}

public class StatusLineTests
{
    [Fact]
    public void TheStatusLineNamesTheSetupAndWhatTheTaskReports()
    {
        RecordingHost host = new() { PlanFirst = true };
        host.Task!.ContextPercent = 12.4;
        host.Task.PlanProgress = "plan: 1/3";
        host.Task.Statuses = [new StatusText("git", "main ✓")];
        host.Task.Widgets = [new Widget("todo", ["1. read", "2. write"], false), new Widget("tip", ["below"], true)];

        IReadOnlyList<StatusSegment> segments = StatusLine.Segments(host, null);
        Assert.Equal(["Small", "Thinking Medium", "Auto", "/work", "plan: 1/3", "Context 12%", "main ✓", "/ commands"], segments.Select(segment => segment.Text));
        Assert.Equal([StatusAction.ChooseModel, StatusAction.ChooseThink, StatusAction.ChooseMode, StatusAction.ChooseFolder,
            StatusAction.TogglePlan, StatusAction.ShowSession, StatusAction.Read, StatusAction.OpenCommands], segments.Select(segment => segment.Action));
        Assert.Equal("Status-git", segments[6].Id);
        Assert.Equal(["1. read", "2. write"], StatusLine.WidgetLines(host.Task, below: false));
        Assert.Empty(StatusLine.WidgetLines(null, below: true));

        StatusSegment problem = Assert.Single(StatusLine.Segments(host, "not running"));
        Assert.Equal(StatusAction.Read, problem.Action);
    }
}

public class FilesTests
{
    [Fact]
    public void TheFileListSkipsBuildFoldersAndRanksMatches()
    {
        string folder = Directory.CreateTempSubdirectory("ralvotor-index-").FullName;
        foreach (string file in new[] { "src/app/main.cs", "src/readme.md", "node_modules/x.js", "docs/main-notes.txt", "a.txt" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file))!);
            File.WriteAllText(Path.Combine(folder, file), "");
        }
        List<string> paths = FileIndex.List(folder, TimeSpan.FromSeconds(3));
        Assert.Equal(["a.txt", "docs/", "src/", "docs/main-notes.txt", "src/app/", "src/readme.md", "src/app/main.cs"], paths);

        Assert.Equal(["src/app/main.cs", "docs/main-notes.txt"], FileIndex.Match(paths, "MAIN"));
        Assert.Equal(["src/app/", "src/app/main.cs"], FileIndex.Match(paths, "app"));
        Assert.Equal(["src/app/main.cs"], FileIndex.Match(paths, "src/app/m"));
        Assert.Equal(["src/readme.md"], FileIndex.Match(paths, "rdm"));
        Assert.Equal(2, FileIndex.Match(paths, "", 2).Count);
    }

    [Fact]
    public void PicturesAreKeptUnderAHashedNameAndNamedForTheBox()
    {
        string source = Path.Combine(Directory.CreateTempSubdirectory("ralvotor-pictures-").FullName, "my shot.PNG");
        File.WriteAllBytes(source, [1, 2, 3]);
        string kept = AttachmentFiles.Keep(source)!;
        Assert.Equal(AttachmentFiles.Folder, Path.GetDirectoryName(kept));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(kept));
        Assert.Equal(kept, AttachmentFiles.Store([1, 2, 3], "image/png"));
        Assert.EndsWith(".jpg", AttachmentFiles.FileName("x", "image/jpeg"));
        Assert.Null(AttachmentFiles.Keep("notes.txt"));
        Assert.True(AttachmentFiles.IsImage("a.HEIC"));

        Assert.Equal("my shot.PNG", AttachmentFiles.Name(new ImageAttachment(kept, source)));
        Assert.Equal("Picture", AttachmentFiles.Name(new ImageAttachment(kept, null)));
        string folder = Path.GetDirectoryName(source)!;
        Assert.Equal("\"my shot.PNG\"", AttachmentFiles.PathText(source, folder + Path.DirectorySeparatorChar));
        Assert.Equal(kept, AttachmentFiles.PathText(kept, folder));
    }
}
