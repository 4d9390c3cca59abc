using System.Globalization;
using Ralvotor.Core.Account;
using Ralvotor.Core.Model;

namespace Ralvotor.Core.Tests;

public class PriceTests
{
    private static ModelCatalog Catalog()
    {
        ModelCatalog catalog = new();
        catalog.Take(Json.Parse("""
            {"options":[{"id":"s","name":"S","piID":"ps","provider":"anthropic"},{"id":"g","name":"G","piID":"pg","provider":"google","vendor":"Google"},
                        {"id":"o","name":"O","piID":"po","provider":"openai"},{"id":"none","name":"N","piID":"pn"}],
             "body":{"models":[{"id":"s","pi":{"cost":{"input":3,"output":15,"cacheRead":0.3,"cacheWrite":3.75,"tiers":[{"inputTokensAbove":200000}]}}},
                               {"id":"g","pi":{"cost":{"input":1,"output":4,"cacheRead":0.25}}}]}}
            """));
        return catalog;
    }

    [Fact]
    public void TheSheetChargesTheServedPriceElseTheListPriceTimesTheFactor()
    {
        IReadOnlyList<PriceRow> rows = PriceSheet.Rows(Catalog(), [new ModelPrice("po", 2, 8, 0.5, 2, 1)], 1.3);

        Assert.Equal(["s", "g", "o"], rows.Select(row => row.Option.Id));
        Assert.Equal(0.7551 * 1.3, rows[0].Typical, 9);
        Assert.Equal(15 * 1.3, rows[0].Output, 9);
        Assert.Equal(1.3, rows[1].CacheWrite, 9);
        Assert.Equal((8.0, 1.0), (rows[2].Output, rows[2].Typical));
        Assert.Equal(["g", "s", "o"], PriceSheet.Sorted(rows, PriceMeasure.Typical).Select(row => row.Option.Id));
        Assert.Equal([("anthropic", "Claude"), ("google", "Gemini"), ("openai", "GPT")], PriceSheet.Families(rows));
    }

    [Fact]
    public void TheFootnoteNamesTheTierAndGeminisCacheWrites()
    {
        IReadOnlyList<PriceRow> rows = PriceSheet.Rows(Catalog(), [], 1);
        string note = PriceSheet.Footnote(rows, gateway: true);
        Assert.Contains("over 200K tokens", note);
        Assert.Contains("Gemini has no separate cache-write price", note);
        Assert.Equal(1, PriceSheet.Factor(new AccountState(), gateway: false));
        Assert.Equal(1.3, PriceSheet.Factor(new AccountState(), gateway: true));
    }

    [Fact]
    public void MoneyAndTokensRead()
    {
        Assert.Equal("$0.0083", AccountText.Money(0.0083));
        Assert.Equal("$12.00", AccountText.Money(12));
        Assert.Equal("$20", AccountText.Dollars(20));
        Assert.Equal("$0.050", AccountText.Unit(0.05));
        Assert.Equal("1,234.5", AccountText.Number(1234.5, 0, 1));
        ModelPrice price = new("p", 0, 0, 0, 0, 0.5);
        Assert.Equal("10M", AccountText.Tokens(5, price));
        Assert.Equal("0.1M", AccountText.Tokens(0.001, price));
        Assert.Null(AccountText.Tokens(5, price with { Typical = 0 }));
        Localizer.Use("zh");
        try { Assert.Equal("1,000 万", AccountText.Tokens(5, price)); }
        finally { Localizer.Use("en"); }
    }

    [Fact]
    public void ChartDaysAndTicksFollowTheRules()
    {
        DateTimeOffset now = new(2030, 6, 30, 12, 0, 0, TimeSpan.Zero);
        Assert.Equal("Today", AccountText.ChartDay("2030-06-30", now));
        Assert.Equal("6/29", AccountText.ChartDay("2030-06-29", now));
        Assert.Equal("2030-02-30", AccountText.ChartDay("2030-02-30", now));
        Assert.Equal("dd/MM", AccountText.MonthDayFigures(CultureInfo.GetCultureInfo("de-DE")));
        Assert.Equal([0, 20000, 40000, 60000, 80000], AccountText.Ticks(77125));
        Assert.Equal([0, 1], AccountText.Ticks(0));
    }

    [Fact]
    public void ModelNamesCreditsAndAllowancesAreWorded()
    {
        Assert.Equal("Sonnet 4.5", AccountText.ModelName("claude-sonnet-4-5", new ModelCatalog()));
        Assert.Equal("Sonnet 5.5", AccountText.ModelName("claude-sonnet-5-5", new ModelCatalog()));
        Assert.Equal("gpt-x", AccountText.ModelName("gpt-x", new ModelCatalog()));
        Assert.Equal("Welcome credit", AccountText.CreditTitle(new Credit(1, "grant", 5, default, null, null)));
        Assert.Equal("Thanks", AccountText.CreditTitle(new Credit(1, "grant", 5, default, "谢谢", "Thanks")));
        Membership member = new("active", true, 0.425, null, DateTimeOffset.UnixEpoch, false, "pro", null);
        Assert.Equal("43% used", AccountText.UsedText(member));
        Assert.Equal("Used up", AccountText.UsedText(member with { Used = 1 }));
        Assert.Contains("will not renew", AccountText.RenewalText(member, null, false));
    }

    [Fact]
    public void SpendingCountsOnlyRises()
    {
        Settings.Set(Spending.Key, null);
        Mirror mirror = new();
        TaskItem task = new("T", "t", "/", ModelCatalog.Fallback, ThinkLevel.Medium, RunMode.Auto) { Cost = 1 };
        mirror.Insert(task);
        using Spending spending = new(mirror);
        task.Cost = 1.5;
        task.Cost = 0.5;
        task.Cost = 0.75;
        mirror.Remove(task);
        task.Cost = 9;
        Assert.Equal(0.75, Spending.Total, 9);
    }
}
