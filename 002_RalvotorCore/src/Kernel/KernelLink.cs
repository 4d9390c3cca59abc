using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Ralvotor.Core.Model;
using Ralvotor.Core.Remote;

namespace Ralvotor.Core.Kernel;

/// <summary>
/// What stands between the screen and the kernel subprocess. The screen never touches pipes
/// or wire lines; changes come back as numbered patches applied to the mirror.
/// If the kernel cannot be brought up at all this still works: the task list is there, with
/// one notice at the top.
/// </summary>
public sealed partial class KernelLink : ObservableObject, IDisposable
{
	private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(15);

	public Mirror Mirror { get; } = new();
	public RemoteControl Remote { get; } = new();
	public KernelProcess Process { get; }

	/// The machine-wide defaults, read off the panel at the moment they are asked for.
	public Func<JsonObject> SavedDefaults { get; set; } = () => new JsonObject
	{
		["model"] = null, ["think"] = null, ["mode"] = null
	};

	/// The tasks that are on screen right now, in whatever order they are shown.
	public Func<IEnumerable<TaskItem>> ShownTasks { get; set; } = () => Array.Empty<TaskItem>();

	[ObservableProperty] public partial bool IsReady { get; set; }
	/// Whether this window has EVER had a running kernel.
	[ObservableProperty] public partial bool HasBeenReady { get; set; }
	[ObservableProperty] public partial string? Problem { get; private set; }
	public bool HasGivenUp => !IsReady && Problem != null;

	/// Words that could not be delivered, handed back with their pictures.
	public event Action<TaskItem, string, IReadOnlyList<ImageAttachment>>? GiveBack;
	public event Action<TaskItem, string>? EditorText;
	/// A link the kernel wants opened.
	public event Action<string>? OpenRequested;
	public event Action? BecameReady;

	private JsonObject? startParams;
	private readonly List<DateTimeOffset> restarts = new();
	private bool resyncing;
	private readonly HashSet<string> interrupted = new();

	/// Kept as Words so the notice can be shown again in the new language when the
	/// language changes.
	private Words? problem;

	public KernelLink(IHostServices host, Action<Action> post)
	{
		Process = new KernelProcess(host, post);
		Process.Started += Started;
		Process.Patch += ReceivePatch;
		Process.Event += ApplyEvent;
		Process.Exited += Exited;
		Process.Unreadable += Resync;
		Mirror.Loaded += TaskLoaded;
		Localizer.Changed += LanguageChanged;
		Mirror.RemoteValue += Remote.Mirror;
		Remote.Send = (method, parameters, done) =>
			Process.Request(method, parameters, reply => done());
	}

	/// <summary>
	/// HasGivenUp is computed, so a change of IsReady must raise it by hand.
	/// </summary>
	partial void OnIsReadyChanged(bool value) => OnPropertyChanged(nameof(HasGivenUp));

	public static JsonObject InitParams(string client, string device, string? gateway,
		bool development, string resources = "", bool remote = false)
	{
		var parameters = new JsonObject
		{
			["support"] = RalvotorPaths.Support,
			["resources"] = resources,
			["language"] = Localizer.Code,
			["locale"] = Localizer.Culture.Name,
			["client"] = client,
			["savedMarkup"] = Settings.GetNumber("gatewayMarkup") ?? 0,
			["device"] = device,
			["exportDir"] = RalvotorPaths.ExportFolder,
			["defaultFolder"] = RalvotorPaths.DefaultFolder,
			["remote"] = remote
		};
		if (gateway != null)
			parameters["gateway"] = gateway;
		if (development)
			parameters["dev"] = true;
		return parameters;
	}

	public Task<StartOutcome> StartAsync(JsonObject initial)
	{
		// The copy is taken before the defaults are added, so a restart reads the defaults afresh
		// rather than reusing the ones from the first start.
		startParams = (JsonObject)initial.DeepClone();
		initial["defaults"] = SavedDefaults();
		return Process.StartAsync(initial, StartTimeout);
	}

