/*
 * Gives a single loading entry point, which delegates to SmolderLolVfx.Load.
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Solvavan.Smolder
{
    internal static class SmolderVfx
    {
        internal static void Load() { SmolderLolVfx.Load(); }
    }
}
