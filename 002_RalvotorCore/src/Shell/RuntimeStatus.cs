using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Ralvotor.Core.Model;

namespace Ralvotor.Core.Shell;

/// <summary>One <c>runtime_status</c> message — where getting Codex ready is.</summary>
public sealed partial class RuntimeStatus : ObservableObject
{
    /// <summary>
    /// Text starts empty rather than null so Notice can test its length.
    /// </summary>
    public RuntimeStatus() => Text = "";

    /// <summary>
    /// Notice, IsFailed and IsFetching are derived from State, so a state change has to raise them
    /// as well.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Notice), nameof(IsFailed), nameof(IsFetching))]
    public partial RuntimeState State { get; set; }

    /// <summary>The fetch's 0..100 share where it knows one.</summary>
    [ObservableProperty]
    public partial double? Percent { get; set; }

    /// <summary>
    /// Notice also reads Text, so Text raises it too.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Notice))] public partial string Text { get; set; }
    [ObservableProperty] public partial string? Error { get; set; }
    [ObservableProperty] public partial string? Bash { get; set; }

    /// <summary>Getting Codex has failed.</summary>
    public bool IsFailed => State == RuntimeState.Failed;

    /// <summary>A bootstrap fetch that is still under way.</summary>
    public bool IsFetching => State is RuntimeState.Fetching or RuntimeState.RetryingWithBash;

    /// <summary>What the shell puts on the screen for the runtime — the app's own words while it's fetching or
    /// has failed, nothing otherwise or when there are no words.</summary>
    public string? Notice => State is RuntimeState.Fetching or RuntimeState.RetryingWithBash or RuntimeState.Failed
        && Text.Length > 0 ? Text : null;

    /// <summary>Codex getting ready, taken off a `runtime_status` message by the server's own state codes, in its
    /// own words. A state code the app doesn't know leaves the state as it was.</summary>
    internal void Take(JsonElement value)
    {
        // An unknown or missing state code keeps the current State, while every other field is
        // overwritten, even when absent.
        State = Kinds.Parse<RuntimeState>(Json.Str(value, "state")) is { } state ? state : State;
        Percent = Json.Number(value, "percent");
        Error = Json.Str(value, "error");
        Bash = Json.Str(value, "bash");
        // A message without text clears the notice instead of leaving the previous words.
        Text = Json.Str(value, "text") ?? "";
    }
}
