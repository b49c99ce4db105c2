/*
 * Gives a custom-rigged body working item displays by copying the model's display rule set,
 * creating one anchor object per attachment slot on a matching rig bone, and pointing the copied
 * rules at those anchors. BoneFor maps each stock slot name to a rig bone, and SizeFor picks a
 * scale by body region. Install registers each anchor in the model's ChildLocator, builds the
 * copy's runtime values at once and puts the copy on the model, so item displays follow the
 * animated bones.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace Solvavan.Smolder;

internal static class SmolderItemDisplays
{
    /// <summary>
    /// Unrecognised slots fall back to the pelvis, so every rule gets a bone.
    /// </summary>
    internal static string BoneFor(string slot) => slot switch
    {
        "Head" or "HeadCenter" => "Head",
        "Chest" => "Spine3",
        "Stomach" => "Spine1",
        "Base" or "Pelvis" => "Pelvis",
        // No independent left/right spine bones; both wings ride the spine.
        "LeftJet" => "Spine2",
        "RightJet" => "Spine2",
        "UpperArmL" => "L_Shoulder",
        "UpperArmR" => "R_Shoulder",
        "LowerArmL" => "L_Elbow",
        "LowerArmR" => "R_Elbow",
        "GunL" or "HandL" => "L_Hand",
        "GunR" or "HandR" or "Finger22R" or "Finger42R" => "R_Hand",
        "ThighL" => "L_Hip",
        "ThighR" => "R_Hip",
        "CalfL" => "L_Knee",
        "CalfR" => "R_Knee",
        "FootL" => "L_Foot",
        "FootR" => "R_Foot",
        _ => "Pelvis"
    };

    /// <summary>
    /// The checks run in order, so HeadCenter gets 1.15, UpperArmL gets 0.55 through "Arm", CalfR
    /// gets 0.65, and Chest or unknown slots get 0.8.
    /// </summary>
    private static float SizeFor(string slot)
    {
        if (slot.StartsWith("Head")) return 1.15f;
        if (slot.Contains("Arm") || slot.StartsWith("Hand") ||
            slot.StartsWith("Gun") || slot.StartsWith("Finger")) return 0.55f;
        if (slot.StartsWith("Foot") || slot.StartsWith("Calf") ||
            slot.StartsWith("Thigh")) return 0.65f;
        return 0.8f;
    }

    internal static void Install(
        CharacterModel model,
        SkinnedMeshRenderer renderer,
        SmolderRig rig)
    {
        ChildLocator locator = model.GetComponent<ChildLocator>();
        ItemDisplayRuleSet original = model.itemDisplayRuleSet;
        if (!locator || !original) return;

        // Maps each slot to its anchor. Only the first rule for a slot creates one, and later
        // rules for that slot share it.
        var installed = new Dictionary<string, Transform>();
        // Leave RoR2Assets untouched; only this runtime body receives the copy.
        ItemDisplayRuleSet runtime = UnityEngine.Object.Instantiate(original);
        runtime.name = "SmolderAnimatedItemDisplays";
        var groups = (ItemDisplayRuleSet.KeyAssetRuleGroup[])
            original.keyAssetRuleGroups.Clone();
        foreach (var group in groups)
        {
            if (group.displayRuleGroup.rules == null) continue;
            foreach (ItemDisplayRule rule in group.displayRuleGroup.rules)
            {
                if (rule.ruleType != ItemDisplayRuleType.ParentedPrefab ||
                    string.IsNullOrEmpty(rule.childName) ||
                    installed.ContainsKey(rule.childName)) continue;
                string slot = rule.childName;
                // rig.BoneNames must list bones in the same order as renderer.bones, because the
                // index found here picks the bone transform. Any mapped bone missing from the rig
                // aborts the whole install.
                int bone = Array.IndexOf(rig.BoneNames, BoneFor(slot));
                if (bone < 0) throw new InvalidOperationException(
                    "Missing attachment bone: " + BoneFor(slot));
                Transform parent = renderer.bones[bone];
                Transform stock = locator.FindChild(slot);
                GameObject anchor = new GameObject("SmolderItem_" + slot);
                Transform transform = anchor.transform;
                transform.SetParent(parent, false);
                transform.position = parent.position;
                transform.rotation = stock ? stock.rotation : model.transform.rotation;
                Vector3 parentScale = parent.lossyScale;
                Vector3 modelScale = model.transform.lossyScale;
                float anatomySize = SizeFor(slot);
                // Dividing model scale by the bone's lossy scale cancels the bone's own scaling,
                // so the anchor ends up at model scale times the region size. For example, model
                // scale 1 and bone scale 0.5 give a local scale of 2 × 0.8 = 1.6 for Chest, which
                // is 0.8 in world space.
                transform.localScale = new Vector3(
                    modelScale.x / parentScale.x,
                    modelScale.y / parentScale.y,
                    modelScale.z / parentScale.z) * anatomySize;
                // BoneFor(_) — left/right spine still shares one bone.
                if (slot == "LeftJet" || slot == "RightJet")
                    transform.position += model.transform.TransformVector(new Vector3(
                        slot == "LeftJet" ? -0.18f : 0.18f,
                        0.05f,
                        -0.2f));
                installed.Add(slot, transform);
                // The locator key is the anchor's object name, for example SmolderItem_Head, which
                // is the name the rewritten rules look up.
                locator.AddChild(transform.name, transform);
            }
        }
        // Rules refer to unique anchors; all other display data is unchanged.
        for (int i = 0; i < groups.Length; i++)
        {
            DisplayRuleGroup group = groups[i].displayRuleGroup;
            if (group.rules == null) continue;
            // The rules array is cloned before any edit, so the original asset keeps its child
            // names.
            group.rules = (ItemDisplayRule[])group.rules.Clone();
            for (int r = 0; r < group.rules.Length; r++)
            {
                ItemDisplayRule rule = group.rules[r];
                if (rule.ruleType == ItemDisplayRuleType.ParentedPrefab &&
                    !string.IsNullOrEmpty(rule.childName) &&
                    installed.TryGetValue(rule.childName, out Transform clone))
                    rule.childName = clone.name;
                group.rules[r] = rule;
            }
            groups[i].displayRuleGroup = group;
        }
        runtime.keyAssetRuleGroups = groups;
        var enumerator = runtime.GenerateRuntimeValuesAsync();
        // Draining the enumerator builds the runtime lookup data synchronously, before the set is
        // assigned to the model.
        while (enumerator.MoveNext()) { }
        model.itemDisplayRuleSet = runtime;
        SmolderPlugin.Log.LogInfo("Smolder items: " + installed.Count +
            " animated anchors, " + groups.Length + " item groups.");
    }
}
