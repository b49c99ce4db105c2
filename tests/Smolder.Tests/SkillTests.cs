/*
 * Checks the secondary sneeze ball, the flight utility and the special wave through an Arena. It
 * also checks the sneeze's motion model, SmolderSneezeMotion, and the SmolderBalance helpers
 * directly, without a world. Damage expectations are multiples of 12 against enemies with 110
 * health unless another value is given. Effects are checked by name and projectiles by whether
 * they are still alive.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace Solvavan.Smolder.Tests
{
    [Collection("Game")]
    public class SkillTests
    {
        [Fact]
        public void AchoooHitsOnceExplodesAndSlows()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            CharacterBody enemy = arena.Enemy(new Vector3(0f, 1f, 12f));
            CharacterBody near = arena.Enemy(new Vector3(3f, 1f, 13f));
            Arena.Step(0.1f);
            Arena.Press(player.inputBank.skill2);
            // The cast effect appears at the press itself, before any step.
            Assert.Contains("Smolder_Base_W_Cas", Arena.Effects());
            Arena.Step(0.8f);
            Assert.Contains("Smolder_Base_W_AoE", Arena.Effects());
            Arena.Step(1.2f);
            // The direct hit (1.6 × 12) and the explosion (0.8 × 12) both land on the struck
            // enemy, once each.
            Assert.Equal(110f - 1.6f * 12f - 0.8f * 12f, enemy.healthComponent.health, 3);
            // The enemy about 3 m away takes only the explosion.
            Assert.Equal(110f - 0.8f * 12f, near.healthComponent.health, 3);
            Assert.True(enemy.HasBuff(RoR2Content.Buffs.Slow50));
            Assert.True(near.HasBuff(RoR2Content.Buffs.Slow50));
            Assert.Equal(0, player.skillLocator.secondary.stock);
        }

        [Fact]
        public void AchoooLivesFourAndAHalfSecondsAndEndsOnAWall()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            Arena.Step(0.1f);
            Arena.Press(player.inputBank.skill2);
            Arena.Step(1f);
            SmolderProjectile ball = Engine.Live<SmolderProjectile>().Single();
            Assert.Contains("Smolder_Base_W_GroundTouch", Arena.Effects());
            // Unity's overloaded bool on a destroyed object is used below to test whether the ball
            // still exists.
            Assert.Equal(SmolderBalance.SneezeVisualScale(0.7f), ball.GetComponent<RoR2.Projectile.ProjectileController>().ghost.transform.localScale.x, 1);
            Arena.Step(3.6f);
            // The ball is still alive 4.6 s after the press.
            Assert.True(ball);
            Arena.Step(0.3f);
            // By 4.9 s after the press the ball is gone.
            Assert.False(ball);

            arena.Wall(new Vector3(0f, 3f, 15f), new Vector3(20f, 10f, 1f));
            // Waiting 7 s clears the previous ball and the secondary cooldown.
            Arena.Step(7f);
            Arena.Press(player.inputBank.skill2);
            Arena.Step(0.4f);
            ball = Engine.Live<SmolderProjectile>().Single();
            Arena.Step(0.5f);
            // The ball hits the wall at z 15 and is destroyed early, exploding as it goes.
            Assert.False(ball);
            Assert.Contains("Smolder_Base_W_AoE", Arena.Effects());
        }

        [Fact]
        public void SneezeMotionBouncesRestsAndGrows()
        {
            var motion = new SmolderSneezeMotion();
            motion.Initialize(0.6f);
            Assert.Equal(0.6f * 52f, motion.VerticalSpeed, 3);
            // Initialize(0.6) yields 0.6 × 52 vertical and 0.8 × 52 horizontal speed.
            Assert.Equal(0.8f * 52f, motion.HorizontalSpeed, 3);
            motion.Initialize(-10f / 52f);
            motion.Bounce();
            // A fall at 10 m/s bounces back up at 2.2 m/s.
            Assert.Equal(2.2f, motion.VerticalSpeed, 3);
            motion.Initialize(-4f / 52f);
            motion.Bounce();
            // A fall at 4 m/s is too slow to bounce, and the ball comes to rest.
            Assert.Equal(0f, motion.VerticalSpeed);
            motion.Step(true, 1f);
            // One second of Step with true takes the vertical speed from 0 to -28.
            Assert.Equal(-28f, motion.VerticalSpeed, 3);
            // The radius grows 1.2 m a second from 1.1 and stops at 2.6 after 1.25 s.
            Assert.Equal(new[] { 1.1f, 1.85f, 2.6f, 2.6f }, new[] { 0f, 0.625f, 1.25f, 4f }.Select(SmolderBalance.SneezeRadius));
            Assert.False(SmolderBalance.SneezeCanBounce(0.5f));
        }

        [Fact]
        public void FlightLiftsForThreeSecondsFiringBoltsThenRestoresTheMotor()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            CharacterBody enemy = arena.Enemy(new Vector3(0f, 1f, 20f));
            CharacterBody far = arena.Enemy(new Vector3(0f, 1f, -39f));
            Arena.Step(0.1f);
            CharacterMotor motor = player.characterMotor;
            Arena.Press(player.inputBank.skill3);
            Arena.Step(0.5f);
            Assert.Equal(0f, motor.gravityScale);
            Assert.Equal(0f, motor.airControl);
            // The player has risen above its starting height of 1.
            Assert.True(player.transform.position.y > 1.5f);
            Arena.Step(3f);
            Assert.Equal(1f, motor.gravityScale);
            Assert.Equal(0.25f, motor.airControl);
            Assert.Contains("Smolder_Base_E_End", Arena.Effects());
            // Five bolts of 0.35 × 12 each hit the enemy 20 m ahead.
            Assert.Equal(110f - 5f * 0.35f * 12f, enemy.healthComponent.health, 3);
            // The enemy 39 m behind is out of the bolts' reach.
            Assert.Equal(110f, far.healthComponent.health);
            // Shots become due over the flight: none at 0 s, 3 by 1.5 s, all 5 by 3 s.
            Assert.Equal(new[] { 0, 3, 5 }, new[] { 0f, 1.5f, 3f }.Select(age => SmolderBalance.FlightShotsDue(5, age)));
            // FlightBolts starts at 5 and adds 3 per 800 stacks.
            Assert.Equal(new[] { 5, 8, 11 }, new[] { 0, 800, 1600 }.Select(SmolderBalance.FlightBolts));
        }

        [Fact]
        public void MotherWaveHitsByWidthHealsOnceAndEarnsNoPractice()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            CharacterBody centre = arena.Enemy(new Vector3(1f, 1f, 10f), 1000f);
            CharacterBody side = arena.Enemy(new Vector3(8f, 1f, 10f), 1000f);
            CharacterBody outside = arena.Enemy(new Vector3(-12f, 1f, 10f), 1000f);
            CharacterBody elite = arena.Enemy(new Vector3(-2f, 1f, 25f));
            elite.isElite = true;
            Arena.Step(0.1f);
            // Lowering the player's health makes the heal measurable.
            player.healthComponent.health = 40f;
            Arena.Press(player.inputBank.skill4);
            Assert.Contains("Smolder_Base_R_Cas", Arena.Effects());
            Assert.Contains("Smolder_Base_R_Tell_Ally", Arena.Effects());
            Arena.Step(2f);
            // The enemy near the wave's centre line takes 13.5 × 12.
            Assert.Equal(1000f - 13.5f * 12f, centre.healthComponent.health, 3);
            // The enemy 8 m to the side takes the lower 9 × 12 and is not slowed.
            Assert.Equal(1000f - 9f * 12f, side.healthComponent.health, 3);
            Assert.Equal(1000f, outside.healthComponent.health);
            Assert.True(centre.HasBuff(RoR2Content.Buffs.Slow80));
            Assert.False(side.HasBuff(RoR2Content.Buffs.Slow80));
            Assert.False(elite.healthComponent.alive);
            // The heal is 0.2 × 90 = 18, applied once however many enemies the wave hits.
            Assert.Equal(40f + 0.2f * 90f, player.healthComponent.health, 3);
            // Wave kills, including the elite, earn no practice.
            Assert.Equal(0, SmolderPlugin.Stacks(player));
            Assert.Contains("Smolder_Base_R_Heal", Arena.Effects());
            Assert.Contains("Smolder_Base_R_tar", Arena.Effects());
            // Distance 0 with the 8.5 argument is outside the wave.
            Assert.False(SmolderBalance.InWave(0f, 8.5f));
        }
    }
}
