using System;

namespace Solvavan.Smolder
{
    // Horizontal speed decays over time, faster on the ground; vertical speed falls under
    // gravity and bounces on landing while the impact is strong enough.
    internal sealed class SmolderSneezeMotion
    {
        internal float VerticalSpeed { get; private set; }
        internal float HorizontalSpeed { get; private set; }

        internal void Initialize(float aimY)
        {
            // aimY is the vertical part of a unit aim direction. Clamping keeps the square root
            // valid, and the two speed components always combine to 52.
            aimY = Math.Max(-1f, Math.Min(1f, aimY));
            VerticalSpeed = aimY * SmolderBalance.SneezeLaunchSpeed;
            HorizontalSpeed = (float)Math.Sqrt(1f - aimY * aimY) * SmolderBalance.SneezeLaunchSpeed;
        }

        internal void Step(bool grounded, float dt)
        {
            dt = Math.Max(0f, dt);
            // Example: after 1 s on the ground, horizontal speed keeps e^-0.5 ≈ 61%. In the air it
            // keeps e^-0.3 ≈ 74%.
            HorizontalSpeed *= (float)Math.Exp(-(grounded ? SmolderBalance.SneezeGroundDrag : SmolderBalance.SneezeAirDrag) * dt);
            VerticalSpeed -= SmolderBalance.SneezeGravity * dt;
        }

        internal void Bounce()
        {
            float impact = Math.Max(0f, -VerticalSpeed);
            // The bounce keeps 22% of the impact speed, capped at 3. Example: a 10 impact gives
            // 2.2. Anything under 1 counts as resting and sets vertical speed to 0.
            float proposed = Math.Min(SmolderBalance.SneezeBounceSpeed, impact * 0.22f);
            VerticalSpeed = proposed >= 1f ? proposed : 0f;
            if (impact > 2f) HorizontalSpeed *= 0.98f;
        }
    }
}
