namespace Ralvotor.Core.Tour;

/// <summary>A spring returning to rest: with <c>bounce</c> at zero it is critically
/// damped and lands without overshooting, positive it overshoots.</summary>
/// <param name="duration">Seconds, read as the period of the oscillation.</param>
/// <param name="bounce">How much of the critical damping the spring loses:
/// zero is the smooth curve, negative lags, positive overshoots.</param>
public readonly record struct Spring(double Duration, double Bounce)
{
    /// <summary>A spring without bounce over <c>duration</c>.</summary>
    public static Spring Smooth(double duration) => new(duration, 0);

    /// <summary>The angular frequency, what <c>t</c> is measured against.</summary>
    private double Omega => 2 * Math.PI / Math.Max(Duration, 0.000001);

    /// <summary>The damping ratio, below one oscillating.</summary>
    private double Zeta => 1 - Bounce;

    /// <summary>Progress from <c>0</c> toward <c>1</c> at <c>t</c>, rising past one where
    /// <c>bounce</c> is positive.</summary>
    public double Progress(double t) => t <= 0 ? 0 : 1 + Displacement(t, -1, 0).Item1;

    /// <summary>The offset from rest and the velocity at <c>t</c> for a spring that
    /// started at offset <c>u0</c> with velocity <c>v0</c>, from the exact solutions
    /// rather than a stepper.</summary>
    public (double, double) Displacement(double t, double u0, double v0)
    {
        var omega = Omega;
        var zeta = Zeta;
        // Before the start the state is returned unchanged, so a delayed piece reads progress 0.
        if (t <= 0) return (u0, v0);
        // Near critical damping sqrt(1 - zeta²) tends to zero and would blow up a, so a narrow
        // band around one uses the critical form instead.
        if (zeta < 0.999999999)
        {
            var alpha = zeta * omega;
            var beta = omega * Math.Sqrt(1 - zeta * zeta);
            // a is chosen so the velocity at t = 0 equals v0.
            var a = (v0 + alpha * u0) / beta;
            var decay = Math.Exp(-alpha * t);
            var cos = Math.Cos(beta * t);
            var sin = Math.Sin(beta * t);
            return (decay * (u0 * cos + a * sin),
                decay * ((-alpha * u0 + beta * a) * cos + (-alpha * a - beta * u0) * sin));
        }
        if (zeta <= 1.000000001)
        {
            // Critically damped: u = (u0 + b·t)·e^(-ωt), with b fitted so that u'(0) = v0.
            var b = v0 + omega * u0;
            var decay = Math.Exp(-omega * t);
            return (decay * (u0 + b * t), decay * (b - omega * (u0 + b * t)));
        }
        // Negative bounce: overdamped, two real roots.
        var shift = Math.Sqrt(zeta * zeta - 1);
        // r0 is the root nearer zero, the slower decay that dominates late in the motion.
        var r0 = -omega * (zeta - shift);
        var r1 = -omega * (zeta + shift);
        // c1 and c2 solve u(0) = u0 and u'(0) = v0 for the two exponentials.
        var c1 = (v0 - r0 * u0) / (r1 - r0);
        var c2 = u0 - c1;
        return (c2 * Math.Exp(r0 * t) + c1 * Math.Exp(r1 * t),
            c2 * r0 * Math.Exp(r0 * t) + c1 * r1 * Math.Exp(r1 * t));
    }
}

/// <summary>One value moving toward <c>Target</c> on a spring, so changing the target
/// carries on from its current position and velocity rather than starting over.</summary>
public sealed class SpringValue(Spring spring, double value)
{
    private double since;
    private double offset;
    private double velocity;

    public Spring Spring { get; set; } = spring;
    public double Target { get; private set; } = value;

    /// <summary>
    /// Elapsed time counts from the last MoveTo; the offset decays toward zero around Target.
    /// </summary>
    public double ValueAt(double now) => Target + Spring.Displacement(now - since, offset, velocity).Item1;

    public double VelocityAt(double now) => Spring.Displacement(now - since, offset, velocity).Item2;

