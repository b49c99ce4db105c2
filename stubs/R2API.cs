// Stand-in for the game's modding API (R2API) and the catalogs it fills (RoR2): content added by mods,
// dormant prefab clones, language tokens and reserved damage types.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    /// <summary>What the game's catalogs hold once content is added.</summary>
    public static class ContentCatalogs
    {
        public static readonly List<GameObject> bodies = new List<GameObject>(), masters = new List<GameObject>(),
            effects = new List<GameObject>(), projectiles = new List<GameObject>();
        public static readonly List<SurvivorDef> survivors = new List<SurvivorDef>();
        public static readonly List<SkillDef> skills = new List<SkillDef>();
        public static readonly List<SkillFamily> skillFamilies = new List<SkillFamily>();
        public static readonly HashSet<Type> entityStates = new HashSet<Type>();
    }

    public static class BodyCatalog
    {
        public static BodyIndex FindBodyIndex(string bodyName) =>
            (BodyIndex)ContentCatalogs.bodies.FindIndex(body => body.name == bodyName);
        public static GameObject FindBodyPrefab(string bodyName) => ContentCatalogs.bodies.FirstOrDefault(body => body.name == bodyName);
    }

    public static class SurvivorCatalog
    {
        public static SurvivorDef FindSurvivorDef(string cachedName) => ContentCatalogs.survivors.FirstOrDefault(s => s.cachedName == cachedName);
    }
}

namespace R2API
{
    public static class ContentAddition
    {
        public static bool AddBody(GameObject bodyPrefab)
        {
            if (ContentCatalogs.bodies.Contains(bodyPrefab)) return false;
            // The body index is set as soon as the body is added. The game itself assigns body
            // indices when its body catalog is built.
            bodyPrefab.GetComponent<CharacterBody>().bodyIndex = (BodyIndex)ContentCatalogs.bodies.Count;
            ContentCatalogs.bodies.Add(bodyPrefab);
            return true;
        }
        public static bool AddMaster(GameObject masterPrefab) => Add(ContentCatalogs.masters, masterPrefab);
        public static bool AddEffect(GameObject effectPrefab) => Add(ContentCatalogs.effects, effectPrefab);
        public static bool AddProjectile(GameObject projectilePrefab) => Add(ContentCatalogs.projectiles, projectilePrefab);
        public static bool AddSurvivorDef(SurvivorDef survivorDef) => Add(ContentCatalogs.survivors, survivorDef);
        public static bool AddSkillDef(SkillDef skillDef) => Add(ContentCatalogs.skills, skillDef);
        public static bool AddSkillFamily(SkillFamily skillFamily) => Add(ContentCatalogs.skillFamilies, skillFamily);
        public static bool AddBuffDef(BuffDef buffDef)
        {
            if (buffDef.buffIndex != BuffIndex.None) return false;
            BuffCatalog.Register(buffDef);
            return true;
        }
        public static SerializableEntityStateType AddEntityState(Type entityStateType, out bool wasAdded)
        {
            wasAdded = typeof(EntityState).IsAssignableFrom(entityStateType) && ContentCatalogs.entityStates.Add(entityStateType);
            return new SerializableEntityStateType(entityStateType);
        }
        static bool Add<T>(List<T> catalog, T item)
        {
            if (item == null || catalog.Contains(item)) return false;
            catalog.Add(item);
            return true;
        }
    }

    /// <summary>
    /// registerNetwork is ignored here. R2API registers the clone as a networked prefab when it is
    /// true.
    /// </summary>
    public static class PrefabAPI
    {
        /// <summary>Clones an object into a dormant prefab that runs nothing until it is instantiated.</summary>
        public static GameObject InstantiateClone(GameObject original, string newName, bool registerNetwork = true) =>
            Cloner.CloneObject(original, null, true, newName);
    }

    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.strings[key] = value;
    }

    public static class DamageAPI
    {
        public enum ModdedDamageType { }
        static int reserved;

        public static ModdedDamageType ReserveDamageType()
        {
            if (reserved >= 64) throw new InvalidOperationException("No damage type left to reserve.");
            return (ModdedDamageType)reserved++;
        }
        public static void AddModdedDamageType(DamageInfo damageInfo, ModdedDamageType type) => AddModdedDamageType(ref damageInfo.damageType, type);
        public static void AddModdedDamageType(ref DamageTypeCombo combo, ModdedDamageType type) => combo.modded |= 1UL << (int)type;
    }
}
