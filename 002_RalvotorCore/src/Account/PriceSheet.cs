using Ralvotor.Core.Model;

namespace Ralvotor.Core.Account;

/// <summary>One model, and what it costs per million tokens.</summary>
public sealed record PriceRow(
    ModelOption Option,
    double Input,
    double Output,
    double CacheRead,
    double CacheWrite,
    double Typical,
    int? LongAbove);

/// <summary>Who makes a model's family of models, and the colour a card names them with.</summary>
public static class ModelFamily
{
    /// <summary>
    /// Unknown providers fall back to their vendor's own name.
    /// </summary>
    public static string Name(string provider, string vendor) => provider switch
    {
        "anthropic" => "Claude",
        "openai" => "GPT",
        "google" => "Gemini",
        _ => vendor,
    };

    /// <summary>
    /// These are resource keys looked up by name; renaming one needs the matching resource renamed
    /// too.
    /// </summary>
    public static string BrushKey(string provider) => provider switch
    {
        "anthropic" => "ClaudeBrush",
        "openai" => "GptBrush",
        "google" => "PurpleBrush",
        _ => "CyanBrush",
    };
}

/// <summary>
/// The rows the account page's price sheet is built from, kept apart from the window so what a model costs, and the
/// order the sheet puts its rows in, can be decided without building one.
/// </summary>
public static class PriceSheet
{
    /// <summary>
    /// How the tokens of typical use split between cache writes, cache reads and output.
    /// </summary>
    public static readonly (double Writes, double Reads, double Output) Share = (0.068, 0.917, 0.015);

    /// <summary>
    /// Every model in the catalog with what it costs: the price the account is charged where it has one, otherwise
    /// the list price times the factor, and a model with neither left off.
    /// </summary>
    public static IReadOnlyList<PriceRow> Rows(ModelCatalog catalog, IReadOnlyList<ModelPrice> served, double factor)
    {
        var rows = new List<PriceRow>();
        foreach (var option in catalog.Options)
        {
            // A price the account is charged for takes precedence over the list price and is not
            // multiplied by the factor.
            var list = catalog.ListPriceOf(option.Id);
            var charged = served.FirstOrDefault(price => price.Model == option.PiId);
            if (charged is not null)
            {
                rows.Add(new PriceRow(option, charged.Input, charged.Output, charged.CacheRead, charged.CacheWrite,
                    charged.Typical, list?.LongAbove));
            }
            else if (list is { Input: { } input, Output: { } output, CacheRead: { } cacheRead })
            {
                // With no cache-write price, cache writes are priced as input, which the Gemini
                // footnote relies on.
                var cacheWrite = list.CacheWrite.GetValueOrDefault(input);
                // For example write 3.75, read 0.3 and output 15 give 0.255 + 0.2751 + 0.225 =
                // 0.755 before the factor.
                var typical = cacheWrite * Share.Writes + cacheRead * Share.Reads + output * Share.Output;
                rows.Add(new PriceRow(option, input * factor, output * factor, cacheRead * factor,
                    cacheWrite * factor, typical * factor, list.LongAbove));
            }
        }
        return rows;
    }

    /// <summary>The factor list prices are charged at: the account's own markup, else 1.3× through the gateway, else no markup.</summary>
    public static double Factor(AccountState account, bool gateway) =>
        account.Markup > 0 ? account.Markup : gateway ? 1.3 : 1;

    public static string Label(this PriceMeasure measure) => measure switch
    {
        PriceMeasure.Typical => Localizer.L("一般用法", "Typical use"),
        PriceMeasure.Input => Localizer.L("输入", "Input"),
        PriceMeasure.Output => Localizer.L("输出", "Output"),
        _ => Localizer.L("缓存命中", "Cache hits"),
    };

    public static double Value(this PriceMeasure measure, PriceRow row) => measure switch
    {
        PriceMeasure.Typical => row.Typical,
        PriceMeasure.Input => row.Input,
        PriceMeasure.Output => row.Output,
        _ => row.CacheRead,
    };

