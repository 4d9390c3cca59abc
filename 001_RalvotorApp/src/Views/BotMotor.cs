/*
 * Drives an animated face from a timestamp and a mood, and leaves per-frame values for a renderer
 * to read. Each Step call picks where the gaze and head tilt should go. It then steps the seven
 * springs toward those targets and advances a blink state machine. Targets, glance and blink
 * timers persist between calls, so the face stays put until a new glance or blink is scheduled. A
 * still frame bypasses all of this and snaps the springs to the mood's resting pose.
 */
using System;
using Windows.Foundation;

namespace Ralvotor.App.Views;

/// <summary>
/// The face behind a spring motor: gaze, facial expression, idle life and blink.
/// </summary>
internal sealed class BotMotor
{
    public double Blink { get; private set; }
    public double Time { get; private set; }
    public bool IsIdle { get; private set; }

    public BotSpring GazeX = new(0.0);
    public BotSpring GazeY = new(0.0);
    public BotSpring Tilt = new(0.0);
    public BotSpring Dots = new(1.0);
    public BotSpring Happy = new(0.0);
    public BotSpring Talk = new(0.0);
    public BotSpring MouthOpen = new(0.0);
    private double targetX;
    private double targetY;
    private double targetTilt;
    private double? start;
    private double? last;
    private double? nextBlink;
    private double? blinkStart; // set while a blink runs
    private bool pendingDoubleBlink;
    private Point? lastGaze;
    private double nextGlance = double.NegativeInfinity;

    private static double Random(double low, double high)
        => low + System.Random.Shared.NextDouble() * (high - low);

    /// <summary>
    /// Call once per frame with a steadily increasing clock; the blink and glance intervals below
    /// are measured in the same units as now.
    /// </summary>
    public void Step(double now, BotMood mood, bool still, Point? gaze = null)
    {
        IsIdle = mood == BotMood.Idle;
        // The first blink is scheduled 1.2 after the very first call, whether or not motion is
        // reduced.
        nextBlink ??= now + 1.2;
        if (still) // reduced motion: a frozen face, no idle life at all
        {
            Time = 0;
            Blink = 0;
            // These snapped values match the Thinking targets and the spring targets set below, so
            // leaving reduced motion starts from the same pose.
            GazeX.Snap(mood == BotMood.Thinking ? 0.6 : 0);
            GazeY.Snap(mood == BotMood.Thinking ? -0.55 : 0);
            Tilt.Snap(0);
            Dots.Snap(mood == BotMood.Idle || mood == BotMood.Thinking ? 1 : 0);
            Happy.Snap(mood == BotMood.Happy ? 1 : 0);
            Talk.Snap(mood == BotMood.Talking ? 1 : 0);
            MouthOpen.Snap(mood == BotMood.Talking ? 0.5 : 0);
            return;
        }
        // A new or removed gaze point makes the next non-idle, non-thinking frame choose a glance
        // at once rather than waiting out the timer.
        if (gaze != lastGaze) { lastGaze = gaze; nextGlance = now; }
        // Clamping to [0, 1/30] keeps a long pause or a clock going backwards from jolting the
        // springs; frames 0.1 apart still advance by only 0.0333.
        var dt = Math.Min(Math.Max(now - (last ?? now), 0.0), 1.0 / 30);
        last = now;
        start ??= now;
        Time = now - start.Value;

        switch (mood)
        {
            // Idle and Thinking leave nextGlance untouched, so switching to another mood after a
            // long stretch glances immediately.
            case BotMood.Idle:
                (targetX, targetY, targetTilt) = (0.0, 0.0, 0.0);
                break;
            case BotMood.Thinking:
                (targetX, targetY, targetTilt) = (0.6, -0.55, 0.06);
                break;
            default: // glances at the gaze point, or around at random
                // With a gaze point, 80% of glances land near it with a small jitter; the rest
                // return to center.
                if (now >= nextGlance && gaze is { } point)
                {
                    if (Random(0, 1) < 0.8)
                    {
                        targetX = point.X + Random(-0.12, 0.12);
                        targetY = point.Y + Random(-0.1, 0.1);
                    }
                    else
                    {
                        targetX = 0;
                        targetY = 0;
                    }
                    targetTilt = Random(-1, 1) * 0.06;
                    nextGlance = now + Random(0.8, 2.4);
                }
                else if (now >= nextGlance)
                {
                    if (Random(0, 1) < 0.3)
                    {
                        targetX = 0;
                        targetY = 0;
                    }
                    else
                    {
                        var angle = Random(0, 2 * Math.PI);
                        // Raising a uniform draw to 0.6 pushes offsets outward: a draw of 0.5
                        // gives 0.66, times 0.95, about 0.63 of the way to the rim.
                        var offset = Math.Pow(Random(0, 1), 0.6) * 0.95;
                        targetX = Math.Cos(angle) * offset;
                        // The vertical reach is scaled by 0.75, so random glances cover an ellipse
                        // wider than it is tall.
                        targetY = Math.Sin(angle) * offset * 0.75;
                    }
                    targetTilt = Random(-1, 1) * 0.09;
                    nextGlance = now + Random(0.6, 2.8);
                }
                break;
        }
        GazeX.Step(targetX, 150, 0.6, dt);
        GazeY.Step(targetY, 150, 0.6, dt);
        Tilt.Step(targetTilt, 60, 0.7, dt);
        Dots.Step(mood == BotMood.Idle || mood == BotMood.Thinking ? 1 : 0, 120, 0.72, dt);
        Happy.Step(mood == BotMood.Happy ? 1 : 0, 160, 0.7, dt);
        Talk.Step(mood == BotMood.Talking ? 1 : 0, 160, 0.8, dt);
        MouthOpen.Step(mood == BotMood.Talking ? Voice : 0, 420, 0.55, dt);

        // New blinks start only outside Idle and Thinking, but one already running is always
        // finished.
        if (blinkStart is null && now >= nextBlink.Value && mood != BotMood.Idle && mood != BotMood.Thinking)
            blinkStart = now;
        if (blinkStart is { } started)
        {
            var t = now - started;
            if (t < 0.18)
            {
                // A triangular pulse rising to 1 at 0.0756 and back to 0 at 0.18; at t = 0.0378
                // Blink is 0.5.
                Blink = t < 0.0756 ? t / 0.0756
                    : 1 - (t - 0.0756) / (0.18 - 0.0756);
            }
            else
            {
                Blink = 0;
                blinkStart = null;
                if (pendingDoubleBlink)
                {
                    pendingDoubleBlink = false;
                    nextBlink = now + Random(2.2, 5.5);
                }
                else
                {
                    // One blink in five is followed 0.1 later by a second; after that second blink
                    // the usual 2.2–5.5 gap resumes.
                    pendingDoubleBlink = Random(0, 1) < 0.2;
                    nextBlink = now + (pendingDoubleBlink ? 0.1 : Random(2.2, 5.5));
                }
            }
        }
    }

    /// A syllable-like open-close: two sines keep it from sitting still at the peak.
    private double Voice => Math.Clamp(
        0.45 + 0.35 * Math.Sin(Time * 11.0) * Math.Sin(Time * 3.7)
             + 0.20 * Math.Sin(Time * 23.0), 0.0, 1.0);
}
