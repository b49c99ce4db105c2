/*
 * Checks the primary skill. It covers how a target is picked (ray, 12-degree cone, 55 m limit,
 * walls), how the target is held through the windup, the delayed bolt projectile and its damage,
 * and stock refund and recharge. It also covers what the 100, 400 and 900 stack tiers add: a
 * splash, fragments, and a burn with an execute. Effects are checked by name through
 * Arena.Effects(), and projectiles in flight through Engine.Live<SmolderProjectile>(). Damage
 * expectations are written as multiples of 12 and checked against enemies with 110 health unless a
 * test gives another value.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace Solvavan.Smolder.Tests
{
    [Collection("Game")]
    public class PrimaryTests
    {
        [Fact]
        public void PrimaryBoltHitsTheEnemyInFrontForTwiceTheBodysDamage()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            CharacterBody enemy = arena.Enemy(new Vector3(0f, 1f, 11f));
            CharacterBody other = arena.Enemy(new Vector3(-11f, 1f, 0f));
            Arena.Step(0.1f);
            Arena.Press(player.inputBank.skill1);
            // The target is locked for the windup, whatever the aim does.
            player.inputBank.aimDirection = Vector3.left;
            Arena.Step(0.1f);
            // The tracker still resolves the enemy straight ahead even though the aim now points
            // at the other enemy on the left.
            Assert.Equal(enemy, player.GetComponent<SmolderTargetTracker>().ResolveTarget());
            Arena.Step(0.2f);
            // 0.3 s after the press nothing has landed yet, and exactly one bolt is in flight.
            Assert.Equal(110f, enemy.healthComponent.health);
            Assert.Single(Engine.Live<SmolderProjectile>());
            Arena.Step(0.2f);
            // By 0.5 s the bolt has landed for 24, which is twice the 12 that the other expected
            // values multiply.
            Assert.Equal(110f - 24f, enemy.healthComponent.health, 3);
            Assert.Equal(110f, other.healthComponent.health);
            Assert.Contains("Smolder_Base_Q_tar", Arena.Effects());
            // The single stock is spent by the cast.
            Assert.Equal(0, player.skillLocator.primary.stock);
        }

        [Fact]
        public void TargetIsTheFirstUnblockedHurtBoxOnTheRayElseTheNearestWithinTwelveDegrees()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            CharacterBody far = arena.Enemy(new Vector3(0f, 1f, 30f));
            CharacterBody near = arena.Enemy(new Vector3(2.5f, 1f, 20f));
            Arena.Step(0.1f);
            // With aim straight ahead, the ray meets the far enemy at 30 m first, even though
            // another enemy is nearer.
            Assert.Equal(far, SmolderCombat.FindPrimaryTarget(player));
            player.inputBank.aimDirection = Quaternion.Euler(0f, 6f, 0f) * Vector3.forward;
            // 6 degrees off, the near enemy at (2.5, 20), about 7 degrees from forward, is chosen.
            Assert.Equal(near, SmolderCombat.FindPrimaryTarget(player));
            player.inputBank.aimDirection = Quaternion.Euler(0f, 25f, 0f) * Vector3.forward;
            // At 25 degrees both enemies are more than 12 degrees from the aim, so there is no
            // target.
            Assert.Null(SmolderCombat.FindPrimaryTarget(player));
            player.inputBank.aimDirection = Vector3.forward;
            arena.Wall(new Vector3(0f, 1f, 5f), new Vector3(10f, 4f, 0.5f));
            Arena.Step(0.02f);
            // The wall at z 5 blocks both enemies, so the primary finds nothing.
            Assert.Null(SmolderCombat.FindPrimaryTarget(player));
            Assert.False(player.skillLocator.primary.IsReady());
            Arena.Press(player.inputBank.skill1);
            // With no target, the primary is not ready, and pressing it keeps the stock and spawns
            // no bolt.
            Assert.Equal(1, player.skillLocator.primary.stock);
            Assert.Empty(Engine.Live<SmolderProjectile>());
        }

        [Fact]
        public void TargetBeyondFiftyFiveMetresIsNotTaken()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            // 56 m is just beyond the 55 m reach.
            arena.Enemy(new Vector3(0f, 1f, 56f));
            Arena.Step(0.1f);
            Assert.Null(SmolderCombat.FindPrimaryTarget(player));
        }

        [Fact]
        public void TargetDyingInTheWindupRefundsTheStockAndFiresNothing()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            CharacterBody enemy = arena.Enemy(new Vector3(0f, 1f, 10f));
            Arena.Step(0.1f);
            Arena.Press(player.inputBank.skill1);
            // The stock is taken at the press, before the windup ends.
            Assert.Equal(0, player.skillLocator.primary.stock);
            enemy.healthComponent.Suicide();
            Arena.Step(0.3f);
            // The target died during the windup, so the stock comes back and no bolt is spawned.
            Assert.Equal(1, player.skillLocator.primary.stock);
            Assert.Empty(Engine.Live<SmolderProjectile>());
        }

        [Fact]
        public void RechargeAfterTheCastIsTwoSecondsDividedByAttackSpeedAboveOne()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            player.baseAttackSpeed = 2f;
            arena.Enemy(new Vector3(0f, 1f, 10f), 1000f);
            Arena.Step(0.1f);
            Arena.Press(player.inputBank.skill1);
            // The windup is 0.1 s at attack speed 2; the 1 s cooldown starts when it ends.
            Arena.Step(1.0f);
            // At 1.0 s after the press, the 0.1 s windup plus the 1 s cooldown has not yet
            // elapsed.
            Assert.Equal(0, player.skillLocator.primary.stock);
            Arena.Step(0.2f);
            // At 1.2 s the 1.1 s total has passed and the stock is back.
            Assert.Equal(1, player.skillLocator.primary.stock);
        }

        [Fact]
        public void HundredStacksSplashTheOtherEnemiesWithinFourMetres()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            SmolderPlugin.AddStacks(player, 100);
            CharacterBody target = arena.Enemy(new Vector3(0f, 1f, 10f));
            CharacterBody beside = arena.Enemy(new Vector3(3f, 1f, 10f));
            CharacterBody outside = arena.Enemy(new Vector3(-5f, 1f, 10f));
            Arena.Step(0.1f);
            Arena.Press(player.inputBank.skill1);
            Arena.Step(0.6f);
            // At 100 stacks the bolt deals 28.8 (2.4 × 12) to the target.
            Assert.Equal(110f - 28.8f, target.healthComponent.health, 3);
            // The enemy 3 m from the target takes the same splash; the one 5 m away is outside the
            // 4 m radius.
            Assert.Equal(110f - 28.8f, beside.healthComponent.health, 3);
            Assert.Equal(110f, outside.healthComponent.health);
            Assert.Contains("Smolder_Base_Q_AoE_Lvl2", Arena.Effects());
        }

        [Fact]
        public void FourHundredStacksSendFragmentsAtEnemiesAheadForFortyPercent()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            SmolderPlugin.AddStacks(player, 400);
            CharacterBody target = arena.Enemy(new Vector3(0f, 1f, 10f), 1000f);
            CharacterBody ahead = arena.Enemy(new Vector3(0f, 1f, 18f));
            CharacterBody behind = arena.Enemy(new Vector3(8f, 1f, 6f));
            Arena.Step(0.1f);
            Arena.Press(player.inputBank.skill1);
            // Steps in 0.02 s slices until the target's health drops, for at most 50 steps, so the
            // fragments are counted just after impact.
            for (int step = 0; step < 50 && target.healthComponent.health == 1000f; step++) Arena.Step(0.02f);
            // Fragments(400) is 3, matching the three fragment projectiles spawned.
            Assert.Equal(3, Engine.Live<SmolderProjectile>().Count(p => p.Kind == SmolderProjectileKind.Fragment));
            Arena.Step(0.5f);
            // The enemy 8 m beyond the target takes 0.4 × 3.6 × 12 = 17.28 from a fragment.
            Assert.Equal(110f - 0.4f * 3.6f * 12f, ahead.healthComponent.health, 3);
            // The enemy off to the side, nearer the player than the target, is not ahead and takes
            // nothing.
            Assert.Equal(110f, behind.healthComponent.health);
            Assert.Contains("Smolder_Base_Q_Lvl3_Bounce_Tar", Arena.Effects());
            // Fragment count: none below 400 stacks, 3 at 400, 4 at 800, and a cap of 12 by
            // 100000.
            Assert.Equal(new[] { 0, 3, 4, 12 }, new[] { 399, 400, 800, 100000 }.Select(SmolderBalance.Fragments));
        }

        [Fact]
        public void NineHundredStacksBurnSixTicksOfTrueDamageAndExecuteLowEnemies()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            SmolderPlugin.AddStacks(player, 900);
            CharacterBody enemy = arena.Enemy(new Vector3(0f, 1f, 10f), 10000f);
            // 100 armour halves ordinary hits under the game's 100 / (100 + armour) reduction,
            // which the burn later ignores.
            enemy.baseArmor = 100f;
            Arena.Step(0.1f);
            Arena.Press(player.inputBank.skill1);
            Arena.Step(0.5f);
            float afterHit = enemy.healthComponent.health;
            // The hit deals 5.6 × 12 = 67.2, halved by armour to 33.6.
            Assert.Equal(10000f - 5.6f * 12f * 0.5f, afterHit, 2);
            Assert.Equal(1, enemy.GetBuffCount(SmolderPlugin.ScorchBuff));
            EffectComponent burn = Engine.Live<EffectComponent>().Single(e => e.name.StartsWith("Smolder_Base_Q_Burn"));
            // The burn effect is attached to the enemy's main hurt box, so it follows the enemy.
            Assert.Equal(enemy.mainHurtBox.transform, burn.transform.parent);
            Arena.Step(3.2f);
            // 4.1% + 0.1% per 100 stacks of full health, ignoring armour.
            Assert.Equal(afterHit - 0.05f * 10000f, enemy.healthComponent.health, 1);
            Assert.Equal(0, enemy.GetBuffCount(SmolderPlugin.ScorchBuff));

            CharacterBody low = arena.Enemy(new Vector3(0f, 1f, 10f), 10000f);
            low.healthComponent.health = 700f;
            low.isElite = true;
            // The first enemy is removed so the next cast targets the low elite.
            enemy.healthComponent.Suicide();
            Arena.Step(2f);
            int stacks = SmolderPlugin.Stacks(player);
            Arena.Press(player.inputBank.skill1);
            Arena.Step(0.5f);
            Assert.False(low.healthComponent.alive);
            // The execute's kill and the direct elite hit each add one stack.
            Assert.Equal(stacks + 2, SmolderPlugin.Stacks(player));
            Assert.Contains("Smolder_Base_Q_Execute", Arena.Effects());
            Assert.Contains("Smolder_Q_execute_originalPrefab(Clone)", Arena.Effects());
        }

        [Fact]
        public void ExecuteRefusesImmunityGodModeExecuteImmunityAndHealthAboveThreshold()
        {
            using var arena = new Arena();
            // Skin 1 selects the heavenscale execute effect checked at the end, instead of the
            // original prefab seen in the previous test.
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f), skin: 1);
            CharacterBody enemy = arena.Enemy(new Vector3(0f, 1f, 10f));
            Arena.Step(0.1f);
            var cast = new SmolderCast(player);
            HealthComponent health = enemy.healthComponent;
            // 6.6% of full health is above the execute threshold, so the enemy survives.
            health.health = 0.066f * 110f;
            cast.Execute(health);
            Assert.True(health.alive);
            health.health = 0.065f * 110f;
            // Each protective buff is added and removed in turn, so every attempt is refused by
            // exactly one protection.
            foreach (BuffDef buff in new[] { RoR2Content.Buffs.Immune, RoR2Content.Buffs.HiddenInvincibility })
            {
                enemy.AddBuff(buff);
                cast.Execute(health);
                Assert.True(health.alive);
                enemy.RemoveBuff(buff);
            }
            health.godMode = true;
            cast.Execute(health);
            Assert.True(health.alive);
            health.godMode = false;
            enemy.bodyFlags |= CharacterBody.BodyFlags.ImmuneToExecutes;
            cast.Execute(health);
            Assert.True(health.alive);
            // With every protection cleared and health at 6.5%, the execute goes through.
            enemy.bodyFlags = CharacterBody.BodyFlags.None;
            enemy.isBoss = true;
            cast.Execute(health);
            Assert.False(health.alive);
            // The executed kill earns one stack.
            Assert.Equal(1, SmolderPlugin.Stacks(player));
            Assert.Contains("Smolder_Q_execute_heavenscalePrefab(Clone)", Arena.Effects());
        }
    }
}