	private void Started(StartOutcome outcome)
	{
		switch (outcome)
		{
			case StartOutcome.Ready ready:
				SetProblem(null);
				Remote.KernelStarted();
				Mirror.ApplySnapshot(ready.Snapshot);
				IsReady = true;
				HasBeenReady = true;
				// What already shows on screen is brought up to date at once and not left to
				// wait for someone to click it. Done here for a start and again after a resync,
				// so a reconnection brings the panels that are open up to the minute too.
				foreach (var item in ShownTasks())
					LoadIfNeeded(item);
				Log.Write($"kernel: ready, {Mirror.Tasks.Count} tasks");
				BecameReady?.Invoke();
				break;
			case StartOutcome.Failed failed:
				GiveUp(failed.Why);
				break;
		}
	}

	private void Exited(string reason)
	{
		// Only the last line of what the kernel left is logged; an empty reason logs nothing after
		// the sentence.
		Log.Write("kernel: quit unexpectedly. " +
			(reason.Trim().Split('\n').LastOrDefault() ?? ""));
		IsReady = false;
		// Busy tasks are remembered so that, once each is loaded again, a note tells the owner its
		// work was cut off.
		foreach (var task in Mirror.Tasks.Where(task => task.IsBusy))
			interrupted.Add(task.Id);
		// Restart quietly, so a single crash cannot take the window with it. More than three
		// times in a minute and it is given up on, loudly, because what it is doing will not
		// fix itself.
		var now = DateTimeOffset.Now;
		// A sliding window of one minute: restarts at 0s, 10s and 20s, then a crash at 30s makes
		// four and it is given up on. A crash at 75s instead would leave only three.
		restarts.RemoveAll(time => now - time > TimeSpan.FromMinutes(1));
		restarts.Add(now);
		if (restarts.Count > 3)
			GiveUp(new Words(
				"Ralvotor 的内核一分钟里意外退出了好几次，已经不再自动重启。",
				"Ralvotor's engine quit unexpectedly several times in a minute, so it is no longer restarted on its own."));
		else
			Restart();
	}

	private void GiveUp(Words why)
	{
		IsReady = false;
		foreach (var task in Mirror.Tasks.Where(task => task.IsBusy))
		{
			interrupted.Add(task.Id);
			// Busy tasks are set idle here because no kernel is left to finish them; a plain crash
			// leaves them alone, as the restart is expected to report their state.
			task.Status = TaskState.Idle;
			task.Activity = null;
			// A running line that will never finish would otherwise show as running forever.
			foreach (var line in task.Lines.Where(line => line.IsRunning))
				line.IsRunning = false;
		}
		SetProblem(why);
		Log.Write("kernel: given up (" + why.EnglishText + ")");
	}

	private void SetProblem(Words? why)
	{
		problem = why;
		// The shown text is rebuilt from the kept Words when the language changes.
		Problem = why?.ToString();
		// HasGivenUp depends on Problem as well as IsReady, so it is raised here too.
		OnPropertyChanged(nameof(HasGivenUp));
	}

	public void Retry()
	{
		SetProblem(null);
		// A manual retry starts the crash count from nothing, so three more quick crashes are
		// allowed before giving up again.
		restarts.Clear();
		Restart();
	}

	private void Restart()
	{
		// Nothing can be restarted before StartAsync has been called once.
		if (startParams == null)
			return;
		// Language, locale, defaults and default folder may have changed since the first start, so
		// they are read again for every restart.
		var parameters = (JsonObject)startParams.DeepClone();
		parameters["language"] = Localizer.Code;
		parameters["locale"] = Localizer.Culture.Name;
		parameters["defaults"] = SavedDefaults();
		parameters["defaultFolder"] = RalvotorPaths.DefaultFolder;
		Process.StartAsync(parameters, StartTimeout);
	}

	private readonly List<JsonElement> heldPatches = new();

	private void ReceivePatch(JsonElement patch)
	{
		if (resyncing)
		{
			heldPatches.Add(patch);
			return;
		}
		if (Mirror.ApplyPatch(patch) == Mirror.PatchResult.Gap)
		{
			Log.Write($"kernel: patch {Json.Int(patch, "seq")} after {Mirror.Seq}; taking everything again");
			Resync();
			// The gap patch is held after Resync, because Resync clears the held list first. Added
			// before, it would be wiped and lost.
			heldPatches.Add(patch);
		}
	}

