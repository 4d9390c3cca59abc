/*
 * Lays out the visible children in one row, left to right, with Spacing between each neighbouring
 * pair. Measuring takes two passes: children that are not flexible are measured first at unbounded
 * width, then each flexible child is offered the width they leave over. Hidden children are
 * measured at zero. Arranging places each shown child at a running x and trims its width to what
 * is left of the final width. Changing Spacing, or the Flexible flag of a direct child, triggers a
 * new measure.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Size = Windows.Foundation.Size;

namespace Ralvotor.App.Controls
{
    /// <summary>
    /// A horizontal row. Fixed children take their natural width; flexible children are measured
    /// against what is left. Children that are not visible are measured at zero.
    /// </summary>
    public sealed class HStack : Panel
    {
        public static readonly DependencyProperty SpacingProperty =
            DependencyProperty.Register(nameof(Spacing), typeof(double), typeof(HStack),
                new PropertyMetadata(10.0, Relayout));

        public static readonly DependencyProperty FlexibleProperty =
            DependencyProperty.RegisterAttached("Flexible", typeof(bool), typeof(HStack),
                new PropertyMetadata(false, RelayoutParent));

        public double Spacing
        {
            get => (double)GetValue(SpacingProperty);
            set => SetValue(SpacingProperty, value);
        }

        public static bool GetFlexible(DependencyObject element) => (bool)element.GetValue(FlexibleProperty);

        public static void SetFlexible(DependencyObject element, bool value) => element.SetValue(FlexibleProperty, value);

        private static void Relayout(DependencyObject panel, DependencyPropertyChangedEventArgs args) =>
            ((HStack)panel).InvalidateMeasure();

        private static void RelayoutParent(DependencyObject element, DependencyPropertyChangedEventArgs args)
        {
            // Only a FrameworkElement whose Parent is an HStack triggers a new measure; setting
            // the flag anywhere else has no effect on layout.
            if (element is FrameworkElement { Parent: HStack parent })
            {
                parent.InvalidateMeasure();
            }
        }

        private System.Collections.Generic.IEnumerable<UIElement> Shown =>
            Children.Where(child => child.Visibility == Visibility.Visible);

        protected override Size MeasureOverride(Size availableSize)
        {
            var shown = Shown.ToList();
            // Spacing is counted once per gap: 3 shown children with Spacing 10 start at 20, and
            // Math.Max keeps zero shown children at 0.
            var fixedWidth = Math.Max(0, shown.Count - 1) * Spacing;
            var height = 0.0;

            foreach (var child in shown.Where(child => !GetFlexible(child)))
            {
                // With unbounded width, each fixed child reports its natural width.
                child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
                fixedWidth += child.DesiredSize.Width;
                height = Math.Max(height, child.DesiredSize.Height);
            }
            // Hidden children are still measured, so their DesiredSize is zero rather than left
            // over from an earlier pass.
            foreach (var child in Children.Where(child => child.Visibility != Visibility.Visible))
            {
                child.Measure(new Size(0, 0));
            }

            // Every flexible child is offered the whole remainder, not a share of it: with 300
            // available and 120 fixed, each one is measured against 180.
            var remaining = double.IsInfinity(availableSize.Width) ? double.PositiveInfinity : Math.Max(0, availableSize.Width - fixedWidth);
            foreach (var child in shown.Where(GetFlexible))
            {
                child.Measure(new Size(remaining, availableSize.Height));
                fixedWidth += child.DesiredSize.Width;
                height = Math.Max(height, child.DesiredSize.Height);
            }
            // The reported width is capped at the available width, except when the available width
            // is unbounded.
            return new Size(double.IsInfinity(availableSize.Width) ? fixedWidth : Math.Min(fixedWidth, availableSize.Width), height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var x = 0.0;
            var first = true;
            foreach (var child in Shown)
            {
                if (!first)
                {
                    x += Spacing;
                }
                first = false;
                // A child that would overrun is trimmed: with a final width of 200, x at 190 and a
                // desired width of 30, it gets 10. Past the end it gets 0.
                var width = Math.Min(child.DesiredSize.Width, Math.Max(0, finalSize.Width - x));
                // Children are top-aligned at their own desired height and are not stretched to
                // the row's height.
                child.Arrange(new Windows.Foundation.Rect(x, 0, width, child.DesiredSize.Height));
                x += width;
            }
            return finalSize;
        }
    }
}
