/*
 * Drives a real kernel process end to end through KernelHarness. Each test starts the link, calls
 * KernelLink methods, then waits in Until or Wait, which run whatever the link posted; without
 * that waiting no posted callback would run. Assertions then read each task's transcript lines and
 * status, and the Mirror state that the kernel's snapshots and patches fill in.
 * KernelProtocolTests works one level lower, on the process's CallAsync. It checks refusals,
 * requests made before init, and recovery after a gap or an unreadable line.
 */
using Ralvotor.Core.Kernel;
using Ralvotor.Core.Model;

namespace Ralvotor.Core.Tests;

public class KernelLinkTests
{
    [Fact]
    public void TheKernelStartsAndTheFirstSnapshotLands()
    {
        using KernelHarness kernel = new();
        // Ready alone only shows that the process answered init; the catalog's opus option and the
        // shout command show that the first snapshot has also been applied.
        Assert.IsType<StartOutcome.Ready>(kernel.Start());
        Assert.True(kernel.Link.IsReady);
        Assert.Contains(kernel.Link.Mirror.Catalog.Options, option => option.Id == "opus");
        Assert.Contains(kernel.Link.Mirror.Commands, command => command.Name == "shout");
    }

    [Fact]
    public void APromptsStreamedReplyLandsInTheNewTasksLines()
    {
        using KernelHarness kernel = new();
        kernel.Start();
        // The file is written into the task's folder so that the @notes.txt mention in the prompt
        // resolves against it.
        File.WriteAllText(Path.Combine(kernel.Folder, "notes.txt"), "alpha\nbeta\n");
        TaskItem task = kernel.Create();
        kernel.Say(task, "please read @notes.txt now");

        // The expected lines are the user's line, one step holding the file read, the reply text
        // and Done. The step detail is the file without its trailing newline. The reply counts the
        // prompt's four words, so changing the prompt changes these expectations.
        Assert.Equal([LineKind.User, LineKind.Step, LineKind.Text, LineKind.Done], task.Lines.Select(line => line.Kind));
        Assert.Equal("alpha\nbeta", task.Lines[1].Detail);
        Assert.Contains("**4** words", task.Lines[2].Text);
        Assert.Contains("- please", task.Lines[2].Text);
        // The new task must also show up in the mirror, and a cost above zero shows that usage
        // came back with the run.
        Assert.Contains(kernel.Link.Mirror.Tasks, each => each.Id == task.Id);
        Assert.True(task.Cost > 0);
    }

    [Fact]
    public void QuestionsAreAnsweredByYesOrNoByChoiceAndByTyping()
    {
        using KernelHarness kernel = new();
        kernel.Start();
        // Manual mode makes the write stop and ask before acting, which is what opens the yes/no
        // question.
        TaskItem task = kernel.Create(RunMode.Manual);

        kernel.Link.Send(task, "write: out.txt one two");
        kernel.Until(() => task.OpenQuestion is { ShowsYesNo: true });
        kernel.Link.Answer(task, true, task.OpenQuestion);
        kernel.Until(() => task.Status == TaskState.Idle && task.Lines.Any(line => line.Kind == LineKind.File));
        // The file holds the two words in reverse order, which shows the write ran after the yes.
        Assert.Equal("two one\n", File.ReadAllText(Path.Combine(kernel.Folder, "out.txt")));

        kernel.Link.Send(task, "choose: red | green");
        kernel.Until(() => task.OpenQuestion is { ShowsChoices: true });
        // The line is kept before choosing, because OpenQuestion turns null once the question is
        // answered.
        TranscriptLine choice = task.OpenQuestion!;
        kernel.Link.Choose(task, choice, "green");
        kernel.Until(() => task.Status == TaskState.Idle && task.Lines[^1].Kind == LineKind.Done);
        Assert.True(choice.IsAnswered);
        // The last line is Done, so the reply that quotes the chosen word in bold is the second to
        // last.
        Assert.Contains("**green**", task.Lines[^2].Text);

        kernel.Link.Send(task, "ask: what is your name");
        kernel.Until(() => task.OpenQuestion is { ShowsTextHint: true });
        // While a question that wants typed text is open, a plain Send is taken as its answer
        // rather than as a new prompt.
        kernel.Link.Send(task, "Ada");
        kernel.Until(() => task.Status == TaskState.Idle && task.Lines[^1].Kind == LineKind.Done);
        Assert.Contains("\"Ada\"", task.Lines[^2].Text);
    }

