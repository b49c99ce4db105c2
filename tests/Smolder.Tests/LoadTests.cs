/*
 * Checks that loading the plugin registered its content. It reads the success line from the
 * captured log and checks that no failure line appears, then checks the body's main state, the
 * four skill slots with their recharge times, two buffs, the survivor name, and a projectile
 * prefab for every SmolderProjectileKind.
 */
using System;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Skills;
using Xunit;

namespace Solvavan.Smolder.Tests
{
    [Collection("Game")]
    public class LoadTests
    {
        [Fact]
        public void LoadingRegistersTheSurvivorItsSkillsBuffsAndProjectiles()
        {
            Assert.Contains("Smolder registered as a survivor (version 0.7.10).", Game.Log);
            Assert.DoesNotContain(Game.Log, line => line.StartsWith("Smolder initialization failed"));

            var body = BodyCatalog.FindBodyPrefab("SmolderBody");
            // The body's state machine named "Body" must start in SmolderMain.
            Assert.Equal(typeof(SmolderMain), body.GetComponents<EntityStateMachine>().Single(m => m.customName == "Body").mainStateType.stateType);
            SkillLocator skills = body.GetComponent<SkillLocator>();
            SkillDef[] defs = new[] { skills.primary, skills.secondary, skills.utility, skills.special }
                .Select(slot => slot.skillFamily.variants[0].skillDef).ToArray();
            Assert.IsType<SmolderQSkillDef>(defs[0]);
            Assert.Equal(new[] { 2f, 7f, 12f, 40f }, defs.Select(def => def.baseRechargeInterval));
            Assert.All(defs, def => Assert.Contains(def, ContentCatalogs.skills));

            Assert.NotEqual(BuffIndex.None, BuffCatalog.FindBuffIndex("SolvavanSmolderPractice"));
            Assert.NotEqual(BuffIndex.None, BuffCatalog.FindBuffIndex("SolvavanSmolderScorch"));
            Assert.Equal("Smolder", Language.GetString(SurvivorCatalog.FindSurvivorDef("Smolder").displayNameToken));

            // Projectiles are named "Smolder" + kind + "Projectile" + variant. Primary has
            // variants 0 to 2, for example SmolderPrimaryProjectile2, and each other kind has only
            // variant 0. Each prefab must report its own kind.
            foreach (SmolderProjectileKind kind in Enum.GetValues(typeof(SmolderProjectileKind)))
                for (int variant = 0; variant < (kind == SmolderProjectileKind.Primary ? 3 : 1); variant++)
                    Assert.Equal(kind, ContentCatalogs.projectiles.Single(p => p.name == "Smolder" + kind + "Projectile" + variant).GetComponent<SmolderProjectile>().Kind);
        }
    }
}
