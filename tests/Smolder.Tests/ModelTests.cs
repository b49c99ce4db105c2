/*
 * Tests for the character model. They cover how the scaled rig replaces the stock mesh, how poses
 * are chosen while running and casting, rejection of bad rig files, skin swaps, item display
 * anchors on mapped bones, and the character-select voice. Small rigs are written with RigFile
 * from the three names in Bones. Two tests change files beside the plugin assembly and restore or
 * delete them in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.SurvivorMannequins;
using UnityEngine;
using Xunit;

namespace Solvavan.Smolder.Tests
{
    [Collection("Game")]
    public class ModelTests
    {
        /// <summary>
        /// Contains no L_Knee, so a rig built from these names lacks the bone the item display
        /// install asks for.
        /// </summary>
        static readonly string[] Bones = { "Root", "Pelvis", "L_Hip" };

        static Transform Model(CharacterBody body) => body.GetComponent<ModelLocator>().modelTransform;

        [Fact]
        public void SpawnedBodyHidesTheStockRendererAndCarriesTheScaledRig()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            Arena.Step(0.1f);
            Transform model = Model(player);
            Renderer stock = model.Find("CommandoMesh").GetComponent<Renderer>();
            Assert.False(stock.enabled);
            Assert.True(stock.forceRenderingOff);
            Transform visual = model.Find("Smolder_Official_Animated");
            // The visual's height scale is expected to be 2.15 / 2 = 1.075.
            Assert.Equal(2.15f / 2f, visual.localScale.y, 4);
            Assert.Equal(Vector3.zero, visual.localPosition);
            SkinnedMeshRenderer renderer = visual.GetComponentInChildren<SkinnedMeshRenderer>();
            Assert.Equal(22, renderer.bones.Length);
            Assert.All(renderer.bones, bone => Assert.True(bone.IsChildOf(visual)));
            // Bone 6 must hang under bone 5, so the rig's hierarchy is rebuilt and not flattened.
            Assert.Equal(renderer.bones[5], renderer.bones[6].parent);
            SmolderAnimation animation = SmolderModelAccess.AnimationFor(player);
            Assert.Equal(visual, animation.transform);
            Assert.True(animation.TryMouthPosition(out Vector3 mouth));
            // The casting position must come from the animation's mouth point.
            Assert.Equal(mouth, SmolderCombat.CastingPosition(player));

            string orientation = Path.Combine(Path.GetDirectoryName(typeof(SmolderPlugin).Assembly.Location), "Assets", "Smolder", "orientation.txt");
            // An orientation file beside the assembly sets a 90 degree yaw for models installed
            // while it exists; it is deleted afterwards.
            File.WriteAllText(orientation, "90");
            try
            {
                GameObject copy = arena.Track(UnityEngine.Object.Instantiate(model.gameObject));
                SmolderModel.Install(copy);
                // The copy already carries the visual it was cloned with, so Last picks the one
                // Install just added.
                Transform added = copy.transform.Cast<Transform>().Last(child => child.name == "Smolder_Official_Animated");
                Assert.Equal(90f, added.localRotation.eulerAngles.y, 2);
            }
            finally { File.Delete(orientation); }
        }

        [Fact]
        public void BonesTakeTheRunPoseWhenRunningAndThePrimaryPoseWhenCasting()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            arena.Enemy(new Vector3(0f, 1f, 30f), 1000f);
            SmolderRig rig = SmolderRig.Load(RigFile.Write(Bones));
            var holder = new GameObject("TestRig");
            holder.transform.SetParent(Model(player), false);
            SkinnedMeshRenderer renderer = rig.Instantiate(holder.transform, null);
            // Index 2 is L_Hip in Bones. Each pose check expects its x to be the negated value
            // RigFile wrote for that clip.
            Transform hip = renderer.bones[2];
            Arena.Step(0.5f);
            Assert.Equal(-RigFile.X("idle"), hip.localPosition.x, 3);
            player.inputBank.moveVector = Vector3.forward;
            Arena.Step(1f);
            Assert.Equal(-RigFile.X("run"), hip.localPosition.x, 3);
            // A running body casts with its upper body only: this bone's attack mask is 0.
            Arena.Press(player.inputBank.skill1);
            Arena.Step(0.3f);
            Assert.Equal(-RigFile.X("run"), hip.localPosition.x, 3);
            player.inputBank.moveVector = Vector3.zero;
            // 2.5 s standing still lets the earlier cast and the run pose wear off before the next
            // press.
            Arena.Step(1.5f);
            Arena.Step(1f);
            Arena.Press(player.inputBank.skill1);
            Arena.Step(0.5f);
            Assert.Equal(-RigFile.X("primary"), hip.localPosition.x, 3);
            Arena.Step(1.5f);
            Assert.Equal(-RigFile.X("idle"), hip.localPosition.x, 3);
            // Expected values of the blend helpers. Cycle wraps negative time into one period:
            // -0.25 with period 1 gives 0.75.
            Assert.Equal(0.5f, SmolderAnimationMath.AttackWeight(0.03f, 1f, 0.32f), 4);
            Assert.Equal(0.12f, SmolderAnimationMath.Mask(0.12f, 1f, 0f), 4);
            Assert.Equal(0.75f, SmolderAnimationMath.Cycle(-0.25f, 1f), 4);
        }

        [Fact]
        public void RigLoadRejectsABadFile()
        {
            string good = RigFile.Write(Bones);
            Assert.Equal(3, SmolderRig.Load(good).Bind.Length);
            // A mesh with 65537 vertices keeps index 65536, which needs 32-bit indices because
            // 16-bit ones stop at 65535.
            Assert.Equal(new[] { 0, 65536, 65535 }, SmolderRig.Load(RigFile.Write(Bones, vertices: 65537)).Mesh.triangles);
            byte[] bytes = File.ReadAllBytes(good);
            // Writes the bytes to a fresh file and requires Load to throw InvalidDataException
            // whose message contains the given text.
            void Rejects(byte[] data, string message)
            {
                string path = Path.Combine(Game.Folder, Guid.NewGuid() + ".smr");
                File.WriteAllBytes(path, data);
                Assert.Contains(message, Assert.Throws<InvalidDataException>(() => SmolderRig.Load(path)).Message);
            }
            byte[] magic = (byte[])bytes.Clone();
            // Changing byte 3 of the header must be reported as the wrong format.
            magic[3] = (byte)'1';
            Rejects(magic, "SMR2 model required");
            Rejects(bytes.Concat(new byte[] { 0 }).ToArray(), "Unexpected SMR2 data");
            byte[] clip = (byte[])bytes.Clone();
            // Renames the first "idle" found in the bytes, so the idle clip can no longer be found
            // by name.
            clip[System.Text.Encoding.ASCII.GetString(bytes).IndexOf("idle", StringComparison.Ordinal)] = (byte)'x';
            Rejects(clip, "Missing animation: idle");
            // A rig written with these values as Write's second argument must also fail to load.
            Assert.Throws<InvalidDataException>(() => SmolderRig.Load(RigFile.Write(Bones, new[] { -1, 1, 1 })));
        }

        [Fact]
        public void SkinsSwapTheAnimatedMeshAndMaterial()
        {
            using var arena = new Arena();
            // Spawning with skin 1 must apply the Heavenscale material and that skin's replacement
            // mesh. ApplySkin(0) must then restore both and leave the renderer active.
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f), skin: 1);
            Arena.Step(0.1f);
            ModelSkinController skins = Model(player).GetComponent<ModelSkinController>();
            SkinnedMeshRenderer renderer = Model(player).Find("Smolder_Official_Animated/SmolderOriginalMesh").GetComponent<SkinnedMeshRenderer>();
            Assert.Equal(1, skins.currentSkinIndex);
            Assert.Equal("Smolder_Heavenscale_Opaque", renderer.sharedMaterial.name);
            Mesh heavenscale = skins.skins[1].skinDefParams.meshReplacements[0].mesh;
            Assert.Same(heavenscale, renderer.sharedMesh);
            skins.ApplySkin(0);
            Assert.Equal("Smolder_Official_Opaque", renderer.sharedMaterial.name);
            Assert.Same(skins.skins[0].skinDefParams.meshReplacements[0].mesh, renderer.sharedMesh);
            Assert.NotSame(heavenscale, renderer.sharedMesh);
            Assert.True(renderer.gameObject.activeInHierarchy);
            // Checks pixels of the skin 1 icon: a white corner and two expected green levels.
            Texture2D swatch = skins.skins[1].icon.texture;
            Assert.Equal(Color.white, swatch.GetPixel(0, 0));
            Assert.Equal(0.86f, swatch.GetPixel(5, 20).g, 2);
            Assert.Equal(0.70f, swatch.GetPixel(20, 5).g, 2);
        }

        [Fact]
        public void ItemRulesPointAtAnchorsHungOnTheMappedBones()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            Arena.Step(0.1f);
            CharacterModel model = Model(player).GetComponent<CharacterModel>();
            ChildLocator locator = model.GetComponent<ChildLocator>();
            SkinnedMeshRenderer renderer = Model(player).Find("Smolder_Official_Animated/SmolderOriginalMesh").GetComponent<SkinnedMeshRenderer>();
            Assert.Equal("SmolderAnimatedItemDisplays", model.itemDisplayRuleSet.name);
            // Collects the child names of every parented-prefab rule in the Smolder rule set, in
            // order.
            string[] children = model.itemDisplayRuleSet.keyAssetRuleGroups.SelectMany(g => g.displayRuleGroup.rules)
                .Where(r => r.ruleType == ItemDisplayRuleType.ParentedPrefab).Select(r => r.childName).ToArray();
            Assert.Equal(new[] { "SmolderItem_CalfL", "SmolderItem_Chest", "SmolderItem_GunR", "SmolderItem_Head", "SmolderItem_LeftJet", "SmolderItem_RightJet" }, children);
            foreach (var (slot, bone) in new[] { ("CalfL", "L_Knee"), ("Chest", "Spine3"), ("GunR", "R_Hand"), ("Head", "Head"), ("LeftJet", "Spine2") })
                Assert.Equal(renderer.bones[Array.IndexOf(SmolderModel.RigData.BoneNames, bone)], locator.FindChild("SmolderItem_" + slot).parent);
            Transform left = locator.FindChild("SmolderItem_LeftJet"), right = locator.FindChild("SmolderItem_RightJet");
            Assert.True(left.position.x < right.position.x);
            Assert.Equal(1.15f, locator.FindChild("SmolderItem_Head").lossyScale.y, 3);
            ItemDisplayRuleSet original = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab")
                .WaitForCompletion().GetComponentInChildren<CharacterModel>(true).itemDisplayRuleSet;
            // The stock Commando rule set must still name "Head", so installing Smolder's displays
            // leaves it unchanged.
            Assert.Equal("Head", original.keyAssetRuleGroups[3].displayRuleGroup.rules[0].childName);
            // Unknown slots fall back to Pelvis.
            Assert.Equal("Pelvis", SmolderItemDisplays.BoneFor("Unknown"));

            SmolderRig small = SmolderRig.Load(RigFile.Write(Bones));
            GameObject copy = arena.Track(UnityEngine.Object.Instantiate(UnityEngine.AddressableAssets.Addressables
                .LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion()));
            CharacterModel stock = copy.GetComponentInChildren<CharacterModel>();
            // Installing displays on a rig without a required bone must throw and name that bone.
            var error = Assert.Throws<InvalidOperationException>(() => SmolderItemDisplays.Install(stock, small.Instantiate(stock.transform, null), small));
            Assert.Equal("Missing attachment bone: L_Knee", error.Message);
        }

        [Fact]
        public void CharacterSelectPlaysTheSelectCueOnlyInTheLocalSlotUntilHidden()
        {
            using var arena = new Arena();
            SurvivorDef survivor = SurvivorCatalog.FindSurvivorDef("Smolder");
            // The display prefab must carry no animation event handlers, and its animators must
            // not fire events.
            Assert.Empty(survivor.displayPrefab.GetComponentsInChildren<AnimationEvents>(true));
            Assert.Empty(survivor.displayPrefab.GetComponentsInChildren<PlaySoundOnEvent>(true));
            Assert.All(survivor.displayPrefab.GetComponentsInChildren<Animator>(true), animator => Assert.False(animator.fireEvents));
            FieldInfo voice = typeof(SmolderSelectionSound).GetField("voice", BindingFlags.Instance | BindingFlags.NonPublic);
            var local = arena.Track(new GameObject("LocalSlot")).AddComponent<SurvivorMannequinSlotController>();
            local.networkUser = Game.LocalUser;
            var remote = arena.Track(new GameObject("RemoteSlot")).AddComponent<SurvivorMannequinSlotController>();
            remote.networkUser = arena.Track(new GameObject("RemoteUser")).AddComponent<NetworkUser>();
            GameObject shown = local.ShowSurvivor(survivor);
            GameObject other = remote.ShowSurvivor(survivor);
            // One step lets both slots start their displays. Only the local user's slot may start
            // the select voice; the remote slot's voice stays null.
            Engine.Step(0.02f);
            Assert.NotNull(shown.GetComponentInChildren<SmolderAnimation>());
            var playing = (SmolderPcmMixer.Voice)voice.GetValue(shown.GetComponent<SmolderSelectionSound>());
            Assert.False(playing.Done);
            Assert.Null(voice.GetValue(other.GetComponent<SmolderSelectionSound>()));
            local.gameObject.SetActive(false);
            // Deactivating the slot must finish the voice at once, with no step in between.
            Assert.True(playing.Done);
        }
    }
}