    [Fact]
    public void AQueuedMessageIsTakenBackAndGivenBackThenTheTaskIsStopped()
    {
        using KernelHarness kernel = new();
        kernel.Start();
        TaskItem task = kernel.Create();
        string? givenBack = null;
        kernel.Link.GiveBack += (_, text, _) => givenBack = text;

        kernel.Link.Send(task, "choose: one | two");
        // The open choice keeps the task Waiting, which lets the later message sit in the queue
        // instead of starting a run.
        kernel.Until(() => task.Status == TaskState.Waiting);
        kernel.Link.Send(task, "later words", later: true);
        kernel.Until(() => task.Lines.Any(line => line.Queued));
        // TakeBack removes the queued line and hands its text back through GiveBack.
        kernel.Link.TakeBack(task);
        kernel.Until(() => givenBack is not null);
        Assert.Equal("later words", givenBack);
        Assert.DoesNotContain(task.Lines, line => line.Queued);

        kernel.Link.Stop(task);
        // Stop ends the waiting run with a Stopped. line and clears the open question.
        kernel.Until(() => task.Status == TaskState.Idle && task.Lines[^1].Text == "Stopped.");
        Assert.Null(task.OpenQuestion);
    }

    [Fact]
    public void TasksAreRenamedDuplicatedBranchedAndDeleted()
    {
        using KernelHarness kernel = new();
        kernel.Start();
        TaskItem task = kernel.Create();
        kernel.Say(task, "first words");
        kernel.Say(task, "second words");

        // The surrounding spaces are trimmed, as the copy's title shows.
        kernel.Link.Rename(task, "  Renamed  ");
        TaskItem? copy = null;
        kernel.Link.Duplicate(task, made => copy = made);
        kernel.Until(() => copy is not null);
        Assert.Equal("Renamed (copy)", copy!.Title);
        Assert.Equal(task.Lines.Select(line => line.Text), copy.Lines.Select(line => line.Text));

        string? editor = null;
        kernel.Link.EditorText += (_, text) => editor = text;
        TranscriptLine second = task.Lines.Last(line => line.Kind == LineKind.User);
        TaskItem? branch = null;
        // Branching at the second user line sends that line's text to the editor. The branch holds
        // every line before it, so its count equals the number of lines preceding that line.
        kernel.Link.Branch(task, second, made => branch = made);
        kernel.Until(() => branch is not null && editor is not null);
        Assert.Equal("second words", editor);
        Assert.Equal(task.Lines.TakeWhile(line => line != second).Count(), branch!.Lines.Count);

        // The copy stays readable after the original is deleted, and its last reply still mentions
        // the second prompt.
        kernel.Link.Delete(task);
        string? reply = "";
        kernel.Link.LastReply(copy, text => reply = text);
        kernel.Until(() => reply != "");
        Assert.DoesNotContain(kernel.Link.Mirror.Tasks, each => each.Id == task.Id);
        Assert.Contains("second", reply);
    }

