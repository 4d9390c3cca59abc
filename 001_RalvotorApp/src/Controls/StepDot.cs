/*
 * Shows a step's state as one dot glyph. Update recomputes its colour, accessible name and
 * breathing animation whenever IsRunning or Failed changes, when the control loads, and on
 * Loc.Changed while it is loaded. The opacity animation runs only while the dot is both running
 * and loaded. Otherwise it is stopped and full opacity is restored.
 */
using System;
using Ralvotor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;

namespace Ralvotor.App.Controls
{
    /// <summary>
    /// A step's state as a single dot:
    ///
    /// <list type="bullet">
    /// <item>running — a dot breathing in its colour, so work is visibly alive;</item>
    /// <item>done — a dot at full colour;</item>
    /// <item>failed — orange instead of green.</item>
    /// </list>
    /// </summary>
    public sealed class StepDot : UserControl
    {
        public static readonly DependencyProperty IsRunningProperty =
            DependencyProperty.Register(nameof(IsRunning), typeof(bool), typeof(StepDot),
                new PropertyMetadata(false, Changed));

        public static readonly DependencyProperty FailedProperty =
            DependencyProperty.Register(nameof(Failed), typeof(bool), typeof(StepDot),
                new PropertyMetadata(false, Changed));

        private readonly TextBlock dot = new() { Text = "●" };
        private readonly Storyboard breathing = new() { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = true };

        public StepDot()
        {
            Content = dot;
            // The glyph is hidden from automation and the control is exposed as content, so
            // assistive tools read the name set in Update instead of the symbol.
            AutomationProperties.SetAccessibilityView(dot, AccessibilityView.Raw);
            AutomationProperties.SetAccessibilityView(this, AccessibilityView.Content);

            // 0.25-0.7 keeps the dot present at its dimmest instead of vanishing.
            var fade = new DoubleAnimation
            {
                From = 0.25,
                To = 0.7,
                Duration = new Duration(TimeSpan.FromSeconds(0.9)),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            };
            Storyboard.SetTarget(fade, dot);
            Storyboard.SetTargetProperty(fade, "Opacity");
            breathing.Children.Add(fade);

            // Subscribing on Loaded and unsubscribing on Unloaded ties the language handler to the
            // dot's time on screen. Calling Update on load starts the breathing if IsRunning was
            // set before loading.
            Loaded += (_, _) => { Loc.Changed += Update; Update(); };
            Unloaded += (_, _) => { Loc.Changed -= Update; breathing.Stop(); };
            // This sets the first colour and name; the animation cannot start yet because IsLoaded
            // is false.
            Update();
        }

        public bool IsRunning
        {
            get => (bool)GetValue(IsRunningProperty);
            set => SetValue(IsRunningProperty, value);
        }

        public bool Failed
        {
            get => (bool)GetValue(FailedProperty);
            set => SetValue(FailedProperty, value);
        }

        private static void Changed(DependencyObject element, DependencyPropertyChangedEventArgs args) => ((StepDot)element).Update();

        private void Update()
        {
            dot.Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[Failed ? "OrangeBrush" : "GreenBrush"];
            // Running takes precedence in the name: with both IsRunning and Failed set, the name
            // reads in progress while the colour is orange.
            AutomationProperties.SetName(this, IsRunning ? Loc.L("进行中", "In progress") : Failed ? Loc.L("失败", "Failed") : Loc.L("完成", "Done"));
            if (IsRunning && IsLoaded)
            {
                breathing.Begin();
            }
            else
            {
                breathing.Stop();
                // Full opacity marks a finished or failed dot after any breathing.
                dot.Opacity = 1;
            }
        }
    }
}
