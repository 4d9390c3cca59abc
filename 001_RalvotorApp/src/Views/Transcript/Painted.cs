using System.Runtime.CompilerServices;
using Ralvotor.Core.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ralvotor.App.Views.Transcript;

/// Gives a <see cref="TextBlock"/> its highlighted text from its own properties - one text and a diff
/// flag - so a block is a three-line declaration rather than a piece of code for each kind of block
/// that shows source.
public static class Painted
{
    public static readonly DependencyProperty CodeProperty =
        DependencyProperty.RegisterAttached("Code", typeof(string), typeof(Painted),
            new PropertyMetadata(null, Changed));

    public static readonly DependencyProperty DiffProperty =
        DependencyProperty.RegisterAttached("Diff", typeof(bool), typeof(Painted),
            new PropertyMetadata(false, Changed));

    public static string? GetCode(DependencyObject element) => (string?)element.GetValue(CodeProperty);
    public static void SetCode(DependencyObject element, string? value) => element.SetValue(CodeProperty, value);

    public static bool GetDiff(DependencyObject element) => (bool)element.GetValue(DiffProperty);
    public static void SetDiff(DependencyObject element, bool value) => element.SetValue(DiffProperty, value);

    /// <summary>
    /// One Visibility callback per block however often Code or Diff changes; the weak keys let
    /// dropped blocks go.
    /// </summary>
    static readonly ConditionalWeakTable<TextBlock, object> watched = new();

    static void Changed(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        if (element is not TextBlock block) return;

        // A hidden block is not painted; it is painted once it becomes visible.
        if (!watched.TryGetValue(block, out _))
        {
            watched.Add(block, new object());
            block.RegisterPropertyChangedCallback(UIElement.VisibilityProperty, (sender, _) => Render((TextBlock)sender));
        }
        Render(block);
    }

    /// <summary>
    /// Distinct kinds make Paint start over when a block switches between diff and plain code,
    /// rather than reuse lines styled for the other.
    /// </summary>
    static readonly object CodeKind = new();
    static readonly object DiffKind = new();

    static void Render(TextBlock block)
    {
        if (block.Visibility != Visibility.Visible) return;
        // A null Code paints as empty text, which clears any lines shown before.
        var code = GetCode(block) ?? "";
        if (GetDiff(block)) Paint.Write(block, Highlight.Diff(code), DiffKind);
        else Paint.Write(block, Highlight.Lines(code, Ink.Dim), CodeKind);
    }
}