    [Fact]
    public void ExportOpenWholePlanReportAndCompactDoWhatTheySay()
    {
        using KernelHarness kernel = new();
        kernel.Start();
        // Thirty lines make the read step long enough to be cut short, which the OpenWhole check
        // below relies on.
        File.WriteAllText(Path.Combine(kernel.Folder, "long.txt"), string.Join('\n', Enumerable.Range(1, 30)));
        TaskItem task = kernel.Create();
        kernel.Say(task, "read @long.txt");
        string? opened = null;
        kernel.Link.OpenRequested += url => opened = url;

        kernel.Link.Export(task);
        kernel.Until(() => opened is not null);
        // The export is named after the task's title and must contain the prompt.
        Assert.Contains("read @long.txt", File.ReadAllText(Path.Combine(kernel.Support, "export", "test.html")));

        TranscriptLine step = task.Lines.Single(line => line.Kind == LineKind.Step);
        Assert.True(step.IsCutShort);
        string? whole = null;
        kernel.Link.OpenWhole(task, step, path => whole = path);
        kernel.Until(() => whole is not null);
        // OpenWhole hands back a file with the uncut text, so it ends with the thirtieth line.
        Assert.EndsWith("30", File.ReadAllText(whole!));

        kernel.Link.TogglePlan(task);
        kernel.Until(() => task.Planning);
        kernel.Say(task, "alpha beta gamma delta");
        // In plan mode the four words become a numbered plan of the first three.
        Assert.Equal("1. alpha\n2. beta\n3. gamma", task.Lines.Last(line => line.Kind == LineKind.Step).Detail);

        kernel.Link.Report(task);
        // Report appends a line with a count and a cost. Compact then leaves a single line that
        // ends with the given instruction.
        kernel.Until(() => task.Lines[^1].Text.Contains("lines, $"));
        kernel.Link.Compact(task, "keep the plan");
        kernel.Until(() => task.Lines.Count == 1);
        Assert.StartsWith("Compacted", task.Lines[0].Text);
        Assert.EndsWith("keep the plan", task.Lines[0].Text);
    }

    [Fact]
    public void ARestartMarksTheBusyTaskInterruptedAndRepeatedDeathsGiveUp()
    {
        using KernelHarness kernel = new();
        kernel.Start();
        TaskItem task = kernel.Create();
        kernel.Say(task, "some words");

        kernel.Link.Send(task, "choose: one | two");
        kernel.Until(() => task.Status == TaskState.Waiting);
        // The process is killed while a choice is open, so the task is busy at the moment of the
        // restart.
        System.Diagnostics.Process.GetProcessById(kernel.Link.Process.ProcessId!.Value).Kill();
        kernel.Until(() => task.Lines.Any(line => line.Text.Contains("interrupted")));
        Assert.Equal(TaskState.Idle, task.Status);
        // Lines from before the crash survive, with the first reply still at index 1.
        Assert.Contains("some", task.Lines[1].Text);
        Assert.Null(task.OpenQuestion);
        // Answering when no question is open must leave the task usable, and the full run that
        // follows shows the restarted kernel works.
        kernel.Link.Answer(task, true);
        kernel.Say(task, "still answering");

        // With the kill above as the first death, three more crashes each wait for the link to
        // come back and then bring it down. After the fourth the link stops restarting.
        for (int death = 2; death <= 4; death++)
        {
            kernel.Until(() => kernel.Link.IsReady);
            kernel.Link.Send(task, "debug: crash");
            kernel.Until(() => !kernel.Link.IsReady);
        }
        kernel.Until(() => kernel.Link.HasGivenUp);
        Assert.Contains("several times", kernel.Link.Problem);

        // Retry starts again from the given-up state and clears the problem text.
        kernel.Link.Retry();
        kernel.Until(() => kernel.Link.IsReady);
        Assert.Null(kernel.Link.Problem);
    }

    [Fact]
    public void AStartWithNoKernelFailsWithItsNotice()
    {
        // The environment is process-wide, so the old value is kept and put back in finally
        // whatever happens.
        string? kernel = Environment.GetEnvironmentVariable("RALVOTOR_KERNEL");
        Environment.SetEnvironmentVariable("RALVOTOR_KERNEL", Path.Combine(TestSetup.Support, "missing.js"));
        try
        {
            using KernelHarness harness = new();
            StartOutcome.Failed failed = Assert.IsType<StartOutcome.Failed>(harness.Start());
            Assert.Contains("engine is missing", failed.Reason);
            // A missing engine fails the start at once and counts as given up.
            Assert.True(harness.Link.HasGivenUp);
        }
        finally { Environment.SetEnvironmentVariable("RALVOTOR_KERNEL", kernel); }
    }

