using System.Runtime.CompilerServices;
using Ralvotor.Core.Model;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Ralvotor.App.Views;

/// <summary>One template per line kind (docs/05 §1); anything else, or no line, gets the
/// note template.</summary>
public sealed class LineTemplates : IElementFactory
{
    /// <summary>
    /// Every template builds the element for one line, and must be set by the view that shows
    /// the lines; a kind whose template is left unset shows nothing.
    /// </summary>
    public Func<TranscriptLine, UIElement> User { get; set; } = null!;
    public Func<TranscriptLine, UIElement> Text { get; set; } = null!;
    public Func<TranscriptLine, UIElement> Step { get; set; } = null!;
    public Func<TranscriptLine, UIElement> Ask { get; set; } = null!;
    public Func<TranscriptLine, UIElement> File { get; set; } = null!;
    public Func<TranscriptLine, UIElement> Done { get; set; } = null!;
    public Func<TranscriptLine, UIElement> Note { get; set; } = null!;

    /// <summary>
    /// An element follows its own line for good, so a line keeps its element, and an element is
    /// never handed to another line.
    /// </summary>
    private readonly ConditionalWeakTable<TranscriptLine, UIElement> made = new();

    /// <summary>
    /// A line of any kind not listed here falls through to Note, so no line is left without a
    /// template.
    /// </summary>
    private Func<TranscriptLine, UIElement> SelectTemplateCore(TranscriptLine line)
        => line.Kind switch
        {
            LineKind.User => User,
            LineKind.Text => Text,
            LineKind.Step => Step,
            LineKind.Ask => Ask,
            LineKind.File => File,
            LineKind.Done => Done,
            _ => Note,
        };

    public UIElement GetElement(ElementFactoryGetArgs args)
    {
        if (args.Data is not TranscriptLine line) return new Grid();
        // An element the repeater still holds, or one no longer shown anywhere, is taken again;
        // one that sits elsewhere is left there and a new one is built.
        if (made.TryGetValue(line, out var element)
            && (VisualTreeHelper.GetParent(element) is not { } parent || ReferenceEquals(parent, args.Parent)))
            return element;
        element = SelectTemplateCore(line)(line);
        made.AddOrUpdate(line, element);
        return element;
    }

    public void RecycleElement(ElementFactoryRecycleArgs args) { }
}
