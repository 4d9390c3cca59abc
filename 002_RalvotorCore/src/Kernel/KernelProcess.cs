using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Ralvotor.Core.Kernel;

/// <summary>How the launch of the kernel came out.</summary>
public abstract record StartOutcome
{
    /// <summary>It answered <c>init</c> with the first snapshot.</summary>
    public sealed record Ready(JsonElement Snapshot) : StartOutcome;
    /// <summary>It was started but did not answer within the time we waited; the answer may yet come.</summary>
    public sealed record Late() : StartOutcome;
    /// <summary>It gave up, or could not be started at all.</summary>
    public sealed record Failed(Words Why) : StartOutcome
    {
        public string Reason => Why.ToString();
    }
}

/// <summary>
/// Runs the Node kernel and speaks the protocol with it
/// (design/Protocol.md, design/Reliability.md R1).
///
/// Every request has an id, so the requests may all be written as soon as
/// they are made; they are held in a queue here until the kernel has
/// answered <c>init</c>, and then sent in order.
///
/// A request that finds the kernel gone is answered with <see cref="KernelProcess.NotRunning"/>;
/// the requests still waiting when it quits are answered with <see cref="KernelProcess.Quit"/>.
/// </summary>
[SuppressMessage("Design", "CA1001:Types that own disposable fields should be disposable",
    Justification = "the kernel is an ordinary process; it is killed when Ralvotor is quitting")]
public sealed class KernelProcess
{
    /// <summary>The kernel is not running (or is no longer running).</summary>
    public const string NotRunning = "the kernel is not running";
    /// <summary>The kernel stopped before answering.</summary>
    public const string Quit = "the kernel quit";

    private readonly IHostServices host;
    /// <summary>Runs an action on the main thread.</summary>
    private readonly Action<Action> post;

    private Process? process;
    private int generation;                 // goes up with every kernel started
    private int counter;                    // the id of a request
    private bool stopping;                  // it is being ended on purpose
    private int startId;                     // the id of init
    private TaskCompletionSource<StartOutcome>? starting;

    private readonly Dictionary<int, Action<JsonElement?, string?>> replies = [];
    private readonly List<JsonObject> held = [];
    private volatile int live;                               // the generation allowed to speak to us
    private Channel<byte[]>? outbox;                          // the lines waiting to be written
    private bool answered = true;                              // init has been answered (success or not)
    private readonly Stopwatch sinceStart = new();
    private readonly Lock tailLock = new();
    private string errorTail = "";       // the last of what the kernel wrote to its standard error

    public KernelProcess(IHostServices host, Action<Action> post)
    {
        this.host = host;
        this.post = post;
    }

    /// <summary>How the start came out; announced on the main thread.</summary>
    public event Action<StartOutcome>? Started;
    /// <summary>A change to the state.</summary>
    public event Action<JsonElement>? Patch;
    /// <summary>An indication not about the state of the page.</summary>
    public event Action<JsonElement>? Event;
    /// <summary>The kernel quit on its own (with the last of what it wrote to its standard error).</summary>
    public event Action<string>? Exited;
    /// <summary>A record from the kernel could not be read at all.</summary>
    public event Action? Unreadable;

    /// <summary>How many requests still await an answer.</summary>
    public int Outstanding => replies.Count;

    /// <summary>The kernel is running and can be written to.</summary>
    public bool IsRunning => outbox is not null && process is { HasExited: false };

    /// <summary>The kernel's process id, while it runs.</summary>
    public int? ProcessId => process is { HasExited: false } running ? running.Id : null;

