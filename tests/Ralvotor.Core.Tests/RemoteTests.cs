/*
 * Tests the remote-control model by feeding it JSON status snapshots through Mirror and watching
 * what it asks of its surroundings. RemoteWorld plays every outside role at once. It reports
 * presence and power from properties the test sets, keeps pairing prompts by phone id with their
 * answer callbacks, and logs each sent message as the method name followed by its JSON parameters.
 * Control wires a new RemoteControl to one world, with a clock that reads Now and a Send that
 * records and completes at once, so most tests assert on Sent and Shown after each snapshot.
 */
using System.Text.Json.Nodes;
using Ralvotor.Core.Remote;

namespace Ralvotor.Core.Tests;

/// <summary>The system around the remote control: a presence, power and prompts the test sets, and the messages sent.</summary>
internal sealed class RemoteWorld : IPresenceSource, IPowerService, IPairPrompts
{
    public bool IsFrontmost { get; set; } = true;
    public double SecondsSinceInput { get; set; }
    public bool IsOnPower { get; set; } = true;
    /// <summary>
    /// Only PreventSleep sets this and only AllowSleep clears it, so it shows whether the control
    /// currently holds the machine awake. PreventSleep returns the value it just assigned, which is
    /// true.
    /// </summary>
    public bool Holding { get; private set; }
    public List<string> Sent { get; } = [];
    /// <summary>
    /// Maps each prompted phone id to its decide callback. A test answers a prompt by invoking the
    /// callback with true or false, and Close removes the entry.
    /// </summary>
    public Dictionary<string, Action<bool>> Shown { get; } = [];
    /// <summary>
    /// Starts at the Unix epoch, and tests move it forward by hand. The control reads it only
    /// through its Clock delegate.
    /// </summary>
    public DateTimeOffset Now { get; set; } = DateTimeOffset.UnixEpoch;

    /// <summary>
    /// Watching does nothing here; tests run presence checks directly with CheckPresence.
    /// </summary>
    public void StartWatching(Action changed) { }
    public void StopWatching() { }
    public bool PreventSleep(string reason) => Holding = true;
    public void AllowSleep() => Holding = false;
    public void Show(WaitingPhone phone, Action<bool> decide) => Shown[phone.Id] = decide;
    public void Close(string id) => Shown.Remove(id);

    /// <summary>
    /// The lambda captures busy, so IsBusy stays fixed for the control's lifetime. Send calls done
    /// right after recording, so every request finishes at once unless a test replaces Send.
    /// </summary>
    public RemoteControl Control(bool busy = false) => new()
    {
        Presence = this, Power = this, Prompts = this, Clock = () => Now, IsBusy = () => busy,
        Send = (method, parameters, done) => { Sent.Add(method + " " + parameters.ToJsonString()); done(); },
    };
}

public class RemoteControlTests
{
    /// <summary>
    /// Parses the text and hands the node to Mirror, which is how every test delivers a status
    /// snapshot.
    /// </summary>
    private static void Push(RemoteControl control, string value) => control.Mirror(Json.Parse(value));

    /// <summary>
    /// An enabled, connected snapshot with empty phone and pending lists; pushing it again later is
    /// expected to close open prompts.
    /// </summary>
    private const string Online = """{"available":true,"enabled":true,"state":"online","computer":{"name":"DESK"},"phones":[],"pending":[]}""";

    [Fact]
    public void APhoneAskingToPairIsPromptedAndAllowed()
    {
        RemoteWorld world = new();
        RemoteControl control = world.Control();
        Push(control, Online);
        // Of the three pending requests, p1 and p2 carry a code and are prompted, while p3 has
        // none and is not. The newline inside p1's name is expected to read as a space.
        Push(control, """{"available":true,"enabled":true,"state":"online","pending":[{"id":"p1","name":"Ada's\nphone","code":"123456"},{"id":"p2","code":"1"},{"id":"p3"}]}""");
        Assert.Equal(["p1", "p2"], world.Shown.Keys);
        Assert.Equal("Ada's phone", control.Status!.Pending[0].Name);
        // Answering p1 with true is expected to send phones.approve carrying only the id.
        world.Shown["p1"](true);
        Assert.Contains("""phones.approve {"id":"p1"}""", world.Sent);

        // An empty pending list is expected to close every prompt, including p2, which was never
        // answered.
        Push(control, Online);
        Assert.Empty(world.Shown);
    }

    [Fact]
    public void TheSwitchShowsWhatWasAskedUntilTheAnswerLands()
    {
        RemoteWorld world = new();
        RemoteControl control = world.Control();
        // This Send never calls done, so the request stays in flight and the switch keeps showing
        // what was asked.
        control.Send = (method, parameters, done) => world.Sent.Add(method + " " + parameters.ToJsonString());
        Push(control, """{"available":true,"enabled":false}""");
        control.SetEnabled(true);
        Assert.True(control.SwitchIsOn);
        Assert.Equal("Turning on…", control.StateText);
        // A snapshot that reports enabled is expected to clear Requested, after which the text
        // follows the reported connecting state.
        Push(control, """{"available":true,"enabled":true,"state":"connecting"}""");
        Assert.Null(control.Requested);
        Assert.Equal("Connecting…", control.StateText);

        // Once the service reports it is unavailable, SetEnabled(false) is expected to send
        // nothing, so the earlier remote.set stays the only one logged.
        Push(control, """{"available":false,"why":"signedOut"}""");
        control.SetEnabled(false);
        Assert.Single(world.Sent, sent => sent.StartsWith("remote.set", StringComparison.Ordinal));
        Assert.Equal("Not signed in", control.StateText);
    }

