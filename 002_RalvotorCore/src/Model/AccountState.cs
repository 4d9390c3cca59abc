using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralvotor.Core.Model;

/// <summary>
/// The account as the backend describes it — observable by the UI.
/// </summary>
public sealed partial class AccountState : ObservableObject
{
    private string? lastReport;

    /// <summary>
    /// Starts with the same fallbacks a report without plans or packs would produce.
    /// </summary>
    public AccountState()
    {
        Plans = Plan.Fallback;
        Prices = [];
        Packs = [10, 30, 100];
    }

    [ObservableProperty] public partial bool IsSignedIn { get; set; }
    [ObservableProperty] public partial string? Email { get; set; }

    public JsonElement Raw { get; private set; }

    /// <summary>The account's balance as reported; absent when the report has none.</summary>
    [ObservableProperty] public partial double? Balance { get; set; }

    /// <summary>The account's membership, when the report describes one.</summary>
    [ObservableProperty] public partial Membership? Member { get; set; }

    /// <summary>The usage report, when the backend supplies one.</summary>
    [ObservableProperty] public partial UsageReport? Usage { get; set; }

    [ObservableProperty] public partial IReadOnlyList<Plan> Plans { get; set; }
    [ObservableProperty] public partial IReadOnlyList<ModelPrice> Prices { get; set; }
    [ObservableProperty] public partial IReadOnlyList<double> Packs { get; set; }
    [ObservableProperty] public partial double MinimumCredit { get; set; } = 0.02;
    [ObservableProperty] public partial double Markup { get; set; }
    [ObservableProperty] public partial string? Problem { get; set; }

    /// <summary>What could not be read from the service, as reported by the backend.</summary>
    [ObservableProperty] public partial string? LoadProblem { get; set; }

    /// <summary>The address the last sign-in code was sent to.</summary>
    [ObservableProperty] public partial string? CodeEmail { get; set; }

    /// <summary>When the last code was sent to <see cref="CodeEmail" />.</summary>
    [ObservableProperty] public partial DateTimeOffset? CodeSentAt { get; set; }

    /// <summary>Whether an operation is in flight.</summary>
    [ObservableProperty] public partial bool IsWorking { get; set; }

    [ObservableProperty] public partial bool LowOnCredit { get; set; }

    [ObservableProperty] public partial bool OutOfCredit { get; set; }

    /// <summary>What to say about the credit right now, as reported by the backend; absent when there is nothing to say.</summary>
    [ObservableProperty] public partial string? CreditNotice { get; set; }

    public event Action? Changed;

    /// <summary>
    /// Applies one backend report. A report whose raw JSON text matches the last one is skipped
    /// whole, so no property raises a change and Changed does not fire.
    /// </summary>
    internal void Take(JsonElement value)
    {
        var raw = value.GetRawText();
        if (raw == lastReport) return;
        lastReport = raw;
        Raw = value;

        IsSignedIn = Json.Bool(value, "isSignedIn") == true;
        // Signed in with no email in the report gives an empty string; signed out always clears
        // Email to null.
        Email = IsSignedIn ? Json.Str(value, "email") ?? "" : null;

        Balance = Json.Number(value, "balance");
        Member = Json.Field(value, "member") is { ValueKind: JsonValueKind.Object } member ? Membership.From(member) : null;
        Usage  = Json.Field(value, "usage") is { ValueKind: JsonValueKind.Object } usage ? UsageReport.From(usage) : null;

        var plans = Json.Items(value, "plans")
            .Where(plan => Json.Str(plan, "id") is not null && Json.Number(plan, "usd") is > 0)
            .Select(plan => new Plan(Json.Str(plan, "id")!, Json.Number(plan, "usd")!.Value))
            .ToList();
        // Plans need an id and a positive usd amount; if none qualify, the fallback list is used
        // so the UI never shows an empty plan list.
        Plans = plans.Count > 0 ? plans : Plan.Fallback;

        // Entries without a model are dropped; any missing rate counts as 0.
        Prices = [.. Json.Items(value, "prices")
            .Where(price => Json.Str(price, "model") is not null)
            .Select(price => new ModelPrice(
                Json.Str(price, "model")!,
                Json.Number(price, "input") ?? 0,
                Json.Number(price, "output") ?? 0,
                Json.Number(price, "cacheRead") ?? 0,
                Json.Number(price, "cacheWrite") ?? 0,
                Json.Number(price, "typical") ?? 0))];

        List<double> packs = [.. Json.Items(value, "packs").Select(Json.AsNumber).OfType<double>().Where(pack => pack > 0)];
        // Non-numeric, zero and negative entries are dropped; an empty result falls back to the
        // same 10, 30 and 100 the constructor starts with.
        Packs = packs.Count > 0 ? packs : [10, 30, 100];

        // A missing minimumCredit resets to 0.02 each time, matching the initial value, rather
        // than keeping the last reported one.
        MinimumCredit = Json.Number(value, "minimumCredit") ?? 0.02;
        // Unlike the other fields, a missing markup keeps the previous value instead of resetting,
        // so a report without it never drops the markup to zero.
        Markup = Json.Number(value, "markup") ?? Markup;
        Problem = Json.Str(value, "problem");
        LoadProblem = Json.Str(value, "loadProblem");
        CodeEmail = Json.Str(value, "codeEmail");
        CodeSentAt = Json.Time(value, "codeSentAt");
        IsWorking = Json.Bool(value, "isWorking") == true;
        LowOnCredit = Json.Bool(value, "lowOnCredit") == true;
        OutOfCredit = Json.Bool(value, "outOfCredit") == true;
        CreditNotice = Json.Str(value, "creditNotice");
        // Raised once, after every property above has been set, so handlers see the whole report
        // applied.
        Changed?.Invoke();
    }
}