    /// <summary>Starts the kernel and announces <c>init</c>; gives <see cref="StartOutcome.Late"/> when it has not answered within <paramref name="timeout"/>.</summary>
    public async Task<StartOutcome> StartAsync(JsonObject initial, TimeSpan timeout)
    {
        KernelCommand? command = KernelCommand.Resolve();
        if (command is null)
        {
            Log.Write("kernel: cannot find the kernel (see KernelCommand.Resolve)");
            return Finish(new StartOutcome.Failed(new Words(
                "找不到 Ralvotor 的内核，安装的 Ralvotor 可能不完整。请重新下载安装。",
                "Ralvotor's engine is missing; this copy of Ralvotor may be incomplete. Please download and install it again.")));
        }
        // The old kernel is killed, and its waiting callers are answered with Quit, before the
        // generation moves on. Its reader threads then see that live no longer matches and fall
        // silent.
        Discard();
        int current = ++generation;
        // The reader threads check live rather than generation, because generation is changed only
        // on the main thread.
        live = current;
        stopping = false;

        // UTF-8 without a byte order mark: the default encoding of the standard streams is the system code page,
        // and <see cref="JsonSerializerOptions.Default"/> writes a chosen character as itself,
        // so Chinese text would go out corrupted.
        ProcessStartInfo start = new(command.Node)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false),
            WorkingDirectory = Path.GetTempPath(),
        };
        foreach (string parameter in command.Arguments) start.ArgumentList.Add(parameter);
        // The environment is cleared so that the kernel sees only the variables that
        // KernelEnvironment supplies.
        start.Environment.Clear();      // the kernel is given only what it needs

        Process launched;
        lock (tailLock) errorTail = "";
        foreach (KeyValuePair<string, string?> entry in KernelCommand.KernelEnvironment())
        {
            string key = entry.Key;
            string? value = entry.Value;
            start.Environment[key] = value;
        }
        try
        {
            launched = Process.Start(start) ?? throw new InvalidOperationException("no process");
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException)
        {
            Log.Write("kernel: could not start: " + error.Message);
            return Finish(new StartOutcome.Failed(new Words(
                "Ralvotor 的内核启动不了：" + error.Message,
                "Ralvotor's engine could not start: " + error.Message)));
        }
        // It is tied to this program's lifetime (see JobObject).
        if (OperatingSystem.IsWindows())
            JobObject.Adopt(launched);
        process = launched;
        Log.Write($"kernel: started {command.Node} {command.Script} (pid {launched.Id})");
        Channel<byte[]> queue = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });      // in the order written
        outbox = queue;
        _ = Task.Run(() => WriteLoop(launched.StandardInput.BaseStream, queue.Reader));
        new Thread(() => ReadLoop(launched, current)) { IsBackground = true, Name = "kernel stdout" }.Start();
        new Thread(() => ReadErrors(launched, current)) { IsBackground = true, Name = "kernel stderr" }.Start();
        // Requests made from here on are held until init is answered. When the start fails before
        // this line, answered stays true, so Send writes directly and gets NotRunning.
        answered = false;
        sinceStart.Restart();

        // init takes its id from the same counter as ordinary requests, so a reply can never be
        // confused with another request's reply.
        startId = ++counter;
        TaskCompletionSource<StartOutcome> waiter = new();
        starting = waiter;
        Enqueue(new JsonObject { ["id"] = startId, ["method"] = "init", ["params"] = initial });
        // After a timeout, starting stays set. A late answer still goes through Finish, which
        // raises Started and releases the held requests.
        if (await Task.WhenAny(waiter.Task, Task.Delay(timeout)) == waiter.Task)
            return await waiter.Task;
        Log.Write("kernel: did not answer init in time; its answer is taken when it comes");
        return new StartOutcome.Late();
    }

    /// <summary>
    /// Makes a request. The answer, if any, comes later (or not at all:
    /// the kernel may be gone).
    /// </summary>
    /// <param name="then">
    /// What to do about its answer: the result which was had, or null when
    /// the kernel refused it or is not running any more.
    /// Called on the main thread.
    /// </param>
    public void Request(string method, JsonObject? parameters = null, Action<JsonElement?>? then = null) =>
        Send(method, parameters, (result, _) => then?.Invoke(result));

    /// <summary>
    /// Sends a message that needs no answer (a gesture), and tells
    /// <paramref name="failed"/> when it could not be sent.
    /// </summary>
    public void Deliver(string method, JsonObject parameters, Action<string> failed) =>
        Send(method, parameters, (_, error) =>
        {
            if (error is not null) failed(error);
        });

    /// <summary>
    /// Makes a request, and returns its answer (the result, or null when the
    /// kernel refused it, or went away), on the main thread.
    /// </summary>
    public Task<JsonElement?> CallAsync(string method, JsonObject? parameters = null)
    {
        TaskCompletionSource<JsonElement?> done = new();
        // TrySetResult is used so that a second call of the callback cannot throw.
        Request(method, parameters, result => done.TrySetResult(result));
        return done.Task;
    }

    /// <summary>Ends it, in a moment at most (for an orderly quit).</summary>
    public void Stop()
    {
        Process? running = process;
        // A kernel that has already exited is left alone, and stopping stays unset so that Ended
        // can still report an unexpected exit.
        if (running is null || running.HasExited) return;
        stopping = true;
        // Id 0 is never issued by Send, because the counter is incremented before use, so no reply
        // can match this message.
        Enqueue(new JsonObject { ["id"] = 0, ["method"] = "shutdown", ["params"] = new JsonObject() });
        // The channel is completed after the shutdown line has been queued, so that line is the
        // last one written. The write loop then closes the kernel's input.
        outbox?.Writer.TryComplete();
        outbox = null;
        // After 2000 ms the process tree is killed if it has not left on its own.
        _ = Task.Delay(2000).ContinueWith(_ => Kill(running), TaskScheduler.Default);   // if it's stuck
    }

    /// <summary>Ends it almost at once (only when Ralvotor has been asked to quit again).</summary>
    public void KillNow()
    {
        // stopping is set before the exit check, so a quit already under way is not reported as
        // unexpected.
        stopping = true;
        Process? running = process;
        if (running is null || running.HasExited) return;
        Enqueue(new JsonObject { ["id"] = 0, ["method"] = "shutdown", ["params"] = new JsonObject() });
        // This gives the write loop about 150 ms to deliver the shutdown line before the kill.
        Thread.Sleep(150);
        Kill(running);
    }

    private static void Kill(Process running)
    {
        try
        {
            if (!running.HasExited)
                running.Kill(entireProcessTree: true);
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            Log.Write("kernel: could not end it: " + error.Message);
        }
    }

    // ----- sending and receiving -----------------------------------------

    private void Send(string method, JsonObject? parameters, Action<JsonElement?, string?> reply)
    {
        int id = ++counter;
        // The callback is registered before writing, so a reply that arrives quickly always finds
        // it.
        replies[id] = reply;
        JsonObject request = new()
        {
            ["id"] = id,
            ["method"] = method,
            ["params"] = parameters ?? new JsonObject(),
        };
        // Requests are held only while a kernel exists and has not yet answered init. With no
        // outbox, Enqueue fails and the caller is told NotRunning.
        if (!answered && outbox is not null)
        {
            held.Add(request);          // in the order written, once init has been answered
            return;
        }
        if (!Enqueue(request))
        {
            replies.Remove(id);
            post(() => reply(null, NotRunning));
        }
    }

    private bool Enqueue(JsonNode message)
    {
        byte[] data = Encoding.UTF8.GetBytes(Json.Write(message) + "\n");
        // With no outbox, because the kernel is not started or has ended, this returns false and
        // nothing is written.
        return outbox?.Writer.TryWrite(data) ?? false;
    }

    /// <summary>
    /// The only writer to the kernel's input, so the lines reach it in
    /// the order they are given by.
    /// </summary>
    /// <remarks>
    /// Writing to it never makes the caller wait on a program that is not reading.
    /// </remarks>
    private static async Task WriteLoop(Stream input, ChannelReader<byte[]> queue)
    {
        try
        {
            await foreach (byte[] data in queue.ReadAllAsync().ConfigureAwait(false))
            {
                // Each line is flushed on its own so the kernel receives it without waiting for
                // more output to accumulate.
                await input.WriteAsync(data).ConfigureAwait(false);
                await input.FlushAsync().ConfigureAwait(false);
            }
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException)
        {
            // The callers whose lines were never written are answered with Quit when Ended or
            // Discard runs.
            return;             // the kernel is gone; they are answered elsewhere
        }
        finally
        {
            // Closing the input lets the kernel see the end of it.
            try { input.Close(); } catch (IOException) { }
        }
    }

    // ----- reading the kernel's standard output ---------------------------

    private void ReadLoop(Process running, int current)
    {
        Stream stream = running.StandardOutput.BaseStream;
        LineSplitter splitter = new();
        byte[] chunk = new byte[65536];
        while (true)
        {
            int count;
            try { count = stream.Read(chunk, 0, chunk.Length); }
            catch (Exception error) when (error is IOException or ObjectDisposedException)
            {
                break;
            }
            if (count <= 0)
                break;
            foreach (byte[] raw in splitter.Append(chunk.AsSpan(0, count)))
            {
                // Lines from a kernel that has since been replaced are dropped here, before
                // parsing. Blank lines carry no record and are skipped too.
                if (live != current || raw.Length == 0) continue;
                JsonElement record;
                try { record = Json.Parse(raw); }
                catch (JsonException)
                {
                    string head = Encoding.UTF8.GetString(raw, 0, Math.Min(raw.Length, 160));
                    Log.Write($"kernel: a record could not be read ({raw.Length} bytes): {head}");
                    // This is checked again on the main thread, because a restart may have
                    // happened between reading the line and running this.
                    post(() => { if (generation == current) Unreadable?.Invoke(); });
                    continue;
                }
                string? method = Json.Str(record, "method");
                if (method is not null && method.StartsWith("host.", StringComparison.Ordinal))
                {
                    string? reqId = Json.Str(record, "id");
                    if (reqId is not null)
                    {
                        // Answered here, on the reading thread, without going through the main thread.
                        JsonNode? answer;
                        // A failing host handler must not end the reading loop, so every failure
                        // except running out of memory becomes a null result.
                        try { answer = HostRequests.Answer(host, method, Json.Field(record, "params") ?? default); }
                        catch (Exception error) when (error is not OutOfMemoryException)
                        {
                            Log.Write($"kernel: {method} failed: {error.GetType().Name}: {error.Message}");
                            answer = null;
                        }
                        // The id is echoed back exactly as the kernel sent it, read as a string. A
                        // null answer still produces a reply, so the kernel is never left waiting
                        // on a host request.
                        Enqueue(new JsonObject { ["id"] = reqId, ["result"] = answer });
                        continue;
                    }
                }
                post(() => Handle(current, record));
            }
        }
        // This waits up to 2000 ms so that ExitCode can usually be read in Ended. If the process
        // is still running, the code is shown as "?".
        try { running.WaitForExit(2000); }
        catch (InvalidOperationException) { }
        post(() => Ended(current, running));
    }

    private void ReadErrors(Process running, int current)    // keep the tail for when it quits unexpectedly
    {
        try
        {
            while (true)
            {
                string? line = running.StandardError.ReadLine();
                if (line is null) break;
                Log.Write("kernel: " + line);
                // Text from a replaced kernel is still logged, but it is kept out of the tail
                // reported for the current one.
                if (live == current)
                    lock (tailLock)
                    {
                        errorTail = (errorTail + line + "\n");
                        // Only the last 4000 characters are kept. For example, a tail of 3990
                        // characters plus a 19-character line and its newline makes 4010
                        // characters, and the first 10 are dropped.
                        if (errorTail.Length > 4000) errorTail = errorTail[^4000..];
                    }
            }
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException) { }
    }

    // ----- main thread ------------------------------------------------

    private void Handle(int current, JsonElement record)
    {
        // A record posted by an older kernel can still arrive after a new one has started.
        // Comparing against generation keeps its replies from being matched to the new kernel's
        // ids.
        if (current != generation) return;          // the result of an older, ended kernel
        string? method = Json.Str(record, "method");
        if (!answered)
        {
            if (method is null && Json.Int(record, "id") == startId)
            {
                answered = true;
                StartOutcome outcome = Json.Field(record, "error") is { } error
                    ? new StartOutcome.Failed(new Words(
                        "Ralvotor 的内核没能准备好：" + Json.Str(error, "message"),
                        "Ralvotor's engine could not get ready: " + Json.Str(error, "message")))
                    : new StartOutcome.Ready(Json.Field(record, "result") ?? default);
                Finish(outcome);
            }
            return;                 // until init has been answered, only it is of interest
        }
        switch (method)
        {
            case "patch": Patch?.Invoke(Json.Field(record, "params") ?? default); return;
            case "event": Event?.Invoke(Json.Field(record, "params") ?? default); return;
        }
        if (method is not null) return;
        int? replyId = Json.Int(record, "id");      // otherwise, the answer to a request
        // Remove makes each callback run at most once. A reply with an unknown or repeated id is
        // ignored.
        if (replyId is int id && replies.Remove(id, out Action<JsonElement?, string?>? reply))
        {
            string? message = Json.Field(record, "error") is { } error ? Json.Str(error, "message") : null;
            if (message is not null) Log.Write("kernel: said no: " + message);
            // When the reply has an error message, the result is passed as null. When it has
            // neither an error nor a result, the default element is passed.
            reply(message is null ? (Json.Field(record, "result") ?? default) : null, message);
        }
    }

    // Settles the start: the held requests are sent, or answered with NotRunning when it did not get ready.
    private StartOutcome Finish(StartOutcome outcome)
    {
        if (outcome is StartOutcome.Ready)
            Log.Write($"kernel: answered init {sinceStart.ElapsedMilliseconds} ms after it was started");
        // The list is copied and cleared first, because a reply callback may make a new request.
        // With answered already true, such a request goes straight to the outbox instead of into
        // this list.
        List<JsonObject> queued = [.. held];       // passed along towards the kernel, in the order asked
        held.Clear();
        foreach (JsonObject note in queued)
        {
            // Ids are always set as ints in Send, so this cast always succeeds.
            int id = (int)note["id"]!;
            // When it did not get ready, or could not be written to, the caller is told NotRunning and may try again.
            if (outcome is not StartOutcome.Ready || !Enqueue(note))
                if (replies.Remove(id, out Action<JsonElement?, string?>? reply))
                    reply(null, NotRunning);
        }
        Started?.Invoke(outcome);
        starting?.TrySetResult(outcome);
        starting = null;
        return outcome;
    }

    private void Ended(int current, Process running)
    {
        if (current != generation) return;          // already replaced
        outbox?.Writer.TryComplete();
        outbox = null;
        // What is still to be answered will not be (this kernel has gone).
        List<Action<JsonElement?, string?>> waiting = [.. replies.Values];
        replies.Clear();
        foreach (Action<JsonElement?, string?> reply in waiting)
            reply(null, Quit);
        // An exit asked for through Stop, KillNow or Discard raises neither Failed nor Exited, but
        // the callers still waiting have already been answered with Quit.
        if (stopping) return;
        string tail;
        lock (tailLock) tail = errorTail;
        string code = running.HasExited ? running.ExitCode.ToString(CultureInfo.InvariantCulture) : "?";
        Log.Write("kernel: quit unexpectedly (exit code " + code + ")");
        // A kernel that dies before answering init counts as a failed start, not as an unexpected
        // exit.
        if (!answered)
        {
            answered = true;
            // Only the last line of standard error goes into the message. An empty tail gives an
            // empty string.
            string last = tail.Trim().Split('\n').LastOrDefault() ?? "";
            Finish(new StartOutcome.Failed(new Words(
                "Ralvotor 的内核一启动就退出了。" + last,
                "Ralvotor's engine quit as soon as it started. " + last)));
        }
        else Exited?.Invoke(tail);
    }

    private void Discard()      // an old kernel, about to be replaced
    {
        live = 0;
        if (process is { } running)
        {
            stopping = true;
            outbox?.Writer.TryComplete();
            outbox = null;
            Kill(running);
            process = null;
        }
        List<Action<JsonElement?, string?>> waiting = [.. replies.Values];
        replies.Clear();
        held.Clear();
        foreach (Action<JsonElement?, string?> reply in waiting)
            reply(null, Quit);
    }
}

