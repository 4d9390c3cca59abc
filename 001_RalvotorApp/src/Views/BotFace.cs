/*
 * Draws an animated mascot face with Win2D on two canvases: one for the face and halo, one for a
 * blurred shadow below it. Loaded creates both canvases and Unloaded tears them down, so they
 * exist only while the control is in the tree. Lay sizes and places them, and Redraw hooks Tick
 * onto the per-frame Rendering event. Tick bobs the face canvas and scales the shadow, then
 * unhooks itself when motion should stop. Draw advances motor and paints a cached blurred halo and
 * then the face. One static subscription to SystemDisplay.Changed feeds every instance's
 * MotionChanged handler.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralvotor.App.Services;
using Ralvotor.App.ViewModels;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.UI;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Content;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Storage;
using WinRT;

namespace Ralvotor.App.Views {
    public sealed class BotFace : UserControl {
        /// <summary>
        /// Gaussian blur amount for the halo; Lay pads the canvas by three times this so the blur's
        /// tail is not clipped.
        /// </summary>
        const double HaloBlur = 24;

        readonly BotMotor motor = new();
        readonly System.Diagnostics.Stopwatch clock = Stopwatch.StartNew();
        readonly Microsoft.UI.Xaml.Controls.Canvas root = new();
        readonly CompositeTransform shadowTransform = new();
        CanvasControl? canvas;
        CanvasControl? shadow;
        CanvasRenderTarget? haloImage;
        (double w, double h, Windows.UI.Color ink) haloFor;
        /// <summary>
        /// margin is the padding added on each side of the face canvas. lastFrame starts at
        /// negative infinity so the first Tick always draws.
        /// </summary>
        double margin, lastFrame = double.NegativeInfinity;
        /// <summary>
        /// Tracks whether Tick is attached to Rendering, so it is never attached twice.
        /// </summary>
        bool ticking;
        bool halo;
        bool still;
        Windows.UI.Color tint = ColorHelper.FromArgb(255, 122, 163, 247);

        /// <summary>
        /// Shared by all instances; lastReduce is the last reduce-motion value seen, used to drop
        /// display changes that leave it unchanged.
        /// </summary>
        static Action? motionChanged;
        static bool lastReduce;

        /// <summary>
        /// Changing Mood calls Redraw, which restarts the frame loop if it had stopped.
        /// </summary>
        public static readonly DependencyProperty MoodProperty =
            DependencyProperty.Register(nameof(Mood), typeof(BotMood), typeof(BotFace),
                new PropertyMetadata(BotMood.Neutral, (face, _) => ((BotFace)face).Redraw()));

        /// <summary>
        /// Bob amplitude as a fraction of control height: 0.04 on a 100 px control gives up to 4 px
        /// each way.
        /// </summary>
        public double Bob { get; set; } = .04;
        public double Fps { get; set; } = 60;

        /// <summary>
        /// Size changes re-run Lay. Canvases are made on Loaded, not here, so Lay returns early
        /// until then.
        /// </summary>
        public BotFace() {
            AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
            IsHitTestVisible = false;
            Content = root;
            Loaded += (_, _) => Start();
            Unloaded += (_, _) => Stop();
            SizeChanged += (_, _) => Lay();
        }

        /// <summary>True when the user has turned animations off.</summary>
        public static bool ReduceMotion => ReadReduceMotion();

        /// <summary>Fires once animations turn off or back on.</summary>
        public static event Action? MotionChanged {
            // The first subscriber snapshots the current reduce-motion value and hooks
            // SystemDisplay once; later subscribers only join the delegate.
            add {
                SystemDisplay.EnsureStarted();
                if (motionChanged is null) {
                    lastReduce = ReduceMotion;
                    SystemDisplay.Changed += DisplayChanged;
                }
                motionChanged += value;
            }
            // The SystemDisplay hook is dropped only when the last subscriber leaves.
            remove {
                motionChanged -= value;
                if (motionChanged is null)
                    SystemDisplay.Changed -= DisplayChanged;
            }
        }

        /// <summary>
        /// Raises MotionChanged only when the animations setting actually flips, not on every
        /// display change.
        /// </summary>
        static void DisplayChanged() {
            if (ReduceMotion == lastReduce)
                return;
            lastReduce = ReduceMotion;
            motionChanged?.Invoke();
        }

        public BotMood Mood {
            get => (BotMood)GetValue(MoodProperty);
            set => SetValue(MoodProperty, value);
        }
        public Windows.UI.Color Tint {
            get => tint;
            set { tint = value; Redraw(); }
        }
        /// <summary>Where it is looking.</summary>
        public Point? Gaze { get; set; }

        /// <summary>Draws the glow around the face and the shadow beneath it.</summary>
        public bool Halo {
            get => halo;
            set { halo = value; Lay(); }
        }
        /// <summary>Keeps the mascot from moving.</summary>
        public bool Still {
            get => still;
            set { still = value; Redraw(); }
        }
        /// <summary>
        /// Either the Still property or the system setting stops motion.
        /// </summary>
        bool HoldsStill => Still || ReduceMotion;

        static bool ReadReduceMotion() {
            SystemDisplay.EnsureStarted();
            return !SystemDisplay.Current.Animations;
        }

        /// <summary>
        /// The shadow is added before the face canvas so the face draws on top. Subscribing Redraw
        /// to MotionChanged restarts the loop when animations are turned back on.
        /// </summary>
        void Start() {
            canvas = new CanvasControl {
                ClearColor = Colors.Transparent,
                IsHitTestVisible = false,
            };
            canvas.Draw += Draw;
            shadow = new CanvasControl {
                ClearColor = Colors.Transparent,
                IsHitTestVisible = false,
                RenderTransform = shadowTransform,
            };
            shadow.Draw += DrawShadow;
            root.Children.Add(shadow);
            root.Children.Add(canvas);
            MotionChanged += Redraw;
            Lay();
            Redraw();
        }

        /// <summary>
        /// Undoes Start: the Rendering hook, the event handlers and the canvases are all released,
        /// so a later Loaded can rebuild them from scratch.
        /// </summary>
        void Stop() {
            MotionChanged -= Redraw;
            if (ticking) {
                CompositionTarget.Rendering -= Tick;
                ticking = false;
            }
            // The halo bitmap is cached, so it is disposed by hand.
            haloImage?.Dispose();
            haloImage = null;
            foreach (CanvasControl? c in new[] { canvas, shadow }) {
                c?.RemoveFromVisualTree();
            }
            if (canvas is not null)
                canvas.Draw -= Draw;
            if (shadow is not null)
                shadow.Draw -= DrawShadow;
            canvas = null;
            shadow = null;
            root.Children.Clear();
        }

        /// <summary>
        /// Worked example for 200×200 with halo: radius 100, margin = ceil(15 + 72) + 2 = 89, so
        /// the canvas is 378×378 at (-89, -89). Shadow blur padding = 24 + 2 = 26, so left = 100 -
        /// 56 - 26 = 18, top = 200 + 26 - 8 - 26 = 192, and size = 164×68. The ellipse centre
        /// therefore sits at x = w/2, 0.13w below the bottom edge.
        /// </summary>
        void Lay() {
            if (canvas is null || shadow is null)
                return;
            double w = ActualWidth, h = ActualHeight;
            double radius = Math.Min(w, h) / 2;
            // The halo reaches past the face, so the canvas grows around it.
            margin = halo ? Math.Ceiling(.15 * radius + HaloBlur * 3) + 2 : 0;
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(canvas, -margin);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(canvas, -margin);
            canvas.Width = Math.Max(0, w + 2 * margin);
            canvas.Height = Math.Max(0, h + 2 * margin);

            shadow.Visibility = halo ? Visibility.Visible : Visibility.Collapsed;
            if (halo) {
                double blur = .04 * w * 3 + 2;
                double left = w / 2 - .28 * w - blur;
                double top = h + .13 * w - .04 * w - blur;
                Microsoft.UI.Xaml.Controls.Canvas.SetLeft(shadow, left);
                Microsoft.UI.Xaml.Controls.Canvas.SetTop(shadow, top);
                shadow.Width = Math.Max(0, .28 * w * 2 + 2 * blur);
                shadow.Height = Math.Max(0, .04 * w * 2 + 2 * blur);
                // Scaling from the middle keeps the shadow centred when Tick changes ScaleX.
                shadowTransform.CenterX = shadow.Width / 2;
                shadow.Invalidate();
            }
            canvas.Invalidate();
        }

        /// <summary>Draws one frame now and starts the frame loop.</summary>
        void Redraw() {
            if (canvas is null)
                return;
            canvas.Invalidate();
            if (!ticking) {
                ticking = true;
                CompositionTarget.Rendering += Tick;
            }
        }

        /// <summary>
        /// At 60 Fps the threshold is 1/60 - 0.002 ≈ 0.0147 s; the slack keeps slightly early vsync
        /// ticks from being skipped.
        /// </summary>
        void Tick(object? sender, object args) {
            double t = clock.Elapsed.TotalSeconds;
            // Frames come no faster than Fps.
            if (canvas is null || t - lastFrame < 1 / Fps - .002)
                return;
            lastFrame = t;

            // The phase is a sine with a period of about 4.5 s (2π/1.4). When holding still it is
            // 0, which returns the face to rest.
            double phase = HoldsStill ? 0 : Math.Sin(t * 1.4);
            canvas.Translation = new System.Numerics.Vector3(0f, (float)(-phase * ActualHeight * Bob), 0);
            if (shadow is not null && halo) {
                // As the face rises (phase 1), the shadow fades to 0.38 opacity and narrows to 0.9
                // width. At phase -1 it reaches 0.62 opacity and 1.1 width.
                shadow.Opacity = .5 - .12 * phase;
                shadowTransform.ScaleX = 1 - .1 * phase;
            }
            canvas.Invalidate();

            // When holding still, the rest pose above is drawn once before the loop detaches.
            if (HoldsStill) {
                CompositionTarget.Rendering -= Tick;
                ticking = false;
            }
        }

        /// <summary>
        /// Subtracting the margin recovers the control's own size from the enlarged canvas. motor
        /// is stepped on every draw with the stopwatch time, the mood, the stillness flag and the
        /// gaze.
        /// </summary>
        void Draw(CanvasControl sender, CanvasDrawEventArgs args) {
            float w = (float)(sender.ActualWidth - 2 * margin);
            float h = (float)(sender.ActualHeight - 2 * margin);
            motor.Step(clock.Elapsed.TotalSeconds, Mood, HoldsStill, Gaze);

            var ds = args.DrawingSession;
            if (halo && w > 1 && h > 1) {
                if (haloImage is null
                    || haloFor != (sender.ActualWidth, sender.ActualHeight, tint)) {
                    haloImage?.Dispose();
                    haloImage = MakeHalo(sender, w, h);
                    haloFor = (sender.ActualWidth, sender.ActualHeight, tint);
                }
                ds.DrawImage(haloImage);
            }
            // The face is drawn inside the halo margin.
            var page = ds.Transform;
            ds.Transform = System.Numerics.Matrix3x2.CreateTranslation((float)margin, (float)margin)
                * page;
            BotRenderer.Draw(ds, motor, tint, w, h);
            ds.Transform = page;
        }

        /// <summary>
        /// Renders a circle of 1.15 × the face radius, faded via BotRenderer.Fade at 0.22 and
        /// centred where the face is drawn. It is blurred into a bitmap the full canvas size. Draw
        /// owns the result and disposes the previous one.
        /// </summary>
        CanvasRenderTarget? MakeHalo(CanvasControl sender, float w, float h) {
            CanvasRenderTarget result = new(sender, (float)sender.ActualWidth, (float)sender.ActualHeight);
            using var ds = result.CreateDrawingSession();
            ds.Clear(Colors.Transparent);
            using var cached = new CanvasCommandList(sender);
            using (var cds = cached.CreateDrawingSession()) {
                var center = new System.Numerics.Vector2((float)margin + w / 2, (float)margin + h / 2);
                cds.FillCircle(center, Math.Min(w, h) / 2 * 1.15f, BotRenderer.Fade(tint, .22));
            }
            using var blurred = new GaussianBlurEffect { Source = cached, BlurAmount = (float)HaloBlur, BorderMode = EffectBorderMode.Soft };
            ds.DrawImage(blurred);
            return result;
        }

        /// <summary>
        /// Uses the control's width, not the shadow canvas's. The ellipse radii of 0.28w and 0.04w
        /// and the blur of 0.04w match the padding Lay computed. The shadow is redrawn on each
        /// invalidation rather than cached.
        /// </summary>
        void DrawShadow(CanvasControl sender, CanvasDrawEventArgs args) {
            double size = ActualWidth;
            if (size <= 1)
                return;
            using var cached = new CanvasCommandList(sender);
            using (var cds = cached.CreateDrawingSession()) {
                var center = new System.Numerics.Vector2((float)sender.ActualWidth / 2, (float)sender.ActualHeight / 2);
                cds.FillEllipse(center, (float)(.28 * size), (float)(.04 * size), Microsoft.UI.Colors.Black);
            }
            using var blurred = new GaussianBlurEffect { Source = cached, BlurAmount = (float)(.04 * size), BorderMode = EffectBorderMode.Soft };
            args.DrawingSession.DrawImage(blurred);
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);
    }
}
