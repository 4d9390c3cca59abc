using System;
using System.Collections.Generic;
using System.Linq;
using DW = global::Microsoft.UI.Xaml;
using Ralvotor.Core;
using Ralvotor.Core.Account;
using Ralvotor.Core.Model;

namespace Ralvotor.App.Views.Preferences;

// Daily spend as vertical bars over a zero baseline, with one horizontal rule and a dollar label
// per tick in a column to the right, and the day names underneath.
sealed class DayBars : DW.Controls.UserControl
{
    const double LabelBox = 20;

    public DayBars(IReadOnlyList<UsageDay> days)
    {
        this.days = days;
        // With no days the ticks are built for a maximum of zero; Draw returns before using them
        // in that case.
        ticks = AccountText.Ticks(days.Count == 0 ? 0 : days.Max(day => day.Usd), 3);
        Height = 130;
        Margin = new DW.Thickness(16, 12, 16, 12);
        DW.Automation.AutomationProperties.SetAutomationId(this, "UsageChart");
        DW.Automation.AutomationProperties.SetName(this, Loc.L("最近 7 天", "Last 7 days") + ": " + string.Join(", ", days.Select(day => AccountText.ChartDay(day.Date, DateTimeOffset.UtcNow) + " " + AccountText.Money(day.Usd))));

        var content = new DW.Controls.Grid();
        content.ColumnDefinitions.Add(new DW.Controls.ColumnDefinition { Width = new DW.GridLength(1, DW.GridUnitType.Star) });
        content.ColumnDefinitions.Add(new DW.Controls.ColumnDefinition { Width = DW.GridLength.Auto });
        content.RowDefinitions.Add(new DW.Controls.RowDefinition { Height = new DW.GridLength(1, DW.GridUnitType.Star) });
        content.RowDefinitions.Add(new DW.Controls.RowDefinition { Height = new DW.GridLength(24) });

        // Invisible copies of the tick labels give the Auto column the width of the widest label,
        // since the visible labels sit on a Canvas that reports no size of its own.
        var measured = new DW.Controls.Grid { Margin = new DW.Thickness(6, 0, 0, 0), Opacity = 0 };
        foreach (var tick in ticks) measured.Children.Add(ChartParts.Label(AccountText.Money(tick), "DimBrush"));
        var labels = new DW.Controls.Grid { Children = { measured, axis } };
        DW.Controls.Grid.SetColumn(labels, 1);
        DW.Controls.Grid.SetRow(under, 1);
        content.Children.Add(plot);
        content.Children.Add(labels);
        content.Children.Add(under);
        Content = content;
        // Drawing waits for the first size change, because ActualWidth and ActualHeight are zero
        // until layout has run.
        plot.SizeChanged += (_, _) => Draw();
    }

    readonly IReadOnlyList<UsageDay> days;
    readonly IReadOnlyList<double> ticks;
    // The bars and rules, the tick labels beside them, and the day labels below.
    readonly DW.Controls.Canvas plot = new();
    readonly DW.Controls.Canvas axis = new();
    readonly DW.Controls.Canvas under = new();

    void Draw()
    {
        plot.Children.Clear();
        axis.Children.Clear();
        under.Children.Clear();
        double w = plot.ActualWidth, h = plot.ActualHeight;
        if (w <= 0 || h <= 0 || days.Count == 0)
            return;
        // The top tick is the axis maximum, so a day at that value reaches the full height; this
        // relies on Ticks returning at least one tick ending at or above the largest day.
        double max = ticks[^1];

        // One horizontal rule per tick, with its label centred on it and kept within the plot's height.
        foreach (double tick in ticks)
        {
            // Canvas y grows downward, so a tick's height is subtracted from h: with h = 100 and
            // max = 3, the tick at 1 sits at y = 66.7.
            double y = h - tick / max * h;
            ChartParts.Rule(plot, 0, y, w, y);
            var label = ChartParts.Label(AccountText.Money(tick), "DimBrush");
            label.VerticalAlignment = DW.VerticalAlignment.Center;
            // The clamp lets the top label rise half a box above the plot so it stays centred on
            // its rule, and stops the bottom label from hanging more than half a box below the
            // plot.
            ChartParts.Place(axis, new DW.Controls.Grid { Height = LabelBox, Children = { label } }, 6, Math.Clamp(y - LabelBox / 2, -LabelBox / 2, h - LabelBox / 2));
        }
        // The clock is read once so every day label is relative to the same moment.
        var today = DateTimeOffset.UtcNow;
        double step = w / days.Count, barWidth = step * 0.6;
        for (int i = 0; i < days.Count; i++)
        {
            double barHeight = days[i].Usd / max * h;
            // Zero-spend days get no rectangle, so no sliver is drawn at the baseline, but they
            // still get a day label.
            if (barHeight > 0)
                ChartParts.Place(plot, new DW.Shapes.Rectangle { Width = barWidth, Height = barHeight, Fill = Support.Ui.Brush("BlueBrush"), RadiusX = 2, RadiusY = 2 }, i * step + (step - barWidth) / 2, h - barHeight);
            var day = ChartParts.Label(AccountText.ChartDay(days[i].Date, today), "DimBrush");
            day.HorizontalAlignment = DW.HorizontalAlignment.Center;
            ChartParts.Place(under, new DW.Controls.Grid { Width = step, Height = LabelBox, Children = { day } }, i * step, 4);
        }
    }
}

// Model prices as horizontal bars: model names in 30-pixel rows on the left, the bars starting at
// the plot's left edge, and the axis labels below.
sealed class PriceBars : DW.Controls.UserControl
{
    const double RowHeight = 30, TickBox = 80;

