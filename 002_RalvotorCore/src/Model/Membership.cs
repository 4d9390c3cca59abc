namespace Ralvotor.Core.Model;

using System.Text.Json;

/// <summary>A membership's status and current period as the sub service reports them</summary>
public sealed record Membership(
    string Status,
    bool Active,
    double Used,
    DateTimeOffset? PeriodStart,
    DateTimeOffset PeriodEnd,
    bool Renews,
    string? Plan,
    string? PeriodPlan)
{
    /// <summary>An active membership whose period quota is fully spent</summary>
    public bool IsUsedUp => Active && Used >= 1.0;

    /// <summary>Subscription states that wait on a payment</summary>
    public bool NeedsPayment
    {
        get
        {
            // Only these two exact lowercase status strings count; any other value, including
            // "none", needs no payment.
            return Status is "past_due" or "incomplete";
        }
    }

    /// <summary>The unused remainder, floored to whole percent</summary>
    public string LeftText
    {
        get
        {
            if (IsUsedUp) return Localizer.L("用完了", "Used up");

            // floored and at least one point, so a quota that isn't used up never reads as "0% left"
            var percent = Math.Max((int)Math.Floor((1.0 - Used) * 100.0), 1);
            return Localizer.L($"还剩 {percent}%", $"{percent}% left");
        }
    }

    /// <summary>Accepts a membership document; null when <c>periodEnd</c> is absent</summary>
    internal static Membership? From(JsonElement entry)
    {
        // Without "periodEnd" the whole document is rejected; every other field falls back: status
        // to "none", flags to false, used to 0.
        if (Json.Time(entry, "periodEnd") is not { } periodEnd) return null;
        return new Membership(
            Json.Str(entry, "status") ?? "none",
            Json.Bool(entry, "active") ?? false,
            Json.Number(entry, "used") ?? 0.0,
            Json.Time(entry, "periodStart"),
            periodEnd,
            Json.Bool(entry, "renews") ?? false,
            Json.Str(entry, "plan"),
            Json.Str(entry, "periodPlan"));
    }
}

/// <summary>The usage document: the two totals, the daily series, per-model shares and the newest credits</summary>
public sealed record UsageReport(
    double Today,
    double Month,
    IReadOnlyList<UsageDay> Days,
    IReadOnlyList<UsageShare> ByModel,
    IReadOnlyList<Credit> Credits)
{
    /// <summary>Accepts the usage document; absent fields read as 0 or empty</summary>
    internal static UsageReport From(JsonElement entry)
    {
        // Days without a "date" and model shares without a "model" are dropped; a missing "usd" on
        // a kept entry reads as 0.
        IReadOnlyList<UsageDay> days = [.. Json.Items(entry, "days")
            .Where(day => Json.Str(day, "date") is not null)
            .Select(day => new UsageDay(Json.Str(day, "date")!, Json.Number(day, "usd") ?? 0.0))];
        IReadOnlyList<UsageShare> byModel = [.. Json.Items(entry, "byModel")
            .Where(share => Json.Str(share, "model") is not null)
            .Select(share => new UsageShare(Json.Str(share, "model")!, Json.Number(share, "usd") ?? 0.0))];
        // Entries without a readable "at" time are skipped entirely rather than given a default,
        // since At cannot be null.
        IReadOnlyList<Credit> credits = [.. Json.Items(entry, "credits").Select((credit, index) => (credit, index))
            .Where(pair => Json.Time(pair.credit, "at") is not null)
            .Select(pair => new Credit(Json.Int(pair.credit, "id") ?? pair.index,
                Json.Str(pair.credit, "kind"), Json.Number(pair.credit, "usd") ?? 0.0, Json.Time(pair.credit, "at")!.Value,
                Json.Str(pair.credit, "note"), Json.Str(pair.credit, "noteEn")))];

        return new UsageReport(Json.Number(entry, "today") ?? 0.0, Json.Number(entry, "month") ?? 0.0, days, byModel, credits);
    }
}

/// <summary>One day of the usage response's daily series</summary>
public sealed record UsageDay(string Date, double Usd);

/// <summary>One model's slice of the spend</summary>
public sealed record UsageShare(string Model, double Usd);

/// <summary>One credit from the usage response</summary>
public sealed record Credit(int Id, string? Kind, double Usd, DateTimeOffset At, string? Note, string? NoteEn);