	private void Resync()
	{
		// Only one snapshot request is in flight at a time; a second gap or unreadable line while
		// waiting just adds to the held patches.
		if (resyncing)
			return;
		resyncing = true;
		// Patches held for an earlier resync are dropped here; the new snapshot supersedes them.
		heldPatches.Clear();
		Process.Request("snapshot", null, result =>
		{
			// Cleared before replaying so the held patches go through ReceivePatch to the mirror
			// instead of being held again. A replayed patch that still finds a gap starts a fresh
			// resync.
			resyncing = false;
			var held = heldPatches.ToList();
			heldPatches.Clear();
			// Patches held while waiting are applied after the snapshot. Anything the
			// snapshot has already caught up with is skipped.
			if (result is { ValueKind: JsonValueKind.Object } snapshot)
			{
				Mirror.ApplySnapshot(snapshot);
				// What came back is used the moment it comes, so a panel that was already open
				// is not left showing what it showed before. Everything else still waits until
				// a user asks for it.
				foreach (var item in ShownTasks())
					LoadIfNeeded(item);
				// Example: the snapshot brings the mirror to seq 40 and patches 39, 41 and 42 were
				// held; 39 is skipped and 41 and 42 are applied in order.
				foreach (var patch in held.Where(patch =>
				         Json.Int(patch, "seq").GetValueOrDefault() > Mirror.Seq))
					ReceivePatch(patch);
			}
		});
	}

	private void TaskLoaded(TaskItem task)
	{
		// Remove both tests and consumes the mark, so each interruption gives exactly one note.
		if (!interrupted.Remove(task.Id))
			return;
		Note(task, Localizer.L("Ralvotor 的内核意外退出后重新启动了，这个任务刚才在做的事中断了。",
			"Ralvotor's engine stopped unexpectedly and was started again; what this task was doing was interrupted."));
	}

	private void ApplyEvent(JsonElement parameters)
	{
		var task = Mirror.FindTask(Json.Str(parameters, "task"));
		switch (Json.Str(parameters, "type"))
		{
			case "giveBack" when task != null:
				GiveBack?.Invoke(task, Json.Str(parameters, "text") ?? "",
					Mirror.Images(Json.Field(parameters, "images") ?? default));
				break;
			// Events naming a task the mirror does not know are dropped, except link and pairing
			// events, which need no task.
			case "editorText" when task != null && Json.Str(parameters, "text") is { } text:
				EditorText?.Invoke(task, text);
				break;
			case "open" when Json.Str(parameters, "url") is { } url:
				OpenRequested?.Invoke(url);
				break;
			case "pairRequest":
				Remote.PairRequested(parameters);
				break;
		}
	}

	private void LanguageChanged()
	{
		Mirror.LanguageChanged();
		Problem = problem?.ToString();
		Remote.LanguageChanged();
		TellSettings(language: true);
	}

	/// Tells a running kernel the saved defaults, and the language too when asked.
	public void TellSettings(bool language = false)
	{
		var parameters = new JsonObject { ["defaults"] = SavedDefaults() };
		if (language)
		{
			parameters["language"] = Localizer.Code;
			parameters["locale"] = Localizer.Culture.Name;
		}
		Process.Request("settings.set", parameters, null);
	}

	/// Tells a running kernel the default folder.
	public void TellDefaultFolder() => Process.Request("settings.set", new JsonObject
	{
		["defaultFolder"] = RalvotorPaths.DefaultFolder
	}, null);

	/// Kills the kernel at once on quit.
	public void Shutdown() => Process.KillNow();

	// --- All of the actions, one per command the owner can ask for. ---------

	public TaskItem Create(string title, string folder, ModelOption model, ThinkLevel think,
		RunMode mode, bool planning = false)
	{
		// The id is made here so the task can be shown and inserted into the mirror before the
		// kernel answers.
		var task = new TaskItem(Guid.NewGuid().ToString().ToUpperInvariant(), title, folder, model,
			model.Nearest(think), mode) { Planning = planning };
		Mirror.Insert(task);
		Process.Request("task.create", new JsonObject
		{
			["id"] = task.Id,
			["title"] = task.Title,
			["folder"] = task.Folder,
			["model"] = model.Spec(),
			["think"] = task.Think.Wire(),
			["mode"] = mode.Wire(),
			["planning"] = planning
		}, null);
		return task;
	}