    /// <summary>Retarget without a jump in either value or velocity: the current
    /// position and velocity are folded into a new offset against the new target.</summary>
    public void MoveTo(double target, double now)
    {
        // The state must be read before since is reset, or the time already elapsed would be lost
        // and the value would jump.
        var (into, speed) = Spring.Displacement(now - since, offset, velocity);
        var position = Target + into;
        since = now;
        Target = target;
        offset = position - target;
        velocity = speed;
    }

    /// <summary>Jump to <c>target</c> and rest there.</summary>
    public void Snap(double target)
    {
        // since is left alone: with zero offset and velocity the displacement is zero at any t.
        Target = target;
        offset = 0;
        velocity = 0;
    }

    /// <summary>Whether it has come to rest to within <c>tolerance</c>.</summary>
    public bool IsSettled(double now, double tolerance = 0.001)
    {
        var (into, speed) = Spring.Displacement(now - since, offset, velocity);
        // Velocity gets ten times the position tolerance.
        return Math.Abs(into) < tolerance && Math.Abs(speed) < tolerance * 10;
    }
}

/// <summary>A cubic bezier easing curve over a normalised timeline.</summary>
public sealed class Ease(double x1, double y1, double x2, double y2)
{
    public static readonly Ease In = new(0.42, 0, 1, 1);
    public static readonly Ease Out = new(0, 0, 0.58, 1);
    public static readonly Ease InOut = new(0.42, 0, 0.58, 1);

    public double Value(double fraction)
    {
        if (fraction <= 0) return 0;
        if (fraction >= 1) return 1;
        // Newton first.
        var s = fraction;
        for (var i = 0; i < 8; i++)
        {
            var slope = Bezier(s, x1, x2) - fraction;
            if (Math.Abs(slope) < 1e-7) return Bezier(s, y1, y2);
            var derivative = Slope(s, x1, x2);
            // A near-flat slope would throw Newton's step far away, so it hands over to bisection.
            if (Math.Abs(derivative) < 1e-6) break;
            s -= slope / derivative;
        }
        // Where Newton does not converge, fall back to bisection.
        var lo = 0.0;
        var hi = 1d;
        s = fraction;
        // Forty halvings narrow the bracket to about 1e-12.
        for (var i = 0; i < 40; i++)
        {
            var guess = Bezier(s, x1, x2);
            if (Math.Abs(guess - fraction) < 1e-7) break;
            if (guess < fraction) lo = s; else hi = s;
            s = (lo + hi) / 2;
        }
        return Bezier(s, y1, y2);
    }

    /// <summary>The curve at <c>t</c> seconds for a pass of <c>duration</c> seconds
    /// that starts after <c>delay</c>.</summary>
    public double At(double t, double duration, double delay = 0) =>
        duration <= 0 ? t >= delay ? 1 : 0 : Value((t - delay) / duration);

    private static double Bezier(double s, double p1, double p2)
    {
        var u = 1 - s;
        return 3 * u * u * s * p1 + 3 * u * s * s * p2 + s * s * s;
    }

    private static double Slope(double s, double p1, double p2)
    {
        var u = 1 - s;
        return 3 * u * u * p1 + 6 * u * s * (p2 - p1) + 3 * s * s * (1 - p2);
    }
}

/// <summary>One piece moving within a shared window: it waits for its own
/// <c>delay</c>, then its position runs on the spring and its opacity on an ease-out.</summary>
public readonly record struct PieceMotion(double Delay, Spring Spring)
{
    /// <summary>
    /// A bounce of 0.3 gives a damping ratio of 0.7, a slight overshoot.
    /// </summary>
    public static readonly Spring DefaultSpring = new(0.7, 0.3);

    /// <summary>Where the spring has carried the piece toward rest, overshooting
    /// when <c>bounce</c> is positive.</summary>
    public double Movement(double t, bool reduced) => reduced ? 1 : Spring.Progress(t - Delay);

    /// <summary>What fades alongside it, on a short ease-out.</summary>
    public double Opacity(double t, bool reduced) =>
        reduced ? Ease.Out.At(t, 0.25) : Ease.Out.At(t, 0.4, Delay);

    /// <summary>When the piece can be taken as having come to rest.</summary>
    public double SettledBy => Delay + Spring.Duration * 3 + 0.4;
}
