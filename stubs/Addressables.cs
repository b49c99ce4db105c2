// Stand-in for the game's asset store (Addressables and the game's template prefabs): Commando's body,
// display and AI master, the Mage's firebolt projectile, two shaders and the tracking indicator, each a
// dormant prefab with the components the mod reads.
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        public T Result { get; internal set; }
        /// <summary>
        /// Returns the stored result at once, whereas the real handle blocks here until an
        /// asynchronous load finishes.
        /// </summary>
        public T WaitForCompletion() => Result;
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        /// <summary>
        /// Keys are looked up as strings in a table built in code. A non-string key, an unknown
        /// path or a wrong type gives a handle whose Result is null, with no error. Addressables
        /// instead reports an invalid-key error for a key it does not know.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            Templates.Ensure();
            return new AsyncOperationHandle<T> { Result = Templates.assets.TryGetValue(key as string ?? "", out Object asset) ? asset as T : null };
        }
    }
}

namespace RoR2
{
    internal static class Templates
    {
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        internal static void Ensure()
        {
            // The table is built once, on first load. Each entry is a bare object made in code
            // with only the components listed, not the game's asset.
            if (assets.Count > 0) return;
            GameObject body = CommandoBody();
            assets["RoR2/Base/Commando/CommandoBody.prefab"] = body;
            assets["RoR2/Base/Commando/CommandoDisplay.prefab"] = CommandoDisplay();
            GameObject master = Prefab("CommandoMonsterMaster");
            master.AddComponent<CharacterMaster>().bodyPrefab = body;
            assets["RoR2/Base/Commando/CommandoMonsterMaster.prefab"] = master;
            assets["RoR2/Base/Mage/MageFireboltBasic.prefab"] = Firebolt();
            assets["RoR2/Base/Shaders/HGStandard.shader"] = new Shader { name = "Hopoo Games/Deferred/Standard" };
            assets["RoR2/Base/Shaders/HGCloudRemap.shader"] = new Shader { name = "Hopoo Games/FX/Cloud Remap" };
            LegacyResourcesAPI.resources["Prefabs/HuntressTrackingIndicator"] = Prefab("HuntressTrackingIndicator");
        }

        static GameObject Prefab(string name) => new GameObject(name) { prefab = true };

        static GameObject Child(GameObject parent, string name, Vector3 position)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = position;
            return child;
        }

        static GameObject CommandoBody()
        {
            GameObject root = Prefab("CommandoBody");
            CharacterBody body = root.AddComponent<CharacterBody>();
            root.AddComponent<HealthComponent>();
            root.AddComponent<TeamComponent>();
            root.AddComponent<InputBankTest>();
            root.AddComponent<InputLatch>();
            root.AddComponent<KinematicCharacterMotor>();
            root.AddComponent<CharacterMotor>();
            CharacterDirection direction = root.AddComponent<CharacterDirection>();
            ModelLocator locator = root.AddComponent<ModelLocator>();
            SkillLocator skills = root.AddComponent<SkillLocator>();
            skills.primary = Skill(root, "FirePistol");
            skills.secondary = Skill(root, "FireFMJ");
            skills.utility = Skill(root, "Roll");
            skills.special = Skill(root, "Barrage");
            EntityStateMachine bodyMachine = root.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            EntityStateMachine weapon = root.AddComponent<EntityStateMachine>();
            weapon.customName = "Weapon";
            weapon.initialStateType = weapon.mainStateType = new SerializableEntityStateType(typeof(Idle));

            GameObject modelBase = Child(root, "ModelBase", Vector3.zero);
            GameObject model = Child(modelBase, "mdlCommandoDualies", Vector3.down);
            direction.targetTransform = modelBase.transform;
            locator.modelTransform = model.transform;
            CharacterModel characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            model.AddComponent<Animator>();
            ChildLocator children = model.AddComponent<ChildLocator>();
            foreach (var (slot, height) in new[] { ("Head", 1.8f), ("Chest", 1.4f), ("Pelvis", 0.9f), ("HandL", 1.1f), ("HandR", 1.1f), ("ThighL", 0.8f) })
                children.AddChild(slot, Child(model, slot, Vector3.up * height).transform);
            SkinnedMeshRenderer mesh = Child(model, "CommandoMesh", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            mesh.sharedMesh = new Mesh { name = "meshCommando", vertices = new[] { Vector3.zero, Vector3.up, Vector3.right }, triangles = new[] { 0, 1, 2 } };
            characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = mesh } };
            model.AddComponent<ModelSkinController>();
            characterModel.itemDisplayRuleSet = ItemRules();

