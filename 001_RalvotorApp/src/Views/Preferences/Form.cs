/*
 * Builds the controls that preference pages are made of, with sizes given as offsets through
 * TextSize so they follow the user's text size. Text is the base for labels; Dim, the Row
 * overloads, TwoLines and Note build on it. Section puts a heading above a list of rows, wraps
 * each non-InfoBar row in a Card, and adds a footer note below. Button, Choice and Switch pass
 * user actions to caller callbacks, and Info opens or closes an InfoTip through its button.
 */
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Ralvotor.App.Services;
using Ralvotor.App.Support;
using Ralvotor.Core;
using Windows.Foundation;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using StackPanel = Microsoft.UI.Xaml.Controls.StackPanel;

namespace Ralvotor.App.Views.Preferences;

/// <summary>Primitives for preference pages: rows in cards, switches, choice controls.</summary>
internal static class Form
{
    /// <summary>
    /// Builds a text block in the given theme brush. The size is an offset passed to TextSize, so
    /// callers shift size relative to the user's text size rather than fixing a point size. A text
    /// that shrinks stays on one line and ends in an ellipsis where it does not fit.
    /// </summary>
    public static TextBlock Text(string text, double size = 0, string color = "FgBrush", bool wrap = true, bool shrink = false)
    {
        var block = new TextBlock
        {
            Text = text,
            Foreground = Ui.Brush(color),
            TextWrapping = wrap && !shrink ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = shrink ? TextTrimming.CharacterEllipsis : TextTrimming.None,
            VerticalAlignment = VerticalAlignment.Center,
        };
        TextSize.SetOffset(block, size);
        return block;
    }

    /// <summary>
    /// Secondary text in DimBrush, one step smaller than the base text by default, and always
    /// allowed to wrap.
    /// </summary>
    public static TextBlock Dim(string text, double offset = -1) => Text(text, offset, "DimBrush", true);