/// <summary>Splits the kernel's standard output into its lines, whatever the size of the pieces they arrive in.</summary>
/// <remarks>
/// The lines are taken from the pipe as they are written and handed over in batches.
/// </remarks>
internal sealed class LineSplitter
{
    private byte[] pending = new byte[65536];       // a line can be larger than one read from the pipe
    private int length;

    public List<byte[]> Append(ReadOnlySpan<byte> chunk)
    {
        if (length + chunk.Length > pending.Length)
            Array.Resize(ref pending, Math.Max(pending.Length * 2, length + chunk.Length));
        chunk.CopyTo(pending.AsSpan(length));
        length += chunk.Length;

        List<byte[]> lines = [];
        int start = 0;
        while (true)
        {
            // end is counted from start, not from the beginning of the buffer, so start moves
            // forward by end + 1 to step past the newline.
            int end = pending.AsSpan(start, length - start).IndexOf((byte)'\n');
            if (end < 0) break;
            // Each line is copied out because the buffer is reused. The newline is not included,
            // and a carriage return before it would be kept.
            lines.Add(pending.AsSpan(start, end).ToArray());
            start += end + 1;
        }
        if (start > 0)
        {
            // The unfinished tail is moved to the front so that the next chunk continues it. The
            // buffer never shrinks after it has grown.
            pending.AsSpan(start, length - start).CopyTo(pending);
            length -= start;
        }
        return lines;
    }
}