    public PriceBars(IReadOnlyList<PriceRow> rows, PriceMeasure measure)
    {
        this.measure = measure;
        sorted = PriceSheet.Sorted(rows, measure);
        Margin = new DW.Thickness(12, 8, 12, 12);
        DW.Automation.AutomationProperties.SetAutomationId(this, "PriceChart");
        DW.Automation.AutomationProperties.SetName(this, Loc.L("各模型" + PriceSheet.Label(measure) + "的价格", PriceSheet.Label(measure) + " price of each model") + ": " + string.Join(", ", sorted.Select(row => row.Option.Name + " " + AccountText.Unit(PriceSheet.Value(measure, row)))));

        // A legend above the bars: one coloured dot and label per model family.
        var families = new DW.Controls.StackPanel { Orientation = DW.Controls.Orientation.Horizontal, Spacing = 14, Margin = new DW.Thickness(0, 0, 0, 10) };
        // The legend is built from the unsorted rows; its order comes from Families, not from the
        // bar order.
        foreach (var (family, first) in PriceSheet.Families(rows))
        {
            var entry = new DW.Controls.StackPanel { Orientation = DW.Controls.Orientation.Horizontal, Spacing = 5 };
            entry.Children.Add(new DW.Shapes.Ellipse { Width = 8, Height = 8, Fill = Support.Ui.Brush(ModelFamily.BrushKey(family)), VerticalAlignment = DW.VerticalAlignment.Center });
            entry.Children.Add(ChartParts.Label(first, "DimBrush"));
            families.Children.Add(entry);
        }

        var grid = new DW.Controls.Grid();
        grid.ColumnDefinitions.Add(new DW.Controls.ColumnDefinition { Width = DW.GridLength.Auto });
        grid.ColumnDefinitions.Add(new DW.Controls.ColumnDefinition { Width = new DW.GridLength(1, DW.GridUnitType.Star) });
        for (int i = 0; i < sorted.Count; i++)
        {
            grid.RowDefinitions.Add(new DW.Controls.RowDefinition { Height = new DW.GridLength(RowHeight) });
            var name = ChartParts.Label(sorted[i].Option.Name, "FgBrush");
            name.HorizontalAlignment = DW.HorizontalAlignment.Right;
            name.VerticalAlignment = DW.VerticalAlignment.Center;
            name.Margin = new DW.Thickness(0, 0, 10, 0);
            DW.Controls.Grid.SetRow(name, i);
            grid.Children.Add(name);
        }
        // The extra 26-pixel row holds the axis labels drawn at height + 4 below the last bar row.
        grid.RowDefinitions.Add(new DW.Controls.RowDefinition { Height = new DW.GridLength(26) });
        DW.Controls.Grid.SetColumn(plot, 1);
        // The plot spans the name rows and the label row so its Canvas covers both the bars and
        // the tick labels.
        DW.Controls.Grid.SetRowSpan(plot, sorted.Count + 1);
        grid.Children.Add(plot);
        plot.SizeChanged += (_, _) => Draw();

        Content = new DW.Controls.StackPanel { Children = { families, grid } };
    }

    // The drawing surface, the rows in display order, and the measure each bar plots.
    readonly DW.Controls.Canvas plot = new();
    readonly IReadOnlyList<PriceRow> sorted;
    readonly PriceMeasure measure;

    void Draw()
    {
        plot.Children.Clear();
        double w = plot.ActualWidth;
        if (w <= 0 || sorted.Count == 0)
            return;
        // The floor of 0.0001 keeps the domain above zero, so the division below never has a zero
        // divisor when every value is zero or negative.
        double data = Math.Max(sorted.Max(row => PriceSheet.Value(measure, row)), 0.0001), domain = data * 1.2;
        double height = sorted.Count * RowHeight;

        // The axis spans the largest value padded by a fifth; ticks past that edge are dropped.
        foreach (var tick in AccountText.Ticks(domain, 4).Where(tick => tick <= domain + 1e-12))
        {
            double x = tick / domain * w;
            ChartParts.Rule(plot, x, 0, x, height);
            // A zero tick reads "$0" rather than going through Unit.
            var label = ChartParts.Label(tick == 0 ? "$0" : AccountText.Unit(tick), "DimBrush");
            label.HorizontalAlignment = DW.HorizontalAlignment.Center;
            ChartParts.Place(plot, new DW.Controls.Grid { Width = TickBox, Children = { label } }, x - TickBox / 2, height + 4);
        }

        for (int i = 0; i < sorted.Count; i++)
        {
            var row = sorted[i];
            double value = PriceSheet.Value(measure, row);
            // Negative values would give a negative width, which a Rectangle cannot take, so they
            // are drawn as empty bars.
            double barWidth = Math.Max(value / domain * w, 0);
            // The bar is vertically centred in its 30-pixel row, leaving about 5.7 pixels above
            // and below.
            const double barHeight = 18.6;
            // Bars take their colour from the row's provider, while the legend uses the family
            // keys from Families.
            ChartParts.Place(plot, new DW.Shapes.Rectangle { Width = barWidth, Height = barHeight, Fill = Support.Ui.Brush(ModelFamily.BrushKey(row.Option.Provider)), RadiusX = 4, RadiusY = 4 }, 0, i * RowHeight + (RowHeight - barHeight) / 2);
            var valueLabel = ChartParts.Label(AccountText.Unit(value), "DimBrush");
            valueLabel.VerticalAlignment = DW.VerticalAlignment.Center;
            // The value label starts 6 pixels past the bar's end so it follows the bar's length.
            ChartParts.Place(plot, new DW.Controls.Grid { Height = RowHeight, Children = { valueLabel } }, barWidth + 6, i * RowHeight);
        }
    }
}