    public static Button Button(string text, Action click, string? id = null, bool enabled = true, string? announce = null)
    {
        var button = new Button { Content = text, IsEnabled = enabled, VerticalAlignment = VerticalAlignment.Center };
        TextSize.SetOffset(button, 0);
        // The sender and event args are dropped, so callers give a plain action that runs once per
        // click.
        button.Click += (_, _) => click();
        if (id is not null) Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(button, id);
        // When announce is given, it becomes the automation name and replaces the name that would
        // otherwise come from the content text.
        if (announce is not null) Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, announce);
        return button;
    }

    public static StackPanel Line(params UIElement[] items)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Center };
        // OfType skips null entries, so callers can pass null for items they want left out without
        // filtering them first.
        foreach (var item in items.OfType<UIElement>()) line.Children.Add(item);
        return line;
    }

    //  Rows go into cards; an InfoBar is added as it is.
    public static StackPanel Section(string? header, IEnumerable<UIElement> rows, string? footer = null, string? id = null)
    {
        var section = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 24) };
        if (id is not null) Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(section, id);
        if (header is not null)
        {
            var title = Text(header, 0, "FgBrush", true);
            title.FontWeight = FontWeights.SemiBold;
            title.Margin = new Thickness(2, 0, 0, 4);
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
            section.Children.Add(title);
        }
        // As in Line, null rows are skipped, so a page can pass an optional row as null.
        foreach (var row in rows.OfType<UIElement>())
        {
            section.Children.Add(row is InfoBar ? row : Card(row));
        }
        if (footer is not null)
        {
            // The footer is two steps below the base size and selectable, so its text can be
            // copied.
            var note = Dim(footer, -2);
            note.Margin = new Thickness(2, 4, 2, 0);
            note.IsTextSelectionEnabled = true;
            section.Children.Add(note);
        }
        return section;
    }

    public static Border Card(UIElement content)
    {
        var card = new Border
        {
            Background = Ui.Brush("SettingsCardBrush"),
            BorderBrush = Ui.Brush("SettingsCardStrokeBrush"),
            BorderThickness = new Thickness(1),
        };
        // Uses the app's ControlCornerRadius resource when it exists and is a CornerRadius;
        // otherwise a 4-pixel radius is used.
        card.CornerRadius = Application.Current.Resources.TryGetValue("ControlCornerRadius", out var radius) && radius is CornerRadius corner
            ? corner
            : new CornerRadius(4);
        card.Child = content;
        return card;
    }

    /// <summary>A grid row.</summary>
    public static Grid Row(UIElement label, UIElement? value, bool wideLabel = false, string? id = null)
    {
        var grid = new Grid { Padding = new Thickness(16, 12, 16, 12), ColumnSpacing = 16, MinHeight = 60 };
        // wideLabel decides which column stretches: label star and value auto for full-width
        // notes, or label auto and value star for normal rows.
        grid.ColumnDefinitions.Add(new() { Width = wideLabel ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = wideLabel ? GridLength.Auto : new GridLength(1, GridUnitType.Star) });
        if (id is not null) Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(grid, id);

        if (label is FrameworkElement labelElement) labelElement.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(label);
        // A null value gives a label-only row, which is how Note builds its full-width text.
        if (value is FrameworkElement valueElement)
        {
            // In a normal row the value column stretches, so right alignment pushes the control to
            // the card's right edge.
            valueElement.HorizontalAlignment = HorizontalAlignment.Right;
            valueElement.VerticalAlignment = VerticalAlignment.Center;
            // A wrapped text value also aligns each line to the right, not only the block.
            if (valueElement is TextBlock t) t.TextAlignment = TextAlignment.Right;
            Grid.SetColumn(valueElement, 1);
            grid.Children.Add(valueElement);
        }
        return grid;
    }

    //  A row whose label reads in the foreground colour.
    public static Grid Row(string label, UIElement value, string? id = null) => Row(Text(label), value, false, id);
    /// <summary>
    /// The automation id goes on the value text rather than the grid, so null is passed to Row and
    /// the grid has no id.
    /// </summary>
    public static Grid Row(string label, string value, string? id = null)
    {
        var textValue = Text(value, 0, "DimBrush");
        // Values shown as text can be selected for copying; they are not editable.
        textValue.IsTextSelectionEnabled = true;
        if (id is not null) Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(textValue, id);
        return Row(Text(label), textValue, false, null);
    }

    public static StackPanel TwoLines(string title, string detail, string titleBrush = "FgBrush") => new()
    {
        Spacing = 2,
        VerticalAlignment = VerticalAlignment.Center,
        Children = { Text(title, 0, titleBrush), Dim(detail, -1) },
    };

    //  A full-width note.
    public static Grid Note(string text, string brush = "DimBrush") => Row(Text(text, 0, brush), null, true);

    //  The stock ComboBox; picked receives the selected index.
    public static ComboBox Choice(IReadOnlyList<string> labels, int selected, Action<int> picked, string id)
    {
        var box = new ComboBox { MinWidth = 160, VerticalAlignment = VerticalAlignment.Center };
        TextSize.SetOffset(box, 0);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(box, id);
        foreach (var label in labels)
        {
            var item = new ComboBoxItem { Content = label };
            TextSize.SetOffset(item, 0);
            box.Items.Add(item);
        }
        // The initial selection is set before the handler is attached, so building the box does
        // not call picked.
        box.SelectedIndex = selected;
        // SelectedIndex is -1 when nothing is selected, and picked is not called then. It only
        // receives indexes of real items.
        box.SelectionChanged += (_, _) => { if (box.SelectedIndex >= 0) picked(box.SelectedIndex); };
        return box;
    }

    //  Stock state label followed by the stock ToggleSwitch. The visible label is decorative to UIA so
    //  scans do not report duplicate names; the toggle carries the state.
    public static StackPanel Switch(bool on, Action<bool> toggled, string id, string name)
    {
        var state = Text(OnOff(on), 0, "FgBrush", false);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(state, id + "State");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAccessibilityView(state, AccessibilityView.Raw);
        // Empty On and Off contents with MinWidth 0 reduce the toggle to the switch alone. The
        // state text beside it shows On or Off in the current language.
        var toggle = new ToggleSwitch { IsOn = on, OnContent = "", OffContent = "", MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(toggle, id);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(toggle, name);
        toggle.Toggled += (_, _) =>
        {
            // The visible state text is updated before the callback, so it already matches if the
            // callback reads or rebuilds the page.
            state.Text = OnOff(toggle.IsOn);
            toggled(toggle.IsOn);
        };
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Center, Children = { state, toggle } };
    }

    /// <summary>
    /// The state label follows the current language through Loc.L, which takes the Chinese and
    /// English text.
    /// </summary>
    private static string OnOff(bool on) => on ? Loc.L("开", "On") : Loc.L("关", "Off");

    public static ProgressBar Bar(double used, bool usedUp, string name)
    {
        var bar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Value = Math.Clamp(used, 0, 1),
            Foreground = Ui.Brush(usedUp ? "OrangeBrush" : "BlueBrush"),
            Margin = new Thickness(16, 0, 16, 14),
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(bar, name);
        return bar;
    }

    //  A small glyph button that toggles an explanation tip.
    public static Button Info(string about, string text)
    {
        var icon = new FontIcon { Glyph = "\uE946", Foreground = Ui.Brush("DimBrush") };
        // The icon is three steps below the base size so it stays small next to row text.
        TextSize.SetOffset(icon, -3);
        var button = new Button
        {
            Content = icon,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2),
            MinWidth = 0,
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Top,
        };
        // Each info button has the automation id Info, so the about text in its name is what tells
        // them apart.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, about);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(button, "Info");
        // A second click on the same button closes its open tip instead of reopening it.
        button.Click += (_, _) => InfoTip.Toggle(button, about, text);
        return button;
    }
}
