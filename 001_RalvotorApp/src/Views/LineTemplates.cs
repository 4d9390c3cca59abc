using Ralvotor.Core.Model;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ralvotor.App.Views;

/// <summary>One template per line kind (docs/05 §1); anything else, or no line, gets the
/// note template.</summary>
public sealed class LineTemplates : DataTemplateSelector
{
    /// <summary>
    /// Every template defaults to null and must be set in markup; a kind whose property is left
    /// unset selects no template.
    /// </summary>
    public DataTemplate User { get; set; } = null!;
    public DataTemplate Text { get; set; } = null!;
    public DataTemplate Step { get; set; } = null!;
    public DataTemplate Ask { get; set; } = null!;
    public DataTemplate File { get; set; } = null!;
    public DataTemplate Done { get; set; } = null!;
    public DataTemplate Note { get; set; } = null!;

    /// <summary>
    /// A null item, a non-line item, or a line of any kind not listed here falls through to Note,
    /// so no line is left without a template.
    /// </summary>
    protected override DataTemplate? SelectTemplateCore(object item)
        => (item as TranscriptLine)?.Kind switch
        {
            LineKind.User => User,
            LineKind.Text => Text,
            LineKind.Step => Step,
            LineKind.Ask => Ask,
            LineKind.File => File,
            LineKind.Done => Done,
            _ => Note,
        };

    /// <summary>
    /// The container is ignored; a line picks the same template wherever it is shown.
    /// </summary>
    protected override DataTemplate? SelectTemplateCore(object item, DependencyObject container)
        => SelectTemplateCore(item);
}