            GameObject hurtBoxObject = Child(model, "HurtBox", Vector3.up);
            hurtBoxObject.layer = LayerIndex.entityPrecise.intVal;
            SphereCollider sphere = hurtBoxObject.AddComponent<SphereCollider>();
            sphere.radius = 0.6f;
            sphere.isTrigger = true;
            HurtBox hurtBox = hurtBoxObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = root.GetComponent<HealthComponent>();
            body.mainHurtBox = hurtBox;
            body.coreTransform = root.transform;
            return root;
        }

        static GenericSkill Skill(GameObject root, string name)
        {
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillName = name;
            def.activationState = new SerializableEntityStateType(typeof(Idle));
            def.activationStateMachineName = "Weapon";
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
            GenericSkill skill = root.AddComponent<GenericSkill>();
            skill._skillFamily = family;
            return skill;
        }

        static ItemDisplayRuleSet ItemRules()
        {
            ItemDisplayRuleSet rules = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            rules.name = "idrsCommando";
            var groups = new List<ItemDisplayRuleSet.KeyAssetRuleGroup>();
            foreach (var (item, slot) in new[] { ("Hoof", "CalfL"), ("Syringe", "Chest"), ("Behemoth", "GunR"), ("Mask", "Head"), ("Feather", "LeftJet"), ("Wings", "RightJet") })
            {
                ScriptableObject key = ScriptableObject.CreateInstance<BuffDef>();
                key.name = item;
                groups.Add(new ItemDisplayRuleSet.KeyAssetRuleGroup
                {
                    keyAsset = key,
                    displayRuleGroup = new DisplayRuleGroup { rules = new[] {
                        new ItemDisplayRule { ruleType = ItemDisplayRuleType.ParentedPrefab, childName = slot, followerPrefab = Prefab("Display" + item), localScale = Vector3.one },
                        new ItemDisplayRule { ruleType = ItemDisplayRuleType.LimbMask } } }
                });
            }
            rules.keyAssetRuleGroups = groups.ToArray();
            return rules;
        }

        static GameObject CommandoDisplay()
        {
            GameObject root = Prefab("CommandoDisplay");
            GameObject model = Child(root, "mdlCommandoDualies", Vector3.zero);
            model.AddComponent<CharacterModel>();
            model.AddComponent<Animator>().fireEvents = true;
            model.AddComponent<AnimationEvents>();
            model.AddComponent<PlaySoundOnEvent>();
            model.AddComponent<ChildLocator>();
            Child(model, "CommandoMesh", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            return root;
        }

        static GameObject Firebolt()
        {
            GameObject ghost = Prefab("MageFireboltGhost");
            ghost.AddComponent<ProjectileGhostController>();
            GameObject root = Prefab("MageFireboltBasic");
            root.layer = LayerIndex.projectile.intVal;
            root.AddComponent<ProjectileController>().ghostPrefab = ghost;
            root.AddComponent<Rigidbody>();
            root.AddComponent<SphereCollider>().radius = 0.3f;
            root.AddComponent<ProjectileSimple>();
            root.AddComponent<ProjectileImpactExplosion>();
            root.AddComponent<ProjectileSingleTargetImpact>();
            return root;
        }
    }
}
