using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Ralvotor.Core.Kernel;
using Ralvotor.Core.Model;

namespace Ralvotor.Core.Tests;

/// <summary>The host's storage, kept in memory.</summary>
internal sealed class MemoryHost : IHostServices
{
    private readonly Lock gate = new();
    private (string email, string refreshToken)? saved;
    public List<string> Trashed { get; } = [];

    public (string email, string refreshToken)? ReadSignIn() { lock (gate) return saved; }
    public void SaveSignIn(string email, string refreshToken) { lock (gate) saved = (email, refreshToken); }
    public void DeleteSignIn() { lock (gate) saved = null; }
    public bool Trash(string path) { lock (gate) Trashed.Add(path); return false; }
}

/// <summary>
/// A KernelLink as the app joins it, over the stand-in kernel, with a main thread of its own: what
/// the link posts runs on the test's thread while it waits.
/// </summary>
internal sealed class KernelHarness : IDisposable
{
    private readonly ConcurrentQueue<Action> posted = new();
    public MemoryHost Host { get; } = new();
    public KernelLink Link { get; }
    public string Support { get; } = Directory.CreateTempSubdirectory("ralvotor-kernel-").FullName;
    public string Folder { get; }
    public List<TaskItem> Shown { get; } = [];

    public KernelHarness()
    {
        Folder = Directory.CreateDirectory(Path.Combine(Support, "work")).FullName;
        Link = new KernelLink(Host, posted.Enqueue) { ShownTasks = () => Shown };
    }

    public StartOutcome Start(string? gateway = null)
    {
        JsonObject parameters = KernelLink.InitParams("test", "DESK", gateway, development: true, remote: true);
        parameters["support"] = Support;
        parameters["defaultFolder"] = Folder;
        parameters["exportDir"] = Path.Combine(Support, "export");
        return Wait(Link.StartAsync(parameters));
    }

    public T Wait<T>(Task<T> task)
    {
        Until(() => task.IsCompleted);
        return task.Result;
    }

    /// <summary>Runs what the link posts until the condition holds; fails after ten seconds.</summary>
    public void Until(Func<bool> condition)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("the kernel did not get there in time");
            if (posted.TryDequeue(out Action? action)) action();
            else Thread.Sleep(2);
        }
    }

    public TaskItem Create(RunMode mode = RunMode.Auto)
    {
        TaskItem task = Link.Create("test", Folder, Link.Mirror.Catalog.DefaultOption, ThinkLevel.Medium, mode);
        Shown.Add(task);
        return task;
    }

    /// <summary>Sends a prompt and waits for its run to end.</summary>
    public void Say(TaskItem task, string text)
    {
        int done = task.Lines.Count(line => line.Kind == LineKind.Done);
        Link.Send(task, text);
        Until(() => task.Lines.Count(line => line.Kind == LineKind.Done) > done && task.Status == TaskState.Idle);
    }

    public void Dispose()
    {
        Link.Shutdown();
        Link.Dispose();
    }
}
