using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralvotor.Core.Model;

/// <summary>The catalog of models Ralvotor can drive, and which one is the initial default. Until a catalog is taken the
/// built-in fallback is the only option; the default id falls back to the head of the options, else the built-in
/// fallback.</summary>
public sealed partial class ModelCatalog : ObservableObject {
	public static readonly ModelOption Fallback = new ModelOption("sonnet", "Sonnet 5.5", "claude-sonnet-5-5", "anthropic",
		"Anthropic", Enum.GetValues<ThinkLevel>(), "");

	public ModelCatalog() {
		Options = [Fallback];
		DefaultId = Fallback.Id;
		// Until the first take, the previous values equal the current ones.
		PreviousOptions = Options;
		PreviousDefaultId = DefaultId;
	}
	
	public IReadOnlyList<ModelOption> PreviousOptions { get; private set; }
	public string PreviousDefaultId { get; private set; }
	
	/// <summary>The default among <paramref name="options"/> with <paramref name="defaultId"/>: the match, else the head of
	/// the list, else the built-in fallback.</summary>
	public static ModelOption DefaultIn(IReadOnlyList<ModelOption> options, string defaultId) => options.FirstOrDefault(option => option.Id == defaultId) ?? (options.Count > 0 ? options [ 0 ] : Fallback);

	/// <summary>The current model catalog options.</summary>
	[ObservableProperty]
	public partial IReadOnlyList<ModelOption> Options { get; set; }
	[ObservableProperty]
	public partial string DefaultId { get; set; }
	/// <summary>The catalog's revision as the last <see cref="Take"/> reported it; unchanged when it reports none.</summary>
	[ObservableProperty]
	public partial int Revision { get; set; }
	
	public ModelOption DefaultOption => DefaultIn(Options, DefaultId);

	/// <summary>The current model option with <paramref name="id"/>, or <c>null</c> if none; matched by id only.</summary>
	public ModelOption? Named(string? id) => id == null ? null : Options.FirstOrDefault(option => option.Id == id);

	/// <summary>The catalog body last taken (the jsonl <c>body</c>). Null until one is reported.</summary>
	public JsonElement? Body { get; private set; }

	/// <summary>The list price for <paramref name="id"/>, from <see cref="Body"/>: the model's <c>pi.cost</c>, else its
	/// <c>overrides.cost</c>, with <c>LongAbove</c> being the first tier's <c>inputTokensAbove</c>; null when there is no
	/// body, no model with this id, or the first such model has no cost object.</summary>
	public ListPrice? ListPriceOf(string id) {
		if (Body is not { } body) return null;
		foreach (var model in Json.Items(body, "models")) {
			if (Json.Str(model, "id") != id) continue;
			// The pi cost wins over the overrides cost whenever pi has a cost field at all, even a
			// non-object one, which then yields null at the next check.
			var cost = (Json.Field(model, "pi") is { } pi ? Json.Field(pi, "cost") : null)
				?? (Json.Field(model, "overrides") is { } overrides ? Json.Field(overrides, "cost") : null);
			// Only the first model with a matching id is consulted; if it has no cost object the
			// search stops here rather than trying later duplicates.
			if (cost is not { ValueKind: JsonValueKind.Object } prices) return null;
			// Only the first tier's threshold is taken; with no tiers, FirstOrDefault gives null
			// and LongAbove stays null.
			var longAbove = Json.Items(prices, "tiers").Select(tier => Json.Number(tier, "inputTokensAbove")).FirstOrDefault();
			return new ListPrice(Json.Number(prices, "input"), Json.Number(prices, "output"), Json.Number(prices, "cacheRead"),
				Json.Number(prices, "cacheWrite"), (int?)longAbove);
		}
		return null;
	}

	/// <summary>The option a stored value names: a string is a catalog id; an object is an inline spec, returned as the
	/// current option when its id matches one, else parsed from the spec; null when neither applies.</summary>
	public ModelOption? From(JsonElement value) {
		if (Json.AsString(value) is { } s)
			return this.Named(s);
		if (value.ValueKind != JsonValueKind.Object) return null;

		// An inline spec whose id matches a current option resolves to that option, so the spec's
		// other fields are ignored in that case.
		return this.Named(Json.Str(value, "id")) ?? ModelOption.FromSpec(value);
	}

	/// <summary>Installs a reported catalog: its options (an empty or unparsable list keeps the current one), its default
	/// id when present, its body (null when absent or not an object) and its revision when present; the previous options
	/// and default id are kept first.</summary>
	internal void Take(JsonElement value) {
		// The previous options and default id are captured before anything is replaced, so they
		// always hold what was in effect just before this take, even when the take changes
		// nothing.
		this.PreviousOptions = Options;
		this.PreviousDefaultId = DefaultId;
		var items = Json.Items(value, "options").Select(ModelOption.FromSpec).OfType<ModelOption>().ToList();
		// An empty or wholly unparsable options list keeps the current options, so Options never
		// becomes empty once set.
		if (items.Count > 0) Options = items;
		if (Json.Str(value, "defaultID") is { } defaultId)
			this.DefaultId = defaultId;
		// Any non-object body, including an absent one, clears Body, so a later take without a
		// body drops prices from an earlier one.
		this.Body = Json.Field(value, "body") is var field and ({ ValueKind: JsonValueKind.Object }) ? field : null;
		// A report without a revision keeps the last one rather than resetting it.
		Revision = Json.Int(value, "revision") is { } revision ? revision : Revision;
		// DefaultOption is computed from Options and DefaultId, so its change is raised by hand
		// after both may have moved.
		OnPropertyChanged(nameof(DefaultOption));
	}
}

