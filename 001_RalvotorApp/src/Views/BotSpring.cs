/*
 * Provides a critically damped style spring that eases a value toward a moving target, stepped
 * with semi-implicit Euler.
 */
using System;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.UI;
using Windows.Foundation;
using ColorsFromFoundation = Windows.UI.Color;

namespace Ralvotor.App.Views;

/// <summary>A damped follower: its value rushes toward a target and settles there.</summary>
struct BotSpring {
    public double Value;
    public double Velocity;

    public BotSpring(double value) => Value = value;

    /// <summary>
    /// Damping 1 is critical for unit mass: stiffness 100 gives a friction coefficient of 20.
    /// Velocity is updated before Value.
    /// </summary>
    public void Step(double target, double stiffness, double damping, double dt) {
        double force = stiffness * (target - Value) - 2 * damping * Math.Sqrt(stiffness) * Velocity;
        Velocity += force * dt;
        Value += Velocity * dt;
    }

    public void Snap(double target) {
        Value = target;
        Velocity = 0;
    }
}
