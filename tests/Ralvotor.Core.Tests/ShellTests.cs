/*
 * Tests the pure rules behind the windowed shell. They cover grouping and searching the task list,
 * saving and restoring tabs and window frames, reopening closed tabs and holding unsent text. They
 * also cover what closing a window does, notices for waiting tasks, which page a window shows,
 * keeping the foreground, and small helpers for keys and text width. Each test builds its inputs
 * directly, mostly with the Task helper, and checks the returned values.
 */
using Ralvotor.Core.Model;
using Ralvotor.Core.Shell;

namespace Ralvotor.Core.Tests;

public class ShellTests
{
    /// <summary>
    /// UpdatedAt is set to minutes past the Unix epoch, so a larger minutes value marks a more
    /// recently updated task in the ordering checks.
    /// </summary>
    private static TaskItem Task(string id, string folder = "/work", int minutes = 0, TaskState status = TaskState.Idle) =>
        new(id, "title " + id, folder, ModelCatalog.Fallback, ThinkLevel.Medium, RunMode.Auto)
        {
            UpdatedAt = DateTimeOffset.UnixEpoch.AddMinutes(minutes),
            Status = status,
        };

    [Fact]
    public void TheTaskListGroupsByFolderNewestFirstAndSearches()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The folders /x and /X/ are expected to merge into one group shown as /X. The folder
        // under the user profile is expected to read with a leading ~.
        TaskItem[] tasks = [Task("a", "/x", 1), Task("b", "/y", 3), Task("c", "/X/", 2), Task("d", Path.Combine(home, "proj"), 0)];

