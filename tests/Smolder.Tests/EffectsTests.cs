/*
 * Tests for the visual effects: a named effect spawns at a given position, rotation and scale and
 * is removed by its timer, projectile ghosts and their trails, flipbook frame stepping, the
 * fireball and breath motion, library loading, and the target indicator. Each test builds its own
 * Arena, drives the shared world with Arena.Press and Arena.Step, and finds what the game spawned
 * through Engine.Live. Private members are read by reflection with the Hidden flags, so renaming
 * them in the plugin breaks these tests.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace Solvavan.Smolder.Tests
{
    [Collection("Game")]
    public class EffectsTests
    {
        /// <summary>
        /// Covers both static and instance non-public members, so one set of flags serves the
        /// static mesh table and VisibleFrames as well as the tracker's instance indicator field.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        [Fact]
        public void EffectsPlayByNameAtTheirPlaceAndEndByTheirTimer()
        {
            using var arena = new Arena();
            // The private static mesh table must already hold "tri" after plugin load; its first
            // vertex and its {0, 2, 1} winding are pinned here.
            var mesh = ((Dictionary<string, Mesh>)typeof(SmolderLolVfx).GetField("meshes", Hidden).GetValue(null))["tri"];
            Assert.Equal(new Vector3(0.4f, 0f, 0f), mesh.vertices[0]);
            Assert.Equal(new[] { 0, 2, 1 }, mesh.triangles);
            Assert.Equal(23, ContentCatalogs.effects.Count);
            Assert.Contains(ContentCatalogs.effects, effect => effect.name == "Smolder_Base_W_GroundTouch_EffectPrefab");
            Assert.Equal("Smolder_Base_Q_Mis_Lvl3_GhostPrefab", ContentCatalogs.projectiles.Single(p => p.name == "SmolderPrimaryProjectile2")
                .GetComponent<ProjectileController>().ghostPrefab.name);

            Quaternion turn = Quaternion.Euler(0f, 90f, 0f);
            // A scale of 2 is expected to land on the spawned transform's localScale.
            SmolderLolVfx.Play("Q_tar", new Vector3(1f, 2f, 3f), turn, 2f);
            // An unknown name must spawn nothing: the Single below fails if a second
            // EffectComponent exists.
            SmolderLolVfx.Play("No_Such_Effect", Vector3.zero, Quaternion.identity);
            EffectComponent spawned = Engine.Live<EffectComponent>().Single();
            Assert.Equal(new Vector3(1f, 2f, 3f), spawned.transform.position);
            Assert.Equal(turn, spawned.transform.rotation);
            Assert.Equal(2f, spawned.transform.localScale.x);
            Assert.Equal("Q_hit", spawned.GetComponent<SmolderSoundOnSpawn>().Cue);
            // Stepping 0.05 s past the DestroyOnTimer duration lets the timer fire. Assert.False
            // then relies on Unity's bool conversion reporting a destroyed object as false.
            Arena.Step(spawned.GetComponent<DestroyOnTimer>().duration + 0.05f);
            Assert.False(spawned);

            SmolderLolVfx.Play("W_AoE", new Vector3(0f, 3f, 0f), Quaternion.identity);
            Arena.Step(0.02f);
            // The ground box in Game is 1 high and centred at y = -0.5, so its top is y = 0. An
            // effect played at y = 3 is expected to sit 0.04 above that surface after one 0.02 s
            // step.
            Assert.Equal(0.04f, Engine.Live<SmolderVfxGround>().Single().transform.position.y, 4);
        }

        [Fact]
        public void GhostFollowsItsProjectileAndItsTrailsDetachAndFadeWhenItGoes()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            arena.Enemy(new Vector3(0f, 1f, 12f));
            // Lets the tracker pick up the enemy 12 units ahead before the primary fires.
            Arena.Step(0.1f);
            Arena.Press(player.inputBank.skill1);
            Arena.Step(0.3f);
            ProjectileController projectile = Engine.Live<ProjectileController>().Single();
            Assert.Equal(projectile.transform.position, projectile.ghost.transform.position);
            Assert.Equal("Q_launch", projectile.ghost.GetComponent<SmolderSoundOnSpawn>().Cue);
            TrailRenderer trail = projectile.ghost.GetComponentInChildren<TrailRenderer>();
            // After 0.3 s more the projectile has ended, but its trail must outlive it:
            // unparented, no longer emitting, and removed only once its own trail time has run
            // out.
            Arena.Step(0.3f);
            Assert.False(projectile);
            Assert.True(trail);
            Assert.Null(trail.transform.parent);
            Assert.False(trail.emitting);
            Arena.Step(trail.time + 0.15f);
            Assert.False(trail);
        }

        [Fact]
        public void FlipbooksStepThroughTheDrawnFrames()
        {
            // Expected frames for (time, duration, frame count): 0.55 s of a 1 s cycle in 4 frames
            // is frame 2, negative time gives 0, a frame count of 0 gives 0, and (1.9, 0.5, 4)
            // gives 3.
            Assert.Equal(new[] { 2, 0, 0, 3 }, new[] { (0.55f, 1f, 4), (-1f, 1f, 4), (0.5f, 1f, 0), (1.9f, 0.5f, 4) }
                .Select(c => SmolderVfxMath.Frame(c.Item1, c.Item2, c.Item3)));
            var sheet = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            // Red marks go into three pixels of a 4x4 sheet cut into a 2x2 grid. VisibleFrames is
            // expected to report 2 for this pattern, and 1 for an untouched sheet, so it never
            // reports zero frames.
            foreach (var (x, y) in new[] { (0, 3), (3, 2), (3, 0) }) sheet.SetPixel(x, y, Color.red);
            MethodInfo visible = typeof(SmolderLolVfx).GetMethod("VisibleFrames", Hidden);
            Assert.Equal(2, visible.Invoke(null, new object[] { sheet, 2, 2 }));
            Assert.Equal(1, visible.Invoke(null, new object[] { new Texture2D(4, 4, TextureFormat.RGBA32, false), 2, 2 }));
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            arena.Enemy(new Vector3(0f, 1f, 40f));
            // The special comes first and runs for 1 s before the primary, so the trail flipbooks
            // checked below exist when the samples start.
            Arena.Press(player.inputBank.skill4);
            Arena.Step(1f);
            Arena.Press(player.inputBank.skill1);
            Arena.Step(0.26f);
            var seen = Engine.Live<SmolderTrailFlipbook>().ToDictionary(flipbook => flipbook, flipbook => new HashSet<Vector4>());
            // The first sample is taken before any step, then 40 steps of 0.02 s (0.8 s) follow.
            // Each flipbook gathers the distinct _MainTex_ST values read from its renderer's
            // property block.
            for (int i = 0; i < 40; i++, Engine.Step(0.02f))
                foreach (var (flipbook, offsets) in seen) { var block = new MaterialPropertyBlock(); flipbook.GetComponent<Renderer>().GetPropertyBlock(block); offsets.Add(block.GetVector("_MainTex_ST")); }
            // Exactly six flipbooks must be live, and each must have shown four different offsets.
            Assert.Equal(Enumerable.Repeat(4, 6), seen.Values.Select(offsets => offsets.Count));
        }

        [Fact]
        public void FireballCoresRollAndSquashAndTheWaveRipples()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            Arena.Step(0.1f);
            Arena.Press(player.inputBank.skill2);
            Arena.Step(0.3f);
            // The three core children are found by name under the secondary's ghost, and their
            // starting rotations are kept for comparison.
            Transform ghost = Engine.Live<SmolderProjectile>().Single().GetComponent<ProjectileController>().ghost.transform;
            Transform[] cores = new[] { "Bubble_Interior1", "Bubble_Interior", "Bubble_SpawnNoisePan" }.Select(ghost.Find).ToArray();
            Quaternion[] start = cores.Select(core => core.rotation).ToArray();
            bool squashed = false;
            for (int i = 0; i < 50; i++)
            {
                Engine.Step(0.02f);
                // Records whether, at any one step, all three cores are squashed together: y below
                // 0.95 and x above 1.02.
                squashed |= cores.All(core => core.localScale.y < 0.95f && core.localScale.x > 1.02f);
            }
            Assert.True(squashed);
            // Over the 1 s run, each core must also have turned more than 10 degrees from where it
            // started.
            Assert.All(cores.Zip(start), pair => Assert.True(Quaternion.Angle(pair.Second, pair.First.rotation) > 10f));

            Arena.Press(player.inputBank.skill4);
            Arena.Step(1f);
            SmolderBreathSurfaceMotion surface = Engine.Live<SmolderBreathSurfaceMotion>().First();
            // Mesh.vertices returns a copy, so rest keeps the shape read before the step. It is
            // then compared with the per-object mesh, where at least one vertex must have moved
            // more than 0.01.
            Vector3[] rest = surface.GetComponent<MeshFilter>().sharedMesh.vertices;
            Arena.Step(0.1f);
            Assert.Contains(surface.GetComponent<MeshFilter>().mesh.vertices.Zip(rest, (moved, at) => (moved - at).magnitude), d => d > 0.01f);
        }

        [Fact]
        public void LibraryWithoutMeshesIsAnError()
        {
            // The library JSON sits beside the built plugin assembly. The test overwrites it and
            // the finally block restores it, so later tests still load the real file.
            string path = Path.Combine(Path.GetDirectoryName(typeof(SmolderPlugin).Assembly.Location), "Assets", "Smolder", "Vfx", "smolder_vfx.json");
            string saved = File.ReadAllText(path);
            try
            {
                File.WriteAllText(path, "{\"effects\":[]}");
                // A library with an effects list but no meshes must make Load throw
                // InvalidDataException.
                Assert.Throws<InvalidDataException>(SmolderLolVfx.Load);
            }
            finally { File.WriteAllText(path, saved); }
        }

        [Fact]
        public void IndicatorMarksTheLocalPlayersTargetHoldsTheLockAndHides()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            // A second, non-local player with its own enemy 10 units ahead: only the local
            // player's tracker may show an indicator.
            CharacterBody remote = arena.Player(new Vector3(20f, 1f, 0f), local: false);
            // The 1000 health keeps this enemy alive through the primary cast below, so the lock
            // stays on a live target.
            CharacterBody enemy = arena.Enemy(new Vector3(0f, 1f, 10f), 1000f);
            arena.Enemy(new Vector3(20f, 1f, 10f));
            Arena.Step(0.1f);
            FieldInfo field = typeof(SmolderTargetTracker).GetField("indicator", Hidden);
            SmolderTargetTracker tracker = player.GetComponent<SmolderTargetTracker>();
            var indicator = (Indicator)field.GetValue(tracker);
            Assert.True(indicator.active);
            Assert.Equal(enemy.mainHurtBox.transform, indicator.targetTransform);
            // The remote tracker's indicator may be null or inactive; the ?. and ?? accept either
            // case.
            Assert.False(((Indicator)field.GetValue(remote.GetComponent<SmolderTargetTracker>()))?.active ?? false);

            Arena.Press(player.inputBank.skill1);
            // Aiming away during the cast: 0.1 s in, the indicator still marks the enemy, so the
            // lock holds while casting.
            player.inputBank.aimDirection = Vector3.back;
            Arena.Step(0.1f);
            Assert.True(indicator.active);
            Assert.Equal(enemy.mainHurtBox.transform, indicator.targetTransform);
            Arena.Step(0.3f);
            // After the cast has run longer, facing away hides the indicator, and aiming back
            // forward shows it again.
            Assert.False(indicator.active);
            player.inputBank.aimDirection = Vector3.forward;
            Arena.Step(0.1f);
            Assert.True(indicator.active);
            tracker.enabled = false;
            // Disabling the tracker must hide the indicator at once, with no step in between.
            Assert.False(indicator.active);
        }
    }
}
