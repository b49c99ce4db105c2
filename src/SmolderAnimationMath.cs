/*
 * Scalar helpers for the animation blending. Damp eases toward a target at a rate that does not
 * depend on frame rate. Smooth is a clamped smoothstep. AttackWeight ramps in over 0.06 seconds
 * and out over a recovery time. Mask scales a weight by movement. Cycle wraps time into a loop.
 */
using System;

namespace Solvavan.Smolder {
    internal static class SmolderAnimationMath {
        /// <summary>
        /// Closes the fraction 1 − e^(−response·dt) of the gap: response 10 with dt 0.1 closes
        /// about 63%. Negative dt counts as zero.
        /// </summary>
        internal static float Damp(float current, float target, float dt, float response) =>
            current + (target - current) * (1f - (float)Math.Exp(-response * Math.Max(0f, dt)));
        internal static float Smooth(float t) { t = Math.Max(0f, Math.Min(1f, t)); return t * t * (3f - 2f * t); }
        internal static float AttackWeight(float age, float duration, float recovery) => Smooth(age / 0.06f) * (1f - Smooth((age - duration) / recovery));
        internal static float Mask(float headMask, float movement, float airborne) => 1f + (headMask - 1f) * Math.Max(movement, airborne);
        internal static float Cycle(float time, float duration) => duration <= 0f ? 0f : time - (float)Math.Floor(time / duration) * duration;
    }
}
