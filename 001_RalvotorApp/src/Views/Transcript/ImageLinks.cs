using System;
using System.Collections.Generic;
using Ralvotor.App.Controls;
using Ralvotor.App.Support;
using Ralvotor.Core;
using Ralvotor.Core.Model;
using Ralvotor.Core.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;

namespace Ralvotor.App.Views.Transcript;

/// <summary>A run of a task's images, one link each, opened through the one file-action chain.
/// It serves two lines alike, told apart by <see cref="Kind"/>: a step's "image K" links and a
/// finish line's "view K / N" links.</summary>
public sealed class ImageLinks : UserControl
{
    /// <summary>
    /// Typed as object so any bound value is accepted; Build shows nothing unless it is a list of
    /// ImageAttachment.
    /// </summary>
    public static readonly DependencyProperty ImagesProperty =
        DependencyProperty.Register(nameof(Images), typeof(object), typeof(ImageLinks),
            new PropertyMetadata(null, Changed));

    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(ImageLinkKind), typeof(ImageLinks),
            new PropertyMetadata(ImageLinkKind.Step, Changed));

    private readonly StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 12 };

    public ImageLinks()
    {
        IsTabStop = false;
        Content = row;
        // Subscribing on load and rebuilding at once keeps link words in the current language;
        // unsubscribing on unload stops a removed control from being rebuilt by Loc.Changed.
        Loaded += (_, _) => { Loc.Changed += Build; Build(); };
        Unloaded += (_, _) => Loc.Changed -= Build;
    }

    /// <summary>The images to link, in reply order. Object-typed; only a list of
    /// <see cref="ImageAttachment"/> shows links, anything else shows none.</summary>
    public object? Images
    {
        get => GetValue(ImagesProperty);
        set => SetValue(ImagesProperty, value);
    }

    /// <summary>Which line this serves — a step's imprinted screenshots or a finish line's shown
    /// pictures — and so which word names its links (<see cref="ImageLinkKind"/>).</summary>
    public ImageLinkKind Kind
    {
        get => (ImageLinkKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    private static void Changed(DependencyObject element, DependencyPropertyChangedEventArgs args)
        => ((ImageLinks)element).Build();

    /// <summary>
    /// Rebuilds the whole row on every change of images, kind or language, so old links never
    /// linger.
    /// </summary>
    private void Build()
    {
        // Clearing first keeps a rebuild from doubling the links.
        row.Children.Clear();
        var images = Images as IReadOnlyList<ImageAttachment> ?? Array.Empty<ImageAttachment>();
        var word = Kind == ImageLinkKind.Step ? Loc.L("图", "Image") : Loc.L("看图", "View image");
        // Each link gets its index and the total, so a finish line with three images reads as
        // positions 1 to 3 of 3.
        for (var i = 0; i < images.Count; i++)
        {
            // Captured per pass so each click opens its own image, not the last one.
            var image = images[i];
            var link = new LinkButton
            {
                Content = new TextBlock
                {
                    Text = TranscriptText.ImageLink(word, i, images.Count),
                    Foreground = Ui.Brush("BlueBrush"),
                    TextDecorations = TextDecorations.Underline,
                    HighContrastAdjustment = ElementHighContrastAdjustment.None,
                },
            };
            ToolTipService.SetToolTip(link, image.Name);
            // Every link shares one automation id, so UI tests find them by position.
            AutomationProperties.SetAutomationId(link, "ImageLink");
            link.Click += (_, _) => FileActions.OpenImage(image);
            row.Children.Add(link);
        }
    }
}