	/// If the kernel is not there to take it, the words go back to the composer through
	/// giveback rather than being lost silently.
	public void Send(TaskItem task, string text, bool later = false,
		IReadOnlyList<ImageAttachment>? images = null)
	{
		var pictures = images ?? Array.Empty<ImageAttachment>();
		Process.Deliver("task.send", new JsonObject
		{
			["task"] = task.Id,
			["text"] = text,
			["later"] = later,
			["images"] = new JsonArray(pictures.Select(image => new JsonObject
			{
				["file"] = image.File,
				["source"] = image.Source
			}).ToArray<JsonNode?>())
		}, error =>
		{
			// Only a kernel that is not running hands the words back; any other delivery error
			// drops them.
			if (error == "the kernel is not running")
				GiveBack?.Invoke(task, text, pictures);
		});
	}

	public void Stop(TaskItem task) => Process.Request("task.stop", Of(task), null);
	public void TakeBack(TaskItem task) => Process.Request("task.takeBack", Of(task), null);

	/// Answers the given line's question, or the task's open one, passing on the question's
	/// highlight.
	public void Answer(TaskItem task, bool ok, TranscriptLine? line = null)
	{
		var row = line ?? task.OpenQuestion;
		var parameters = Of(task);
		parameters["ok"] = ok;
		// The line id is sent only when a line was named; with the open question, the kernel is
		// left to pick it, though its highlight is still passed.
		if (line != null)
			parameters["line"] = line.Id;
		if (row?.Question is { } question)
			parameters["highlight"] = question.Highlight;
		Process.Request("task.answer", parameters, null);
	}

	public void Choose(TaskItem task, TranscriptLine line, string option)
	{
		var parameters = Of(task);
		parameters["line"] = line.Id;
		parameters["option"] = option;
		Process.Request("task.choose", parameters, null);
	}

	/// Shown the moment it is chosen, without waiting for the kernel. When the model does
	/// not offer the task's thinking level, the level follows to the nearest one it does.
	public void SetModel(TaskItem task, ModelOption model)
	{
		task.Model = model;
		var parameters = Of(task);
		parameters["model"] = model.Spec();
		Process.Request("task.set", parameters, null);
		// The level is checked against the new model after the model is sent, so the kernel gets
		// the model first and then any corrected level.
		var thinking = model.Nearest(task.Think);
		if (thinking != task.Think)
			SetThink(task, thinking);
	}

	public void SetThink(TaskItem task, ThinkLevel level)
	{
		// The level is clamped to the task's current model, so SetModel must assign the model
		// before this runs.
		task.Think = task.Model.Nearest(level);
		var parameters = Of(task);
		parameters["think"] = task.Think.Wire();
		Process.Request("task.set", parameters, null);
	}

	public void SetMode(TaskItem task, RunMode mode)
	{
		task.Mode = mode;
		var parameters = Of(task);
		parameters["mode"] = mode.Wire();
		Process.Request("task.set", parameters, null);
	}

	public void SetFolder(TaskItem task, string folder)
	{
		task.Folder = folder;
		var parameters = Of(task);
		parameters["folder"] = folder;
		Process.Request("task.set", parameters, null);
	}

	public void Note(TaskItem task, string text)
	{
		var parameters = Of(task);
		parameters["text"] = text;
		Process.Request("task.note", parameters, null);
	}

	/// A task that has not been read off disk yet has nothing in it. Loaded when it is
	/// shown rather than all at start-up.
	public void LoadIfNeeded(TaskItem? task)
	{
		// A task with no session file has nothing on disk, and IsLoading stops a second request
		// while one is on its way.
		if (task == null || task.IsLoaded || task.IsLoading || task.SessionFile == null)
			return;
		task.IsLoading = true;
		Process.Request("task.load", Of(task), null);
	}