    [Fact]
    public void PresenceIsToldOnChangeAndRefreshedWhileActive()
    {
        RemoteWorld world = new();
        RemoteControl control = world.Control();
        Push(control, Online);
        // The first online snapshot sends active presence at once.
        Assert.Equal(["""presence.set {"active":true}"""], world.Sent);
        world.Now += TimeSpan.FromSeconds(30);
        control.CheckPresence();
        Assert.Single(world.Sent);
        // At 30 seconds nothing new was sent; at 60 seconds the unchanged active presence is
        // expected to be sent again.
        world.Now += TimeSpan.FromSeconds(30);
        control.CheckPresence();
        Assert.Equal(2, world.Sent.Count);
        // 121 seconds without input is expected to turn presence inactive and send that at once.
        world.SecondsSinceInput = 121;
        control.CheckPresence();
        Assert.Equal("""presence.set {"active":false}""", world.Sent[^1]);
    }

    [Fact]
    public void SleepIsHeldOnlyWhileOnBusyOnPowerAndWanted()
    {
        RemoteWorld world = new();
        // IsBusy is fixed to true, so only power and KeepsAwake vary in this test.
        RemoteControl control = world.Control(busy: true);
        Push(control, Online);
        Assert.True(control.IsHoldingAwake);
        world.IsOnPower = false;
        // The change of power takes effect when UpdateSleep runs, which releases the hold in the
        // world.
        control.UpdateSleep();
        Assert.False(world.Holding);
        world.IsOnPower = true;
        // IsHoldingAwake is expected to read false right after KeepsAwake turns off, with no
        // UpdateSleep call in between.
        control.KeepsAwake = false;
        Assert.False(control.IsHoldingAwake);
    }

    [Fact]
    public void TheNetworkComingBackRetriesAnOfflineConnection()
    {
        RemoteWorld world = new();
        RemoteControl control = world.Control();
        // Replace changes the state value, turning this into an offline snapshot.
        Push(control, Online.Replace("online", "offline"));
        // A network drop followed by its return is expected to end with remote.retry sent with
        // empty parameters.
        control.NetworkChanged(false);
        control.NetworkChanged(true);
        Assert.Equal("remote.retry {}", world.Sent[^1]);
    }

    [Fact]
    public void TimesCodesKeysAndTheAllowGateRead()
    {
        DateTimeOffset now = new(2030, 6, 30, 12, 0, 0, TimeSpan.Zero);
        // Worked cases for Ago: 30 seconds reads just now, 61 minutes reads 1 hour ago, 14 days
        // reads 2 weeks ago and 400 days reads last year.
        Assert.Equal("just now", RemoteControl.Ago(now.AddSeconds(-30), now));
        Assert.Equal("1 hour ago", RemoteControl.Ago(now.AddMinutes(-61), now));
        Assert.Equal("2 weeks ago", RemoteControl.Ago(now.AddDays(-14), now));
        Assert.Equal("last year", RemoteControl.Ago(now.AddDays(-400), now));
        // Spaced splits the six-digit code into two groups of three.
        Assert.Equal("123 456", RemoteControl.Spaced("123456"));
        // Enter is expected to deny when focus is off Allow and to do nothing when focus is on it.
        Assert.Equal(PromptAnswer.Deny, PairPromptRules.OnKey(PromptKey.Enter, focusOnAllow: false));
        Assert.Equal(PromptAnswer.None, PairPromptRules.OnKey(PromptKey.Enter, focusOnAllow: true));
        // The gate stays shut when the third time is one second after the first two. It also stays
        // shut when the third time is 1.6 seconds after the first but only 0.1 after the second.
        // It opens once the third time is two seconds after both.
        AllowGate gate = new();
        Assert.False(gate.IsOpen(now, now, now.AddSeconds(1)));
        Assert.False(gate.IsOpen(now, now.AddSeconds(1.5), now.AddSeconds(1.6)));
        Assert.True(gate.IsOpen(now, now, now.AddSeconds(2)));
    }

    [Fact]
    public void PairingRunsThroughTheKernel()
    {
        using KernelHarness kernel = new();
        // A saved sign-in followed by a retry is what lets the remote report that it is available.
        kernel.Start(gateway: "http://localhost:9");
        kernel.Host.SaveSignIn("ada@example.com", "token");
        kernel.Link.Retry();
        kernel.Until(() => kernel.Link.Remote.Status is { IsAvailable: true });
        RemoteWorld world = new();
        // Swaps the prompts for a RemoteWorld so the test can answer the pairing request itself.
        kernel.Link.Remote.Prompts = world;

        kernel.Link.Remote.SetEnabled(true);
        kernel.Until(() => kernel.Link.Remote.Status is { Connection: RemoteConnection.Online });
        Model.TaskItem task = kernel.Create();
        // This task message is expected to make the kernel raise exactly one pairing prompt.
        kernel.Say(task, "pair: Ada's phone");
        kernel.Until(() => world.Shown.Count == 1);
        // Allowing the single prompt is expected to add the phone under the requested name and to
        // close its prompt.
        world.Shown.Values.Single()(true);
        kernel.Until(() => kernel.Link.Remote.Status!.Phones.Count == 1);
        Assert.Equal("Ada's phone", kernel.Link.Remote.Status!.Phones[0].Name);
        Assert.Empty(world.Shown);
    }
}