    public static string Note(this PriceMeasure measure) => measure switch
    {
        PriceMeasure.Typical => Localizer.L(
            "做事时模型会反复读同一段上下文，大部分 token 是缓存命中。按 Ralvotor 用户平均的用法折算（约九成二是缓存命中、百分之一点五是输出），一百万 token 大约这么多钱；对话越长、读的文件越大，用得越多。",
            "While working, the model reads the same context again and again, so most tokens are cache hits. In the mix Ralvotor is used with on average (about 92% cache hits, 1.5% output), a million tokens cost about this much; longer conversations and bigger files use more."),
        PriceMeasure.Input => Localizer.L(
            "模型第一次读到的内容：你的话、文件、命令的结果。",
            "What the model reads for the first time: your words, files, the results of commands."),
        PriceMeasure.Output => Localizer.L(
            "模型写出来的东西，包括它的思考。思考强度越高，输出越多。",
            "What the model writes, its thinking included. The higher the thinking level, the more output."),
        _ => Localizer.L(
            "再次读到同一段上下文时按缓存命中算，比输入便宜得多。",
            "Reading the same context again counts as a cache hit, which costs far less than input."),
    };

    /// <summary>Cheapest first by the chosen measure, ties kept in catalog order.</summary>
    public static IReadOnlyList<PriceRow> Sorted(IReadOnlyList<PriceRow> rows, PriceMeasure measure) =>
        [.. rows.Select((row, index) => (row, index))
            .OrderBy(pair => measure.Value(pair.row))
            .ThenBy(pair => pair.index)
            .Select(pair => pair.row)];

    /// <summary>The makers the rows come from, each once in the order it first appears, with its family's name.</summary>
    public static IReadOnlyList<(string Provider, string Name)> Families(IReadOnlyList<PriceRow> rows)
    {
        var families = new List<(string Provider, string Name)>();
        foreach (var row in rows)
        {
            // A linear scan is enough for the handful of providers; the first row of each provider
            // sets its name.
            if (!families.Any(each => each.Provider == row.Option.Provider))
                families.Add((row.Option.Provider, ModelFamily.Name(row.Option.Provider, row.Option.Vendor)));
        }
        return families;
    }

    /// <summary>
    /// The notes under the sheet: what the figures are, which prompts cost more, and how Gemini's cache writes count.
    /// </summary>
    public static string Footnote(IReadOnlyList<PriceRow> rows, bool gateway)
    {
        var lines = new List<string>
        {
            gateway
                ? Localizer.L("美元，每百万 token，就是从你的额度里扣的价。", "US dollars per million tokens: what is taken from your credit.")
                : Localizer.L("开发直连：这是各家的官方价，美元，每百万 token。", "Developer key: the makers' list prices, in US dollars per million tokens."),
        };

        // Uses the lowest threshold among the rows, with -1 standing for none, so one note covers
        // every starred model.
        var longAbove = rows.Select(row => row.LongAbove).OfType<int>().DefaultIfEmpty(-1).Min();
        if (longAbove >= 0)
        {
            // The same threshold in each language's unit: 200000 is 20 万 and 200K.
            var tenThousands = AccountText.Number(longAbove / 10000.0, 0, 1);
            var thousands = AccountText.Number(longAbove / 1000.0, 0, 1);
            lines.Add(Localizer.L(
                $"带 * 的模型，一次的提示超过 {tenThousands} 万 token 时按更高一档算。",
                $"Models marked * cost more for a prompt over {thousands}K tokens."));
        }

        if (rows.Any(row => row.Option.Provider == "google"))
            lines.Add(Localizer.L("Gemini 没有单独的缓存写入价，按输入算。", "Gemini has no separate cache-write price; it counts as input."));

        return string.Join("\n", lines);
    }
}