/// <summary>What is listed for one model, per million tokens; null means none is listed. <see cref="LongAbove"/> is the
/// input-token threshold of the first long-context tier, null when the model has no such tier.</summary>
public sealed record ListPrice(double? Input, double? Output, double? CacheRead, double? CacheWrite, int? LongAbove);

/// <summary>A command pi reports: a slash command with its note and where it comes from (e.g. <c>"user"</c>,
/// <c>"prompt"</c>, <c>"skill"</c>, <c>"extension"</c>).</summary>
public sealed record PiCommand(string Name, string Note, string Source);

/// <summary>An open question transcript line: its options, shown as <see cref="Choices"/>, the highlight (moved modulo
/// their count), and the input hints.</summary>
public sealed partial class Question : ObservableObject {
	public ObservableCollection<QuestionChoice> Choices { get; } = [];

	public Question() => this.Options = [];

	[ObservableProperty]
	public partial IReadOnlyList<string> Options { get; set; }

	[ObservableProperty]
	public partial int Highlight { get; set; }

	[ObservableProperty]
	public partial bool TakesText { get; set; }

	[ObservableProperty]
	public partial string? Prefill { get; set; }

	[ObservableProperty]
	public partial DateTimeOffset? Deadline { get; set; }

	[ObservableProperty]
	public partial string? Answer { get; set; }

	public TranscriptLine Line { get; internal set; } = null!;

	/// <summary>Moves the highlight by <paramref name="delta"/> (wrapping modulo the option count).</summary>
	public void Move(int delta) {
		// With no options the highlight is left as it is, which also avoids dividing by zero.
		if (this.Options.Count > 0)
			Highlight = ((Highlight + delta) % this.Options.Count + this.Options.Count) % this.Options.Count;
	}

	partial void OnOptionsChanged(IReadOnlyList<string> value) {
		Choices.Clear();
		for (var index = 0; index < value.Count; index++)
			Choices.Add(new QuestionChoice(this, index, value[index]) { IsHighlighted = index == Highlight });
	}

	partial void OnHighlightChanged(int value) {
		foreach (var choice in Choices)
			choice.IsHighlighted = choice.Index == value;
	}
}

/// <summary>One row of a question line's bubble: an option with its label, note and preview.</summary>
public sealed partial class QuestionChoice : ObservableObject {
	public const string SkipMark = "\u200B\u2060skip";
	public const string PreviewMark = "\u200B\u2060preview:";

	internal QuestionChoice(Question question, int index, string option) {
		this.Question = question;
		this.Index = index;
		this.Option = option;
		(this.Label, this.Note, this.Preview, this.Skips) = Parse(option);
	}

	public Question Question { get; }
	public int Index { get; }

	/// <summary>The option as sent: an optional leading <see cref="SkipMark"/>, the title line, then note lines and
	/// <see cref="PreviewMark"/>-prefixed preview lines, all split back out by <see cref="Parse"/>.</summary>
	public string Option { get; }

	public string Label { get; }
	public string Note { get; }
	public string? Preview { get; }

	/// <summary>True for the row flagged <see cref="SkipMark"/>: confirming it declines the whole question.</summary>
	public bool Skips { get; }

	/// <summary>The title the row shows: the label, prefixed with ⇥ when it declines.</summary>
	public string Shown => this.Skips ? $"⇥ {this.Label}" : this.Label;

	public bool HasNote => this.Note.Length > 0;

	[ObservableProperty]
	public partial bool IsHighlighted { get; set; }

	/// <summary>Splits the option into its label, note and preview, and whether it declines: an option is the title line
	/// optionally followed by a <see cref="PreviewMark"/> line (markdown preview) and note lines.</summary>
	public static (string Label, string Note, string? Preview, bool Skips) Parse(string option) {
		var text = option;
		// The skip mark is honoured only at the very start of the option, before the title line.
		var skips = text.StartsWith(SkipMark, StringComparison.Ordinal);
		if (skips) text = text[SkipMark.Length ..];
		// Lines split on '\n' only, so a "\r\n" option keeps a trailing '\r' on the label and
		// notes.
		var lines = text.Split('\n');
		string? preview = null;
		var notes = new List<string>();
		foreach (var line in lines.Skip(1))
			if (line.StartsWith(PreviewMark, StringComparison.Ordinal)) preview = line[PreviewMark.Length ..];
			else notes.Add(line);
		// Split always yields at least one element, so the label is present even for an empty
		// option.
		return (lines [ 0 ], string.Join('\n', notes), preview, skips);
	}
}