        // A search of only spaces keeps every task. Groups are ordered by their newest task: /y at
        // minute 3, /X at minute 2 through c, then the home folder at minute 0.
        IReadOnlyList<FolderGroup> groups = TaskList.Groups(tasks, "  ");
        Assert.Equal(["/y", "/X", "~" + Path.DirectorySeparatorChar + "proj"], groups.Select(group => group.Folder));
        // Within a group, c at minute 2 comes before a at minute 1.
        Assert.Equal(["c", "a"], groups[1].Tasks.Select(task => task.Id));
        // With an empty search, the flat entry list is expected to begin with a null entry.
        Assert.Null(TaskList.Entries(tasks, "")[0]);
        // The search ignores case and reaches the folder path, because PROJ matches only d, whose
        // folder ends in proj.
        Assert.Equal(["d"], TaskList.Entries(tasks, "PROJ").Select(task => task.Id));
        // Moving up from the first of five entries is expected to wrap around to the last one,
        // index 4.
        Assert.Equal(4, TaskList.Move(0, -1, 5));
        Assert.Equal("All 9 tasks  Ctrl+K", TaskList.AllTasksLink(9));
    }

    [Fact]
    public void OpenTabsRoundTripAndEachTaskOpensOnce()
    {
        SavedFrame frame = new(new PixelRect(10, 20, 800, 600), true);
        // The first window holds a null tab, an id that is no longer known, and a frame. The
        // second window lists a and b again and has no frame.
        var json = OpenTabs.ToJson([new SavedWindow(["a", null, "gone", "b"], 3, frame), new SavedWindow(["a", "b"], 1, null)]);
        IReadOnlyList<SavedWindow> saved = OpenTabs.From(System.Text.Json.Nodes.JsonNode.Parse(json.ToJsonString()));
        Assert.Equal(frame, saved[0].Frame);

        Dictionary<string, TaskItem> known = new() { ["a"] = Task("a"), ["b"] = Task("b") };
        // Worked result: the unknown id is dropped, and a and b are already open in the first
        // window, so the second window is left empty and disappears. The saved selection 3 pointed
        // at b; with gone removed, b sits at index 2.
        IReadOnlyList<WindowToOpen> windows = OpenTabs.Resolve(saved, id => known.GetValueOrDefault(id));
        WindowToOpen window = Assert.Single(windows);
        Assert.Equal(["a", null, "b"], window.Tabs.Select(tab => tab?.Id));
        Assert.Equal(2, window.Selected);
        // An entry whose only tab id is empty, and one with an empty frame and no tabs, are both
        // expected to be rejected.
        Assert.Empty(OpenTabs.From(System.Text.Json.Nodes.JsonNode.Parse("""[{"tabs":[""]},{"frame":{}}]""")));
    }

    [Fact]
    public void AFrameIsFittedToTheMonitorItMostlyShowsOn()
    {
        PixelRect left = new(0, 0, 1920, 1080), right = new(1920, 0, 1280, 1024);
        // The frame overlaps the left monitor by 120 pixels and the right one by 1280. It moves
        // onto the right monitor and its width is cut to that monitor's 1280, while the 900 height
        // fits in 1024 and keeps y at 100.
        Assert.Equal(new PixelRect(1920, 100, 1280, 900), WindowFrame.Fit(new PixelRect(1800, 100, 1600, 900), [left, right]));
        Assert.Null(WindowFrame.Fit(new PixelRect(5000, 5000, 100, 100), [left]));
        // Centering 1000 by 600 on a 1920 by 1080 monitor gives x = (1920-1000)/2 = 460 and y =
        // (1080-600)/2 = 240.
        Assert.Equal(new PixelRect(460, 240, 1000, 600), WindowFrame.Centered(left, 1000, 600));
        // One more 32-pixel step would place the right edge at 932+1000 = 1932, past 1920, so the
        // cascade is expected to restart at the monitor's corner.
        Assert.Equal(new PixelRect(0, 0, 1000, 600), WindowFrame.Cascade(new PixelRect(900, 0, 1000, 600), left, 32));
        // A saved frame with zero width is expected to be rejected.
        Assert.Null(SavedFrame.From(System.Text.Json.Nodes.JsonNode.Parse("""{"x":0,"y":0,"width":0,"height":5}""")));
    }

    [Fact]
    public void ClosedTabsReopenNewestFirstSkippingWhatIsGone()
    {
        ClosedTabs closed = new();
        closed.Push("a");
        closed.Push(null);
        closed.Push("b");
        closed.Push("a");
        // Pop skips entries the predicate rejects, here a, and returns the newest one it accepts.
        // The count is zero afterwards, so neither the skipped a nor anything from the null push
        // remains.
        Assert.Equal("b", closed.Pop(id => id != "a"));
        Assert.Equal(0, closed.Count);
        // Thirty distinct pushes are expected to leave exactly Capacity entries.
        for (int i = 0; i < 30; i++) closed.Push("t" + i);
        Assert.Equal(ClosedTabs.Capacity, closed.Count);
    }

    [Fact]
    public void TheInboxHoldsWordsUntilAWindowTakesThem()
    {
        TaskItem task = Task("a");
        ImageAttachment picture = new("p.png", null);
        // Each Route call adds to the task's leftover text, and TakeLeftovers moves it into the
        // inbox and clears the task's copy.
        Leftovers.Route(task, "first", [picture], null);
        Leftovers.Route(task, "second", [picture], null);
        TabInbox inbox = new();
        inbox.TakeLeftovers(task);
        // Disconnect adds the text typed in the window to what is held, on a new line.
        inbox.Disconnect("typed");
        Assert.Equal("first\nsecond\ntyped", inbox.Held);
        // The same picture routed twice is expected to be held only once.
        Assert.Single(inbox.Attachments);
        Assert.Null(task.LeftoverText);

        List<string> box = [];
        // Connecting a receiver delivers the held text as one message. GiveBack while connected
        // passes its text straight through, leaving Held empty.
        inbox.Connect(box.Add);
        inbox.GiveBack("later", []);
        Assert.Equal(["first\nsecond\ntyped", "later"], box);
        Assert.Equal("", inbox.Held);
    }

    [Fact]
    public void ClosingAsksHidesOrEndsAsTasksRun()
    {
        // With no quit and the app staying open, closing is expected to ask, or to hide when
        // background is set. Quitting closes even with both of those set.
        Assert.Equal(CloseAction.Ask, Lifetime.OnClose(false, false, false, staysOpen: true, background: false));
        Assert.Equal(CloseAction.Hide, Lifetime.OnClose(false, false, false, staysOpen: true, background: true));
        Assert.Equal(CloseAction.Close, Lifetime.OnClose(quitting: true, false, false, true, true));
        // A running task is expected not to keep the app open once the kernel gave up.
        Assert.False(Lifetime.StaysOpen([Task("a", status: TaskState.Running)], kernelGaveUp: true));
        // Whether the app ends here turns only on whether another window is open.
        Assert.True(Lifetime.EndsNow(windows: 1, hiddenWindows: 1, otherWindowOpen: false, staysOpen: false));
        Assert.False(Lifetime.EndsNow(windows: 1, hiddenWindows: 1, otherWindowOpen: true, staysOpen: false));
        // A count of 12 is expected to read 9+.
        Assert.Equal("9+", Lifetime.BadgeText(12));
        // A trailing separator does not change the key, so both spellings of one data folder share
        // an instance.
        Assert.Equal(Lifetime.InstanceKey("/data/"), Lifetime.InstanceKey("/data"));
    }

    [Fact]
    public void AWaitingTaskIsNoticedOncePerWait()
    {
        WaitingNotices notices = new();
        TaskItem task = Task("a", status: TaskState.Waiting);
        // A notice is due once each time the task enters Waiting. A second check while it still
        // waits gives nothing, and passing through Running makes it due again.
        Assert.Single(notices.Due([task], hidden: true));
        Assert.Empty(notices.Due([task], hidden: true));
        task.Status = TaskState.Running;
        notices.Due([task], hidden: true);
        task.Status = TaskState.Waiting;
        Assert.Single(notices.Due([task], hidden: true));
        // Expected events for each change: Waiting to Idle is Finished, Running to Waiting is
        // Waiting, Done to Running is Started and Waiting to Running is None.
        Assert.Equal(TaskEvent.Finished, TaskEvents.Between(TaskState.Waiting, TaskState.Idle));
        Assert.Equal(TaskEvent.Waiting, TaskEvents.Between(TaskState.Running, TaskState.Waiting));
        Assert.Equal(TaskEvent.Started, TaskEvents.Between(TaskState.Done, TaskState.Running));
        Assert.Equal(TaskEvent.None, TaskEvents.Between(TaskState.Waiting, TaskState.Running));
    }

    [Fact]
    public void TheWindowShowsTheRightPage()
    {
        // Each case pins which combination of the five flags is expected to give the tour, tabs,
        // starting or sign-in page.
        Assert.Equal(WindowPage.Tour, WindowPages.Now(false, true, true, false, true));
        Assert.Equal(WindowPage.Tabs, WindowPages.Now(true, false, false, false, false));
        Assert.Equal(WindowPage.Starting, WindowPages.Now(true, true, false, false, false));
        Assert.Equal(WindowPage.Tabs, WindowPages.Now(true, true, false, true, false));
        Assert.Equal(WindowPage.SignIn, WindowPages.Now(true, true, true, false, false));
    }

    [Fact]
    public void TheForegroundIsGivenBackOnlyWhenTheOwnerDidNotLeave()
    {
        ForegroundKeeping keeping = new();
        // Ending with an unknown app in front is expected to return the 7 given to Begin, while
        // ending with another app in front is expected to return 0.
        keeping.Begin(Front.Ralvotor, 7);
        keeping.Saw(Front.Other, 0, 0);
        Assert.Equal(7, keeping.End(Front.Unknown, 0, 1000));

        keeping.Begin(Front.Ralvotor, 7);
        keeping.Saw(Front.Other, 0, 0);
        Assert.Equal(0, keeping.End(Front.Other, 0, 2500));
    }

    [Fact]
    public void KeysColumnsAndLayoutKeeping()
    {
        // With three tabs, key 9 is expected to pick the last tab, index 2, and key 4 to pick
        // none.
        Assert.Equal(2, TabKeys.TabFor(9, 3));
        Assert.Null(TabKeys.TabFor(4, 3));
        // Each of the two CJK characters takes two columns, so the width is 2+2+1+1 = 6.
        Assert.Equal(6, TextColumns.Width("中文ab"));
        // The tail is kept within 4 columns, one of which goes to the leading ellipsis.
        Assert.Equal("…def", TextColumns.TrimHead("abcdef", 4));
        LayoutKeeping keeping = new();
        Assert.False(keeping.CanKeep);
        // After Restoring(2), CanKeep is expected to stay false until Settled has been called
        // twice.
        keeping.Restoring(2);
        keeping.Settled();
        Assert.False(keeping.CanKeep);
        keeping.Settled();
        Assert.True(keeping.CanKeep);
    }
}
