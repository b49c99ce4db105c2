/*
 * Holds the tuning numbers for the character and pure functions that turn stack counts, attack
 * speed, ages and surface normals into damage values, counts, radii and speeds. Nothing here keeps
 * state. Stack thresholds of 100, 400 and 900 divide the primary into tiers.
 */
using System;

namespace Solvavan.Smolder {
    internal static class SmolderBalance {
        internal const int SplashStacks = 100;
        internal const int FragmentStacks = 400;
        internal const int ScorchStacks = 900;
        internal const float PrimaryCooldown = 2f;
        internal const float SneezeCooldown = 7f;
        internal const float FlightCooldown = 12f;
        internal const float MamaCooldown = 40f;
        internal const float PrimaryCastTime = 0.25f;
        internal const float PrimaryRange = 55f;
        internal const float PrimaryCone = 12f;
        internal const float FlightDuration = 3f;
        internal const float SneezeLifetime = 4.5f;
        internal const float SneezeLaunchSpeed = 52f;
        internal const float SneezeAirDrag = 0.3f;
        internal const float SneezeGroundDrag = 0.5f;
        internal const float SneezeBounceSpeed = 3f;
        internal const float SneezeGravity = 28f;
        internal const float GlideFallSpeed = 3f;
        internal const float GlideTurnSpeed = 200f;
        internal const float ExecuteFraction = 0.065f;
        internal const float WaveWidthScale = 1.2f;
        internal const float WaveHalfWidth = 10.8f;
        internal const float WaveCenterHalfWidth = WaveHalfWidth / 3f;
        internal const float FlightBolt = 0.35f;
        internal const float SneezeExplosionRadius = 4.5f;

        internal static float AttackSpeedBonus(float attackSpeed) => Math.Max(0f, attackSpeed - 1f);
        /// <summary>
        /// Attack speed below 1 never slows recharge; 1.5 gives 2 / 1.5 ≈ 1.33 seconds.
        /// </summary>
        internal static float PrimaryRecharge(float attackSpeed) => PrimaryCooldown / (1f + AttackSpeedBonus(attackSpeed));
        internal static float AttackSpeedDamageMultiplier(float attackSpeed) {
            float bonus = AttackSpeedBonus(attackSpeed);
            // Bonus damage approaches 5% but never reaches it: speed 2 gives a bonus of 1 and
            // 1.025 times damage.
            return 1f + 0.05f * (bonus / (1f + bonus));
        }
        static float SneezeGrowth(float age) => Math.Max(0f, Math.Min(1f, age / 1.25f));
        internal static float SneezeRadius(float age) => 1.1f + 1.5f * SneezeGrowth(age);
        internal static float SneezeVisualScale(float age) => 1.35f + 0.8f * SneezeGrowth(age);
        internal static float SneezeGroundRadius(float age) => 0.62f * SneezeVisualScale(age);
        internal static bool SneezeCanBounce(float normalY) => normalY >= 0.65f;
        /// <summary>
        /// Raises the centre on a slope: radius 1 on flat ground gives 1.03, and steeper slopes are
        /// capped at normal 0.65, which gives about 1.58.
        /// </summary>
        internal static float SneezeFloorHeight(float radius, float normalY) =>
            (radius + 0.03f) / Math.Max(0.65f, normalY);
        /// <summary>
        /// Height change for a horizontal step on a plane with this normal, using the same 0.65
        /// floor on the normal's y.
        /// </summary>
        internal static float SneezeSlopeRise(float nx, float ny, float nz, float hx, float hz) =>
            -(nx * hx + nz * hz) / Math.Max(0.65f, ny);
        /// <summary>
        /// Never lowers the current speed, and raises it toward moveSpeed × input by at most
        /// max(20, 3 × moveSpeed) × dt. For example, current 5, move 10, input 1 and dt 0.1 gives
        /// 8.
        /// </summary>
        internal static float GlideHorizontalSpeed(float current, float moveSpeed, float input, float dt) =>
            Math.Min(Math.Max(current, moveSpeed * Math.Max(0f, Math.Min(1f, input))), current + Math.Max(20f, moveSpeed * 3f) * Math.Max(0f, dt));
        internal static bool ShouldGlide(bool grounded, bool jumpHeld, bool alive, float verticalSpeed) =>
            !grounded && jumpHeld && alive && verticalSpeed < 0f;
        /// <summary>
        /// Vertical speed drops by 3·dt but never goes below −3, so a fast fall is cut to −3 at
        /// once.
        /// </summary>
        internal static float GlideVerticalSpeed(float speed, float dt) => Math.Max(-GlideFallSpeed, speed - GlideFallSpeed * Math.Max(0f, dt));

        internal static int PrimaryTier(int stacks) => stacks >= ScorchStacks ? 3 : stacks >= FragmentStacks ? 2 : stacks >= SplashStacks ? 1 : 0;
        internal static int PrimaryVisualVariant(int stacks) => Math.Min(2, PrimaryTier(stacks));
        internal static float Primary(int stacks) => 2f + 0.004f * Math.Max(0, stacks);
        internal static float Sneeze(int stacks) => 1.6f + 0.002f * Math.Max(0, stacks);
        internal static float SneezeExplosion(int stacks) => 0.8f + 0.002f * Math.Max(0, stacks);
        /// <summary>
        /// Zero below 400 stacks, 3 at 400, one more for each further 400, and capped at 12, which
        /// is reached at 4000.
        /// </summary>
        internal static int Fragments(int stacks) => stacks >= FragmentStacks ? Math.Min(12, 3 + (stacks - FragmentStacks) / FragmentStacks) : 0;
        /// <summary>
        /// Integer division in long: 100 stacks gives 5, and 800 gives 8.
        /// </summary>
        internal static int FlightBolts(int stacks) => (int)(5L + 3L * Math.Max(0, stacks) / 800L);
        /// <summary>
        /// Spreads count shots evenly over 3 seconds with rounding: for 5 shots, age 0 is due 0 and
        /// age 0.3 is due 1.
        /// </summary>
        internal static int FlightShotsDue(int count, float age) => (int)Math.Min(count, Math.Max(0d, Math.Floor(age / 3d * count + 0.5)));
        /// <summary>
        /// Eligible hits add 1 for a direct hit on an elite or boss and 1 for a kill.
        /// </summary>
        internal static int PracticeGain(bool eligible, bool directHit, bool eliteOrBoss, bool killed) =>
            eligible ? (directHit && eliteOrBoss ? 1 : 0) + (killed ? 1 : 0) : 0;
        /// <summary>
        /// Adds 0.001 per 100 stacks, so 900 stacks gives 0.05 of full health, split into six
        /// ticks.
        /// </summary>
        internal static float ScorchFraction(int stacks) => 0.041f + 0.001f * (Math.Max(0, stacks) / 100f);
        internal static float ScorchTick(float fullHealth, int stacks) => fullHealth * ScorchFraction(stacks) / 6f;

        /// <summary>
        /// The box is ±10.8 units to the side and ±8 units in height.
        /// </summary>
        internal static bool InWave(float side, float height) => Math.Abs(side) <= WaveHalfWidth && Math.Abs(height) <= 8f;
        /// <summary>
        /// The centre third, within 3.6 units, deals 13.5; the rest deals 9.
        /// </summary>
        internal static float WaveDamage(float side) => Math.Abs(side) <= WaveCenterHalfWidth ? 13.5f : 9f;
    }
}
