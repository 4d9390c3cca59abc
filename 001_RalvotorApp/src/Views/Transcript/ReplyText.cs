using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Ralvotor.App.Support;
using Ralvotor.Core.Text;

namespace Ralvotor.App.Views.Transcript;

/// One reply's text, laid out in Ralvotor's own controls: the prose as <see cref="TextBlock"/>s and every
/// run of code as a grey <see cref="Border"/> holding one.
/// <para>
/// The parts come from Core's <see cref="ReplyLayout"/>; a part that has not changed keeps the control
/// it was laid out in, so the lines a block has already laid out are reused for it.
/// </para>
public sealed class ReplyText : UserControl
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(ReplyText),
            new PropertyMetadata("", TextChanged));

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

    const double Gap = 8;

    readonly StackPanel stack = new();

    /// <summary>
    /// The layout is kept per control, not per call, so the parts it hands back can carry over from
    /// one text to the next.
    /// </summary>
    readonly ReplyLayout layout = new(40);
    readonly List<ReplyPart> shownParts = [];
    string shown = "";
    bool pending;

    static readonly object ProseKind = new();

    public ReplyText()
    {
        IsTabStop = false;
        Content = stack;
    }

    static void TextChanged(DependencyObject element, DependencyPropertyChangedEventArgs args) => ((ReplyText)element).Changed();

    void Changed()
    {
        var text = Text ?? "";
        // Text that only grows at its end, as a streaming reply does, is laid out on the next pass of
        // the queue, so deltas that arrive together are laid out once.
        if (shown.Length > 0 && text.Length > shown.Length
            && text.StartsWith(shown, StringComparison.Ordinal))
        {
            // At most one pass is queued; Render clears the flag and reads the latest Text, so
            // every delta before it is covered.
            if (!pending)
            {
                pending = true;
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, Render);
            }
            return;
        }

        Render();
    }

    void Render()
    {
        pending = false;
        var text = Text ?? "";
        // Skips identical text only after something has been laid out, so the first render of
        // empty text still runs.
        if (text == shown && shownParts.Count > 0) return;
        Lay(text);
    }

    // Reuse the children whose part is unchanged, and replace the rest where they are, instead of
    // clearing. A part that is laid out as something else gets a new control; a part laid out as
    // itself whose text has changed is written into the control it already has.
    void Lay(string text)
    {
        shown = text;
        var parts = layout.Parts(text);
        var children = stack.Children;
        for (var i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            // Parts are matched by position; one inserted part shifts everything after it and
            // rebuilds those.
            if (i < shownParts.Count && Same(shownParts[i], part)) continue;
            var existing = i < children.Count ? children[i] : null;
            FrameworkElement created;
            switch (part)
            {
                case ProsePart prose:
                    if (existing is not TextBlock block)
                    {
                        block = Prose();
                        Put(i, block);
                    }
                    Paint.Write(block, prose.Lines, ProseKind);
                    created = block;
                    break;
                case CodePart code:
                    if (existing is not Border bordered || bordered.Child is not TextBlock inner)
                    {
                        bordered = Code();
                        inner = (TextBlock)bordered.Child!;
                        Put(i, bordered);
                    }
                    inner.Text = code.Text;
                    created = bordered;
                    break;
                default:
                    // An unknown part is neither drawn nor recorded in shownParts, so the children
                    // and shownParts can drift apart from this index on.
                    continue;
            }
            // A prose part that continues the one before it sits flush against it; every other
            // part after the first is spaced Gap (8) below.
            created.Margin = new(0, i == 0 || part is ProsePart { Continues: true } ? 0 : Gap, 0, 0);
            if (i < shownParts.Count) shownParts[i] = part;
            else shownParts.Add(part);
        }

        while (children.Count > parts.Count) children.RemoveAt(children.Count - 1);
        if (shownParts.Count > parts.Count) shownParts.RemoveRange(parts.Count, shownParts.Count - parts.Count);
    }

    static bool Same(ReplyPart before, ReplyPart now) => (before, now) switch
    {
        (ProsePart a, ProsePart b) => a.Continues == b.Continues && a.Lines.Count == b.Lines.Count
            && a.Lines.Zip(b.Lines).All(pair => ReferenceEquals(pair.First, pair.Second)),
        (CodePart a, CodePart b) => string.Equals(a.Text, b.Text, StringComparison.Ordinal),
        _ => false,
    };

    void Put(int at, UIElement element)
    {
        // Replacing in place keeps the children after this one where they are.
        if (at < stack.Children.Count) stack.Children[at] = element;
        else stack.Children.Add(element);
    }

    // What prose is laid out in: selectable and wrapping, with 4 points on top of the line its
    // glyphs make (the dial).
    static TextBlock Prose()
    {
        var block = new TextBlock
        {
            IsTextSelectionEnabled = true,
            TextWrapping = TextWrapping.Wrap,
        };
        Leading.SetExtra(block, 4.0);
        return block;
    }

    static Border Code()
    {
        var text = new TextBlock
        {
            IsTextSelectionEnabled = true,
            TextWrapping = TextWrapping.Wrap,
        };
        TextSize.SetOffset(text, -1.0);
        Leading.SetExtra(text, 3.0);
        return new Border
        {
            Background = Ui.Brush("CodeBlockBrush"),
            CornerRadius = new(6),
            Padding = new(12, 9, 12, 9),
            Child = text,
        };
    }
}
