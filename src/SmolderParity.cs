namespace Solvavan.Smolder
{
    /// <summary>
    /// Cooldowns kept at the values the skill descriptions state.
    /// </summary>
    internal static class SmolderParity
    {
        internal const float SneezeAdjustedCooldown = 7f;
    }
}
