/*
 * Drives an Arena through timed steps and pressed inputs to check two player mechanics. The first
 * is how practice stacks are earned, capped and kept across a respawn; they are read both as the
 * PracticeBuff count and through SmolderPlugin.Stacks. The second is how holding jump puts the
 * character motor into a glide and how landing, releasing or dying takes it back out. Each test
 * owns its Arena in a using block, so the world is disposed when the test ends. The "Game"
 * collection makes xunit run these tests one after another with the other classes in that
 * collection.
 */
using RoR2;
using UnityEngine;
using Xunit;

namespace Solvavan.Smolder.Tests
{
    [Collection("Game")]
    public class PracticeAndGlideTests
    {
        [Fact]
        public void KillsAndEliteHitsRaiseDragonPracticeWhichARespawnKeeps()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            CharacterBody elite = arena.Enemy(new Vector3(0f, 1f, 10f), 1000f);
            // The elite flag is set after spawning, and the enemy has 1000 health, so the first
            // bolt hits an elite without killing it.
            elite.isElite = true;
            Arena.Step(0.1f);
            Arena.Press(player.inputBank.skill1);
            Arena.Step(0.6f);
            // The 1000-health elite survives the bolt, so this one stack comes from the direct
            // elite hit alone.
            Assert.Equal(1, player.GetBuffCount(SmolderPlugin.PracticeBuff));
            elite.healthComponent.Suicide();
            CharacterBody weak = arena.Enemy(new Vector3(0f, 1f, 10f), 10f);
            // Waiting 2 s lets the primary recharge before the second cast.
            Arena.Step(2f);
            Arena.Press(player.inputBank.skill1);
            Arena.Step(0.6f);
            Assert.False(weak.healthComponent.alive);
            // Killing the 10-health non-elite adds the second stack, one for the kill.
            Assert.Equal(2, player.GetBuffCount(SmolderPlugin.PracticeBuff));

            // Respawn gives the master a new body, and arena.Body tracks it in the same arena.
            CharacterBody next = arena.Body(player.master.Respawn(new Vector3(0f, 1f, 0f), Quaternion.identity));
            Arena.Step(0.1f);
            Assert.Equal(2, next.GetBuffCount(SmolderPlugin.PracticeBuff));
            // Both readings agree on the new body, so neither the buff count nor the stored count
            // is lost by the respawn.
            Assert.Equal(2, SmolderPlugin.Stacks(next));
        }

        [Fact]
        public void PracticeIsEarnedByTheThreeSkillsKillsAndDirectEliteHitsOnlyAndSaturates()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            Arena.Step(0.1f);
            var cast = new SmolderCast(player);
            // Each call spawns a fresh 100-health enemy and calls cast.Hit directly. It deals 100
            // to kill or 1 to only hit, and returns how far the player's stacks moved. isBoss
            // stands in for elite here, so a boss counts as an elite victim.
            int Gain(DamageSource source, bool kill, bool elite, bool trueDamage = false)
            {
                CharacterBody victim = arena.Enemy(new Vector3(0f, 1f, 10f), 100f);
                victim.isBoss = elite;
                int before = SmolderPlugin.Stacks(player);
                cast.Hit(victim.healthComponent, kill ? 100f : 1f, victim.corePosition, source, false, 1f, trueDamage);
                return SmolderPlugin.Stacks(player) - before;
            }
            Assert.Equal(0, Gain(DamageSource.Primary, false, false));
            Assert.Equal(1, Gain(DamageSource.Primary, false, true));
            Assert.Equal(1, Gain(DamageSource.Primary, true, false));
            Assert.Equal(2, Gain(DamageSource.Secondary, true, true));
            Assert.Equal(1, Gain(DamageSource.Utility, true, false));
            // With true damage, an elite kill earns only the kill's stack, and the line below
            // shows a non-lethal true-damage elite hit earns nothing.
            Assert.Equal(1, Gain(DamageSource.Primary, true, true, trueDamage: true));
            Assert.Equal(0, Gain(DamageSource.Primary, false, true, trueDamage: true));
            // Special and NoneSpecified sources earn nothing even for an elite kill.
            Assert.Equal(0, Gain(DamageSource.Special, true, true));
            Assert.Equal(0, Gain(DamageSource.NoneSpecified, true, true));

