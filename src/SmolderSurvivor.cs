/*
 * Builds and registers the Smolder survivor by cloning the game's Commando assets. The networked
 * body clone gets new stats, a model, a target tracker and a main state. Register also creates two
 * stacking buffs, a lobby display clone stripped of its inherited animation events and sounds, a
 * SurvivorDef, and a monster master pointing at the body. Each skill slot gets a one-variant
 * SkillFamily, written into its GenericSkill through reflection. Register throws if the Commando
 * body or display can't be loaded, and it uses SmolderIcons and SmolderBalance values.
 */
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using System;
using EntityStates;
using KinematicCharacterController;
using System.Reflection;

namespace Solvavan.Smolder
{
    internal static class SmolderSurvivor
    {
        /// <summary>
        /// Set by Register; the SurvivorDef and the cloned master both point at it.
        /// </summary>
        internal static GameObject Body;

        internal static void Register()
        {
            GameObject clonedBody = Addressables.LoadAssetAsync<GameObject>(
                "RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion();
            // A missing body or display aborts registration with an exception; a missing master
            // only skips the AI clone.
            if (clonedBody == null) throw new Exception("CommandoBody missing from the game.");

            // Passing true registers the clone for networking; the lobby display below passes
            // false.
            Body = PrefabAPI.InstantiateClone(clonedBody, "SmolderBody", true);
            Body.name = "SmolderBody";
            Body.AddComponent<SmolderTargetTracker>();
            // Only the machine named Body gets SmolderMain as its main state; other machines keep
            // the inherited one.
            foreach (EntityStateMachine machine in Body.GetComponents<EntityStateMachine>())
                if (machine.customName == "Body") machine.mainStateType = new SerializableEntityStateType(typeof(SmolderMain));

            CharacterBody body = Body.GetComponent<CharacterBody>();
            body.baseNameToken = "SOLVAVAN_SMOLDER_NAME";
            body.subtitleNameToken = "SOLVAVAN_SMOLDER_SUBTITLE";
            body.portraitIcon = SmolderIcons.Portrait.texture;
            body.bodyColor = new Color(0.93f, 0.34f, 0.34f);
            // Per-level values add to the base: at level 3, max health is 90 + 2 × 27 = 144.
            body.baseMaxHealth = 90; body.levelMaxHealth = 27;
            body.baseRegen = 1.5f; body.levelRegen = 0.3f;
            body.baseDamage = 12; body.levelDamage = 2.4f;
            body.baseMoveSpeed = 7.2f;
            body.baseArmor = 0;
            body.baseJumpCount = 1;
            body.baseAttackSpeed = 1f;
            body.bodyFlags |= RoR2.CharacterBody.BodyFlags.IgnoreFallDamage;

            SmolderModel.Install(Body.GetComponent<ModelLocator>().modelTransform.gameObject);
            SetupPassive(Body.GetComponent<SkillLocator>());
            SetupSkills(Body.GetComponent<SkillLocator>());
            // The buffs are stored on SmolderPlugin for use elsewhere: Practice is a visible
            // stacking buff with the passive icon, and Scorch is a stacking debuff that reuses the
            // primary icon.
            SmolderPlugin.PracticeBuff = ScriptableObject.CreateInstance<BuffDef>();
            SmolderPlugin.PracticeBuff.name = "SolvavanSmolderPractice";
            SmolderPlugin.PracticeBuff.canStack = true;
            SmolderPlugin.PracticeBuff.isDebuff = false;
            SmolderPlugin.PracticeBuff.isHidden = false;
            SmolderPlugin.PracticeBuff.buffColor = new Color(0.9f, 0.45f, 0.14f);
            SmolderPlugin.PracticeBuff.iconSprite = SmolderIcons.Passive;
            ContentAddition.AddBuffDef(SmolderPlugin.PracticeBuff);
            SmolderPlugin.ScorchBuff = ScriptableObject.CreateInstance<BuffDef>();
            SmolderPlugin.ScorchBuff.name = "SolvavanSmolderScorch";
            SmolderPlugin.ScorchBuff.canStack = true;
            SmolderPlugin.ScorchBuff.isDebuff = true;
            SmolderPlugin.ScorchBuff.buffColor = new Color(1f, 0.3f, 0.05f);
            SmolderPlugin.ScorchBuff.iconSprite = SmolderIcons.Primary;
            ContentAddition.AddBuffDef(SmolderPlugin.ScorchBuff);
            // The body is added after all the edits above, so the registered prefab carries them.
            ContentAddition.AddBody(Body);

            GameObject commandoDisplay = Addressables.LoadAssetAsync<GameObject>(
                "RoR2/Base/Commando/CommandoDisplay.prefab").WaitForCompletion();
            if (commandoDisplay == null) throw new Exception("CommandoDisplay missing from the game.");
            GameObject display = PrefabAPI.InstantiateClone(commandoDisplay, "SmolderDisplay", false);
            CharacterModel currentModel = display.GetComponentInChildren<CharacterModel>(true);
            if (currentModel != null) SmolderModel.Install(currentModel.gameObject);
            // With animator events off and the inherited event and sound components destroyed,
            // Commando's lobby reactions can't fire; SmolderSelectionSound is added in their
            // place.
            foreach (Animator animator in display.GetComponentsInChildren<Animator>(true))
                animator.fireEvents = false;
            foreach (AnimationEvents inheritedEvents in display.GetComponentsInChildren<AnimationEvents>(true))
                UnityEngine.Object.DestroyImmediate(inheritedEvents);
            foreach (PlaySoundOnEvent inheritedSound in display.GetComponentsInChildren<PlaySoundOnEvent>(true))
                UnityEngine.Object.DestroyImmediate(inheritedSound);
            display.AddComponent<SmolderSelectionSound>();

            SurvivorDef def = ScriptableObject.CreateInstance<SurvivorDef>();
            def.cachedName = "Smolder";
            def.displayNameToken = "SOLVAVAN_SMOLDER_NAME";
            def.descriptionToken = "SOLVAVAN_SMOLDER_DESC";
            def.outroFlavorToken = "SOLVAVAN_SMOLDER_OUTRO";
            def.mainEndingEscapeFailureFlavorToken = "SOLVAVAN_SMOLDER_FAIL";
            def.bodyPrefab = Body;
            def.displayPrefab = display;
            def.primaryColor = new Color(0.91f, 0.34f, 0.25f);
            def.desiredSortPosition = 22.5f;
            ContentAddition.AddSurvivorDef(def);

            GameObject commandoMonsterMaster = Addressables.LoadAssetAsync<GameObject>(
                "RoR2/Base/Commando/CommandoMonsterMaster.prefab").WaitForCompletion();
            // The AI master is optional, so a failed load skips it instead of throwing.
            if (commandoMonsterMaster != null)
            {
                GameObject masterClone = PrefabAPI.InstantiateClone(commandoMonsterMaster, "SmolderMonsterMaster", true);
                masterClone.GetComponent<CharacterMaster>().bodyPrefab = Body;
                ContentAddition.AddMaster(masterClone);
            }
        }

        static void SetupPassive(SkillLocator locator)
        {
            locator.passiveSkill.enabled = true;
            locator.passiveSkill.skillNameToken = "SOLVAVAN_SMOLDER_PASSIVE";
            locator.passiveSkill.skillDescriptionToken = "SOLVAVAN_SMOLDER_PASSIVE_DESC";
            locator.passiveSkill.keywordToken = "";
            locator.passiveSkill.icon = SmolderIcons.Passive;
        }

        static void SetupSkills(SkillLocator locator)
        {
            // Each state type is registered with the content system so the skill defs can refer to
            // them.
            ContentAddition.AddEntityState(typeof(SmolderMain), out _);
            ContentAddition.AddEntityState(typeof(SmolderFireBreath), out _);
            ContentAddition.AddEntityState(typeof(SmolderSneeze), out _);
            ContentAddition.AddEntityState(typeof(SmolderFly), out _);
            ContentAddition.AddEntityState(typeof(SmolderMama), out _);

            // The utility runs on the Body machine because it takes over movement; the other three
            // run on Weapon.
            SetupSlot(locator.primary, "SmolderPrimary", "SOLVAVAN_SMOLDER_PRIMARY", "SOLVAVAN_SMOLDER_PRIMARY_DESC",
                typeof(SmolderFireBreath), SmolderIcons.Primary, SmolderBalance.PrimaryCooldown, "Weapon", true);
            SetupSlot(locator.secondary, "SmolderSecondary", "SOLVAVAN_SMOLDER_SECONDARY", "SOLVAVAN_SMOLDER_SECONDARY_DESC",
                typeof(SmolderSneeze), SmolderIcons.Secondary, SmolderBalance.SneezeCooldown, "Weapon", true);
            SetupSlot(locator.utility, "SmolderUtility", "SOLVAVAN_SMOLDER_UTILITY", "SOLVAVAN_SMOLDER_UTILITY_DESC",
                typeof(SmolderFly), SmolderIcons.Utility, SmolderBalance.FlightCooldown, "Body", true);
            SetupSlot(locator.special, "SmolderSpecial", "SOLVAVAN_SMOLDER_SPECIAL", "SOLVAVAN_SMOLDER_SPECIAL_DESC",
                typeof(SmolderMama), SmolderIcons.Special, SmolderBalance.MamaCooldown, "Weapon", true);
        }

        static void SetupSlot(GenericSkill slot, string uniqueName, string nameToken, string descToken,
            System.Type state, Sprite icon, float cooldown, string machine, bool mustPress)
        {
            // Only the primary uses SmolderQSkillDef; every other slot gets a plain SkillDef.
            SkillDef def = state == typeof(SmolderFireBreath)
                ? ScriptableObject.CreateInstance<SmolderQSkillDef>()
                : ScriptableObject.CreateInstance<SkillDef>();
            def.name = uniqueName + "Def";
            def.skillName = uniqueName;
            def.skillNameToken = nameToken;
            def.skillDescriptionToken = descToken;
            def.icon = icon;
            def.activationState = new SerializableEntityStateType(state);
            def.activationStateMachineName = machine;
            def.interruptPriority = InterruptPriority.Skill;
            // One charge, regained one at a time and spent one per cast, so each slot can be used
            // once per recharge interval.
            def.baseMaxStock = 1;
            def.baseRechargeInterval = cooldown;
            def.attackSpeedBuffsRestockSpeed = state == typeof(SmolderFireBreath);
            def.attackSpeedBuffsRestockSpeed_Multiplier = 0.0f;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            // Q's cooldown starts after its animation; E's starts when flight ends.
            def.beginSkillCooldownOnSkillEnd = state == typeof(SmolderFly) || state == typeof(SmolderFireBreath);
            // The slot starts with full stock as soon as the skill is assigned.
            def.fullRestockOnAssign = true;
            def.cancelSprintingOnActivation = false;
            def.canceledFromSprinting = false;
            def.isCombatSkill = true;
            def.mustKeyPress = mustPress;
            ContentAddition.AddSkillDef(def);

            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = uniqueName + "Family";
            family.variants = new SkillFamily.Variant[]
            {
                new SkillFamily.Variant
                {
                    skillDef = def,
                    viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null)
                }
            };
            // GenericSkill's family field isn't public, so reflection writes it; if the field is
            // absent, registration throws instead of leaving the slot empty.
            FieldInfo familyField = typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (familyField == null) throw new MissingFieldException("RoR2.Skills.GenericSkill", "_skillFamily");
            familyField.SetValue(slot, family);
            ContentAddition.AddSkillFamily(family);
        }
    }
}
