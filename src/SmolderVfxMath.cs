/*
 * Turns elapsed time into a looping frame index, clamping negative time, tiny periods and zero
 * counts.
 */
using System;

namespace Solvavan.Smolder
{
    internal static class SmolderVfxMath
    {
        internal static int Frame(float time, float period, int count)
        {
            // Example: time 0.75, period 0.5 and count 4 give floor(6) % 4 = 2.
            return (int)Math.Floor(Math.Max(0f, time) / Math.Max(0.001f, period) * Math.Max(1, count)) % Math.Max(1, count);
        }
    }
}