            SmolderPlugin.AddStacks(player, int.MaxValue);
            // Adding past int.MaxValue saturates rather than wrapping to a negative count.
            SmolderPlugin.AddStacks(player, 5);
            Assert.Equal(int.MaxValue, SmolderPlugin.Stacks(player));
            // PrimaryTier steps up at 100, 400 and 900 stacks: 99 gives tier 0, 100 and 399 give
            // tier 1, 400 gives 2 and 900 gives 3.
            Assert.Equal(new[] { 0, 1, 1, 2, 3 }, System.Array.ConvertAll(new[] { 99, 100, 399, 400, 900 }, SmolderBalance.PrimaryTier));
        }

        [Fact]
        public void HeldJumpGlidesAtThreeMetresASecondKeepingMomentumAndLandsWithTheMotorRestored()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            CharacterMotor motor = player.characterMotor;
            InputBankTest input = player.inputBank;
            input.moveVector = Vector3.forward;
            Arena.Step(0.5f);
            input.jump.down = true;
            Arena.Step(0.3f);
            input.moveVector = Vector3.zero;
            // 0.3 s after the jump, air control is already 0 but gravity is still 1, so the glide
            // has not started yet.
            Assert.Equal(0f, motor.airControl);
            Assert.Equal(1f, motor.gravityScale);
            Arena.Step(3f);
            Assert.Equal(0f, motor.gravityScale);
            // After 3 s the glide holds a steady 3 m/s descent with gravity switched off.
            Assert.Equal(-3f, motor.velocity.y, 3);
            // The forward speed from the run, 7.2 to one decimal, is kept even though move input
            // is now zero.
            Assert.Equal(7.2f, new Vector2(motor.velocity.x, motor.velocity.z).magnitude, 1);

            // Input at a right angle turns the heading at most 200 degrees a second.
            input.moveVector = Vector3.right;
            Arena.Step(0.1f);
            float turned = Vector3.Angle(Vector3.forward, new Vector3(motor.velocity.x, 0f, motor.velocity.z));
            // 0.1 s at 200 degrees a second is at most 20 degrees; the range allows a slightly
            // smaller turn.
            Assert.InRange(turned, 19f, 20.5f);

            input.jump.down = false;
            Arena.Step(0.1f);
            Assert.Equal(1f, motor.gravityScale);
            Assert.Equal(0.25f, motor.airControl);
            // Releasing jump restores gravity 1 and air control 0.25, and the fall speeds up past
            // the glide's 3 m/s.
            Assert.True(motor.velocity.y < -3f);
            input.jump.down = true;
            Arena.Step(0.1f);
            // Holding jump again mid-air resumes the glide.
            Assert.Equal(0f, motor.gravityScale);
            Arena.Step(8f);
            Assert.True(motor.isGrounded);
            Assert.Equal(1f, motor.gravityScale);
            // Landing ends the glide and restores the motor even while jump is still held.
            Assert.Equal(0.25f, motor.airControl);
        }

        [Fact]
        public void DyingEndsTheGlide()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            Arena.Step(0.1f);
            player.inputBank.jump.down = true;
            Arena.Step(2f);
            Assert.Equal(0f, player.characterMotor.gravityScale);
            player.healthComponent.Suicide();
            Arena.Step(0.1f);
            // Death leaves the motor in its normal state: gravity 1 and air control 0.25.
            Assert.Equal(1f, player.characterMotor.gravityScale);
            Assert.Equal(0.25f, player.characterMotor.airControl);
            // ShouldGlide refuses when its first flag is false, and also when the last argument is
            // -1 even though the other flags are true.
            Assert.False(SmolderBalance.ShouldGlide(false, true, true, 0.5f));
            Assert.False(SmolderBalance.ShouldGlide(true, true, true, -1f));
        }
    }
}
