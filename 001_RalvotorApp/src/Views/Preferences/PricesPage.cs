/*
 * Shows per-model prices in two sections built from the rows PriceSheet.Rows returns: a
 * SelectorBar of PriceMeasure values above PriceBars drawn for the chosen measure, then a grid
 * with four price columns per model. The chosen measure is kept in the measure field, which the
 * selector and the static Wanted string can both change before calling RebuildSoon. Listen ties
 * account changes and catalog DefaultOption changes to RebuildSoon as well.
 */
using Ralvotor.Core;
using Ralvotor.Core.Account;
using Ralvotor.App.Services;
using Ralvotor.App.Support;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Ralvotor.App.Views.Preferences;

/// <summary>每个模型价格。上面按所选的计量方式用条形图比较各模型，下面是完整的价格表。</summary>
internal sealed class PricesPage : SettingsPage
{
    /// <summary>
    /// Static so it can be set before this page exists. Shown parses it as a PriceMeasure name,
    /// ignoring case, and clears it only when parsing succeeds.
    /// </summary>
    public static string Wanted { get; set; }
    /// <summary>
    /// Starts at default(PriceMeasure). Build reads it both to preselect a selector item and to
    /// draw the bars.
    /// </summary>
    PriceMeasure measure;

    public PricesPage() : base("SettingsPrices") { }

    /// <summary>
    /// Each call with true adds one more subscription to both events, so calls with true and false
    /// need to pair up.
    /// </summary>
    protected override void Listen(bool on)
    {
        if (on)
        {
            Kernel.Mirror.Account.Changed += RebuildSoon;
            Kernel.Mirror.Catalog.PropertyChanged += CatalogChanged;
        }
        else
        {
            Kernel.Mirror.Account.Changed -= RebuildSoon;
            Kernel.Mirror.Catalog.PropertyChanged -= CatalogChanged;
        }
    }

    void CatalogChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName == "DefaultOption") RebuildSoon();
    }

    public override void Shown()
    {
        // The `is { } wanted` pattern skips null. If the page is not loaded yet, only measure is
        // set, and the first Build picks it up without an extra rebuild.
        if (Wanted is { } wanted && System.Enum.TryParse(wanted, true, out PriceMeasure asked))
        {
            measure = asked;
            Wanted = null;
            if (IsLoaded) RebuildSoon();
        }
        // Runs on every Shown, whether or not Wanted was set.
        Kernel.RefreshAccountSoon();
    }

    protected override void Build(StackPanel into)
    {
        var account = Kernel.Mirror.Account;
        var rows = PriceSheet.Rows(Kernel.Mirror.Catalog, account.Prices, PriceSheet.Factor(account, App.UsesGateway));
        // With no rows, only a sign-in note is shown, and neither the selector nor the table is
        // built.
        if (rows.Count == 0)
        {
            into.Children.Add(Form.Section(null, [], Loc.L("登录后这里显示各模型的价格。", "Sign in to see what each model costs.")));
            return;
        }
        var picker = new SelectorBar();
        AutomationProperties.SetAutomationId(picker, "PriceMeasure");
        AutomationProperties.SetName(picker, Loc.L("比较", "Compare"));
        // Adds one item per enum value in declaration order, and preselects the one equal to
        // measure.
        foreach (var each in System.Enum.GetValues<PriceMeasure>())
        {
            var item = new SelectorBarItem { Text = PriceSheet.Label(each), Tag = each, IsSelected = each == measure };
            TextSize.SetOffset(item, 0);
            AutomationProperties.SetAutomationId(item, $"PriceMeasure-{each}");
            picker.Items.Add(item);
        }
        picker.SelectionChanged += (_, _) =>
        {
            // The asked != measure check means preselecting an item in Build does not start
            // another rebuild. Only a real change of measure does.
            if (picker.SelectedItem is SelectorBarItem item && item.Tag is PriceMeasure asked && asked != measure)
            { measure = asked; RebuildSoon(); }
        };
        var body = new StackPanel { Padding = new Thickness(4, 4, 4, 0) };
        body.Children.Add(picker);
        body.Children.Add(new PriceBars(rows, measure));
        into.Children.Add(Form.Section(Loc.L("每百万 token 多少钱", "What a million tokens cost"),
            [body], PriceSheet.Note(measure), "PriceCompare"));
        into.Children.Add(Form.Section(Loc.L("全部价格", "Every price"), [Table(rows)],
            PriceSheet.Footnote(rows, App.UsesGateway), "PriceTable"));
    }

    /// <summary>完整表：模型加四栏价格。这是查某个具体型号的原材料，比较用上面的条形图。</summary>
    static Grid Table(System.Collections.Generic.IReadOnlyList<PriceRow> rows)
    {
        // Column 0 is star-sized for the model name, and the four price columns size to their
        // content. Row 0 holds the headers, row 1 the rule, and models start at row 2.
        var table = new Grid { Padding = new Thickness(16, 12, 16, 12), ColumnSpacing = 16, RowSpacing = 9 };
        AutomationProperties.SetAutomationId(table, "PriceGrid");
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int column = 0; column < 4; column++)
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var headerTitles = new[] { Loc.L("模型", "Model"), Loc.L("输入", "Input"), Loc.L("输出", "Output"),
            Loc.L("缓存命中", "Cache hit"), Loc.L("缓存写入", "Cache write") };
        for (int index = 0; index < headerTitles.Length; index++)
        {
            var head = Form.Dim(headerTitles[index], -2);
            head.HorizontalAlignment = index == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            Place(head, 0, index);
        }
        var rule = new Rectangle { Height = 1 };
        rule.Fill = Ui.Brush("LineBrush");
        // Spans all five columns so the rule runs under the whole header.
        Grid.SetColumnSpan(rule, 5);
        Place(rule, 1, 0);
        for (int index = 0; index < rows.Count; index++)
        {
            var price = rows[index];
            var dot = new Ellipse { Width = 7, Height = 7 };
            dot.Fill = Ui.Brush(ModelFamily.BrushKey(price.Option.Provider));
            dot.VerticalAlignment = VerticalAlignment.Center;
            var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            label.Children.Add(dot);
            // A " *" is appended only when LongAbove is set. The automation name on the next lines
            // keeps the bare model name without the marker.
            label.Children.Add(Form.Text(price.Option.Name + (price.LongAbove is null ? "" : " *"), color: "FgBrush"));
            AutomationProperties.SetName(label, price.Option.Name);
            Place(label, index + 2, 0);
            // The order must match headerTitles after "Model": input, output, cache hit, cache
            // write.
            double[] values = [price.Input, price.Output, price.CacheRead, price.CacheWrite];
            for (int column = 0; column < 4; column++)
            {
                var cell = Form.Text(AccountText.Unit(values[column]), color: "FgBrush");
                cell.HorizontalAlignment = HorizontalAlignment.Right;
                Place(cell, index + 2, column + 1);
            }
        }
        return table;

        // 网格补格：列序即栏序（模型 输入 输出 命中 写入），行随展示的模型数走——没有
        // 写死的行下标。
        void Place(FrameworkElement element, int row, int column)
        {
            // RowDefinitions 随用随加：插进去前得先把那一行定下来。
            while (table.RowDefinitions.Count <= row) table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            table.Children.Add(element);
        }
    }
}