	public void Delete(TaskItem task)
	{
		// Removed from the mirror first, so the screen drops it without waiting for the kernel.
		Mirror.Remove(task);
		Process.Request("task.delete", Of(task), null);
	}

	public void Rename(TaskItem task, string name)
	{
		var trimmed = name.Trim();
		// A blank or all-space name leaves the title unchanged and sends nothing.
		if (trimmed.Length == 0)
			return;
		task.Title = trimmed;
		var parameters = Of(task);
		parameters["name"] = trimmed;
		Process.Request("task.rename", parameters, null);
	}

	/// Copies the task in the kernel and hands back the copy as the mirror knows it, or null.
	public void Duplicate(TaskItem task, Action<TaskItem?> then)
		=> Process.Request("task.duplicate", Of(task), result
			=> then(Mirror.FindTask(result.HasValue ? Json.Str(result.Value, "task") : null)));

	/// Copies the task from the line the owner chose and hands back the copy, or null.
	public void Branch(TaskItem task, TranscriptLine line, Action<TaskItem?> then)
	{
		var parameters = Of(task);
		parameters["line"] = line.Id;
		Process.Request("task.branch", parameters, result
			=> then(Mirror.FindTask(result.HasValue ? Json.Str(result.Value, "task") : null)));
	}

	public void Export(TaskItem task) => Process.Request("task.export", Of(task), null);

	public void LastReply(TaskItem task, Action<string?> done)
		=> Process.Request("task.lastReply", Of(task), result
			=> done(result.HasValue ? Json.Str(result.Value, "text") : null));

	/// A line with its own address opens that. One with full detail has it written out by
	/// the kernel, and the path it gives back is opened.
	public void OpenWhole(TaskItem task, TranscriptLine line, Action<string> open)
	{
		// A line's own address wins over its full detail; a line with neither opens nothing.
		if (line.Url is { } address)
		{
			open(address);
			return;
		}
		if (line.FullDetail == null)
			return;
		var parameters = Of(task);
		parameters["line"] = line.Id;
		Process.Request("task.openWhole", parameters, result
			=> { if ((result.HasValue ? Json.Str(result.Value, "path") : null) is { } path) open(path); });
	}

	public async Task<bool> SendCode(string email)
	{
		var result = await Process.CallAsync("account.sendCode",
			new JsonObject { ["email"] = email }).ConfigureAwait(true);
		// Only a reply that reads as true counts; no reply or any other value gives false.
		return result is { } value && Json.AsBool(value) == true;
	}

	public async Task<bool> Verify(string code)
	{
		var result = await Process.CallAsync("account.verify",
			new JsonObject { ["code"] = code }).ConfigureAwait(true);
		return result is { } value && Json.AsBool(value) == true;
	}

	public void SignOut() => Process.Request("account.signOut", null, null);
	public void RefreshAccountSoon() => Process.Request("account.refreshSoon", null, null);

	/// A purchase is stated in dollars.
	public void Buy(double usd) =>
		Process.Request("account.buy", new JsonObject { ["usd"] = usd }, null);
	public void Subscribe(string plan) =>
		Process.Request("account.subscribe", new JsonObject { ["plan"] = plan }, null);
	public void ChangePlan(string plan) =>
		Process.Request("account.changePlan", new JsonObject { ["plan"] = plan }, null);
	public void ManageSubscription() => Process.Request("account.portal", null, null);
	public void CameForward() => Process.Request("account.cameForward", null, null);
	public void Woke() => Process.Request("account.woke", null, null);

	public void TogglePlan(TaskItem task) => Process.Request("task.plan", Of(task), null);
	public void Report(TaskItem task) => Process.Request("task.report", Of(task), null);

	public void Compact(TaskItem task, string focus = "")
	{
		var parameters = Of(task);
		parameters["focus"] = focus;
		Process.Request("task.compact", parameters, null);
	}

	public void ReloadCommands() => Process.Request("commands.reload", null, null);

	private static JsonObject Of(TaskItem task) => new() { ["task"] = task.Id };

	/// <summary>
	/// Only the language subscription is undone; the others are on objects this link owns.
	/// </summary>
	public void Dispose() => Localizer.Changed -= LanguageChanged;
}