    [Fact]
    public void SigningInGoesThroughTheHostsStorage()
    {
        using KernelHarness kernel = new();
        // With a gateway given, sign-in codes are written to an outbox folder under Support, where
        // the test reads them.
        kernel.Start(gateway: "http://localhost:9");
        // Verifying before any code was sent fails and leaves the account signed out.
        Assert.False(kernel.Wait(kernel.Link.Verify("000000")));
        Assert.False(kernel.Link.Mirror.Account.IsSignedIn);

        Assert.True(kernel.Wait(kernel.Link.SendCode("Ada@Example.com")));
        // The outbox file is named with the address in lower case. A code with an extra prefix
        // must be refused with the wrong-code problem.
        string code = File.ReadAllText(Path.Combine(kernel.Support, "standin", "outbox", "ada@example.com.txt")).Trim();
        Assert.False(kernel.Wait(kernel.Link.Verify("x" + code)));
        Assert.Equal("Wrong code.", kernel.Link.Mirror.Account.Problem);
        Assert.True(kernel.Wait(kernel.Link.Verify(code)));

        Assert.True(kernel.Link.Mirror.Account.IsSignedIn);
        // Success saves the lowered address through the host, and signing out deletes it there
        // again.
        Assert.Equal("ada@example.com", kernel.Host.ReadSignIn()?.email);
        kernel.Link.SignOut();
        kernel.Until(() => !kernel.Link.Mirror.Account.IsSignedIn);
        Assert.Null(kernel.Host.ReadSignIn());
    }

    [Fact]
    public void BillingAnswersUnpaidAndACreditModelGivesTheWordsBack()
    {
        using KernelHarness kernel = new();
        kernel.Start(gateway: "http://localhost:9");
        kernel.Host.SaveSignIn("ada@example.com", "token");
        // Retry restarts the kernel after the sign-in is saved, so the new start picks it up from
        // the host.
        kernel.Link.Retry();
        kernel.Until(() => kernel.Link.Mirror.Account.IsSignedIn);
        string? opened = null;
        kernel.Link.OpenRequested += url => opened = url;

        kernel.Link.Buy(30);
        kernel.Until(() => opened is not null);
        kernel.Link.RefreshAccountSoon();
        // After the purchase page opens, a refresh reports a problem, with a zero balance and no
        // membership.
        kernel.Until(() => kernel.Link.Mirror.Account.Problem is not null);
        Assert.Equal(0, kernel.Link.Mirror.Account.Balance);
        Assert.Null(kernel.Link.Mirror.Account.Member);

        TaskItem task = kernel.Create();
        // With opus chosen and no credit, the prompt is given back unsent and the account is
        // flagged out of credit.
        kernel.Link.SetModel(task, kernel.Link.Mirror.Catalog.Named("opus")!);
        string? givenBack = null;
        kernel.Link.GiveBack += (_, text, _) => givenBack = text;
        kernel.Link.Send(task, "hello");
        kernel.Until(() => givenBack == "hello" && kernel.Link.Mirror.Account.OutOfCredit);
    }
}

public class KernelProtocolTests
{
    [Fact]
    public void ARefusedRequestAnswersNull()
    {
        using KernelHarness kernel = new();
        kernel.Start();
        // A refused request, here loading a task that does not exist, resolves to null rather than
        // throwing.
        Assert.Null(kernel.Wait(kernel.Link.Process.CallAsync("task.load", new() { ["task"] = "nobody" })));
    }

    [Fact]
    public void RequestsMadeBeforeInitAreHeldAndSentAfterIt()
    {
        using KernelHarness kernel = new();
        Task<StartOutcome> starting = kernel.Link.StartAsync(KernelLink.InitParams("test", "DESK", null, true));
        Task<System.Text.Json.JsonElement?> early = kernel.Link.Process.CallAsync("snapshot");
        // The call is counted as outstanding while init is still pending. It is answered only
        // after the start completes.
        Assert.Equal(1, kernel.Link.Process.Outstanding);
        kernel.Wait(starting);
        Assert.NotNull(kernel.Wait(early));
    }

    [Theory]
    [InlineData("debug: skip")]
    [InlineData("debug: garble")]
    public void AGapOrAnUnreadableLineResyncs(string prompt)
    {
        using KernelHarness kernel = new();
        kernel.Start();
        TaskItem task = kernel.Create();
        kernel.Say(task, prompt);
        kernel.Say(task, "after the gap");
        // The reply to the three-word prompt is accepted in either of two forms.
        Assert.Contains(task.Lines, line => line.Text.Contains("`after`") || line.Text.Contains("**3** words"));
        Assert.Equal(LineKind.Done, task.Lines[^1].Kind);
    }
}
