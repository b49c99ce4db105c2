/*
 * Creates networked projectile prefabs for each SmolderProjectileKind by cloning a stock firebolt,
 * and fires them from the server. Register strips the clone's own movement and impact components
 * and makes it a kinematic trigger that does no collision impact. It attaches a SmolderProjectile
 * tagged with the kind and a custom ghost, then stores each prefab under the key kind * 10 +
 * variant. Fire builds the same key from the cast, spawns the projectile immediately on the
 * server, and hands the cast, target and ignored health component to its SmolderProjectile.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using RoR2;
using RoR2.Projectile;
using R2API;

namespace Solvavan.Smolder {
internal static class SmolderProjectiles
{
    /// <summary>
    /// Keys are kind * 10 + variant, so kind 2 with variant 1 is key 21. Keys stay distinct only
    /// while variants remain below 10.
    /// </summary>
    private static readonly Dictionary<int, GameObject> prefabs = new Dictionary<int, GameObject>();

    internal static void Register()
    {
        GameObject template = Addressables.LoadAssetAsync<GameObject>(
            "RoR2/Base/Mage/MageFireboltBasic.prefab").WaitForCompletion();
        if (template == null) throw new InvalidOperationException("Network projectile template missing.");
        foreach (SmolderProjectileKind kind in Enum.GetValues(typeof(SmolderProjectileKind))) {
            // Primary has three visual variants. Other projectiles
            // keep the single default ghost.
            int variants = kind == SmolderProjectileKind.Primary ? 3 : 1;
            for (int variant = 0; variant < variants; variant++) {
                GameObject prefab = PrefabAPI.InstantiateClone(template,
                    "Smolder" + kind + "Projectile" + variant, true);
                // The firebolt's stock movement and impact behaviours are removed, leaving
                // SmolderProjectile to decide how the projectile moves and hits.
                UnityEngine.Object.DestroyImmediate(prefab.GetComponent<ProjectileSimple>());
                UnityEngine.Object.DestroyImmediate(prefab.GetComponent<ProjectileImpactExplosion>());
                UnityEngine.Object.DestroyImmediate(prefab.GetComponent<ProjectileSingleTargetImpact>());
                Rigidbody body = prefab.GetComponent<Rigidbody>();
                body.useGravity = false;
                body.isKinematic = true;
                foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true)) collider.isTrigger = true;
                ProjectileController controller = prefab.GetComponent<ProjectileController>();
                // Prediction is off, so clients see only the server-spawned projectile.
                controller.allowPrediction = false;
                // Only MotherWave projectiles are marked so that projectile-deleting effects leave
                // them in place.
                controller.cannotBeDeleted = kind == SmolderProjectileKind.MotherWave;
                controller.doNotPerformImpactOnCollision = true;
                controller.ghostTransformAnchor = null;
                // Primary hits carry a full proc coefficient, and every other kind carries half.
                controller.procCoefficient = kind == SmolderProjectileKind.Primary ? 1f : .5f;
                GameObject ghost = SmolderLolVfx.Ghost(kind, variant);
                controller.ghostPrefab = ghost;
                // Clearing the address keeps the directly assigned ghost prefab in use.
                controller.ghostPrefabAddress = null;
                prefab.AddComponent<SmolderProjectile>().Kind = kind;
                prefabs.Add((int)kind * 10 + variant, prefab);
                ContentAddition.AddProjectile(prefab);
            }
        }
    }

    internal static void Fire(SmolderProjectileKind kind, SmolderCast cast,
        Vector3 position, Vector3 direction, CharacterBody target = null,
        HealthComponent ignore = null)
    {
        if (!NetworkServer.active || cast.Actor == null) return;
        // A near-zero direction gives no usable rotation, so the actor's facing is used instead.
        if (direction.sqrMagnitude < .001f) direction = cast.Actor.transform.forward;
        int variant = kind == SmolderProjectileKind.Primary
            ? SmolderBalance.PrimaryVisualVariant(cast.Stacks) : 0;
        // The dictionary lookup throws if the Primary variant returned falls outside 0 to 2.
        FireProjectileInfo info = new FireProjectileInfo {
            projectilePrefab = prefabs[(int)kind * 10 + variant],
            position = position,
            rotation = RoR2.Util.QuaternionSafeLookRotation(direction),
            owner = cast.Actor.gameObject,
            damage = cast.Damage,
            crit = cast.Crit,
            target = target != null ? target.gameObject : null
        };
        ProjectileController controller =
            ProjectileManager.instance.FireProjectileImmediateServer(info);
        // Initialization follows the immediate spawn, so the projectile already exists when its
        // SmolderProjectile receives the cast.
        controller.GetComponent<SmolderProjectile>().Initialize(cast, target, ignore);
    }
}

}
