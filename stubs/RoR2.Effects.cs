// Stand-in for the game's effects, projectiles, camera and world settings (RoR2): effects spawned from
// registered prefabs, projectiles fired with their ghosts, timers, the camera rig, the tracking
// indicator, layers, language tokens and the volume settings.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace RoR2
{
    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        internal HurtBox hurtBox;
        public void SetHurtBoxReference(HurtBox hurtBox) => this.hurtBox = hurtBox;
    }

    public class EffectComponent : MonoBehaviour
    {
        public bool applyScale, positionAtReferencedTransform, parentToReferencedTransform;
        public EffectData effectData;
    }

    public class VFXAttributes : MonoBehaviour
    {
        public bool DoNotPool;
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        float age;
        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration) Destroy(gameObject);
        }
    }

    public static class EffectManager
    {
        /// <summary>Instantiates a registered effect at the data's place, rotation and scale; unregistered prefabs are refused.</summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            // Effects here are always instantiated fresh and are never pooled.
            if (!effectPrefab || !ContentCatalogs.effects.Contains(effectPrefab)) { Debug.LogError("Effect not registered: " + effectPrefab); return; }
            GameObject effect = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            EffectComponent component = effect.GetComponent<EffectComponent>();
            if (!component) return;
            component.effectData = effectData;
            if (component.applyScale) effect.transform.localScale *= effectData.scale;
            Transform referenced = effectData.hurtBox ? effectData.hurtBox.transform : null;
            if (referenced && component.positionAtReferencedTransform) effect.transform.position = referenced.position;
            if (referenced && component.parentToReferencedTransform) effect.transform.SetParent(referenced, true);
        }
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out string text) ? text : token;
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 }, entityPrecise = new LayerIndex { intVal = 14 },
            projectile = new LayerIndex { intVal = 13 };
    }

    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instances.AsReadOnly();
        public GameObject target;
        public Camera sceneCam;
        public float distance = 5f, height = 1.5f;

        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);

        // Follows behind the target along its aim.
        void LateUpdate()
        {
            InputBankTest bank = target ? target.GetComponent<InputBankTest>() : null;
            if (!bank || !sceneCam) return;
            Vector3 aim = bank.aimDirection.normalized;
            sceneCam.transform.position = bank.aimOrigin - aim * distance + Vector3.up * height;
            sceneCam.transform.rotation = Quaternion.LookRotation(aim);
        }

        /// <summary>
        /// A body followed by a camera aims from the camera: the ray starts at the camera and the extra
        /// distance is how far the camera stands from the body's own aim origin.
        /// </summary>
        public static Ray ModifyAimRayIfApplicable(Ray originalAimRay, GameObject target, out float extraRaycastDistance)
        {
            CameraRigController rig = instances.FirstOrDefault(r => r.target == target && r.sceneCam);
            extraRaycastDistance = 0f;
            if (rig == null) return originalAimRay;
            Vector3 camera = rig.sceneCam.transform.position;
            extraRaycastDistance = (originalAimRay.origin - camera).magnitude;
            return new Ray(camera, originalAimRay.direction);
        }
    }

    /// <summary>An indicator shown over a target transform; it draws nothing here and holds what is set.</summary>
    public class Indicator
    {
        public readonly GameObject owner, visualizerPrefab;
        public Transform targetTransform;
        public bool active;
        public Indicator(GameObject owner, GameObject visualizerPrefab) { this.owner = owner; this.visualizerPrefab = visualizerPrefab; }
    }

    public static class LegacyResourcesAPI
    {
        internal static readonly Dictionary<string, UnityEngine.Object> resources = new Dictionary<string, UnityEngine.Object>();
        /// <summary>
        /// This stub returns null for any path not filled into the resources dictionary. The game
        /// loads the asset from its bundled resources.
        /// </summary>
        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            Templates.Ensure();
            return resources.TryGetValue(path, out UnityEngine.Object found) ? found as T : null;
        }
    }

    /// <summary>The game's volume settings, as its console variables keep them (0 to 100).</summary>
    public class AudioManager
    {
        public class VolumeConVar
        {
            /// <summary>
            /// The volume is fixed at 100 and nothing sets it. In the game, these console variables
            /// follow the player's settings.
            /// </summary>
            string value = "100";
            public string GetString() => value;
        }
        static readonly VolumeConVar cvVolumeMaster = new VolumeConVar(), cvVolumeSfx = new VolumeConVar();
    }
}

namespace RoR2.Projectile
{
    public class FireProjectileInfo
    {
        public GameObject projectilePrefab, owner, target;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public float damage;
        public bool crit;
    }

    public class ProjectileManager
    {
        public static readonly ProjectileManager instance = new ProjectileManager();

        /// <summary>Fires a registered projectile prefab for its owner; unregistered prefabs are refused.</summary>
        public ProjectileController FireProjectileImmediateServer(FireProjectileInfo info)
        {
            if (!ContentCatalogs.projectiles.Contains(info.projectilePrefab)) throw new ArgumentException("Projectile not registered: " + info.projectilePrefab);
            GameObject projectile = UnityEngine.Object.Instantiate(info.projectilePrefab, info.position, info.rotation);
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            controller.owner = info.owner;
            controller.target = info.target;
            controller.damage = info.damage;
            controller.crit = info.crit;
            return controller;
        }
    }

    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        public object ghostPrefabAddress;
        public Transform ghostTransformAnchor;
        public bool allowPrediction = true, cannotBeDeleted, doNotPerformImpactOnCollision;
        public float procCoefficient = 1f;
        public GameObject owner, target;
        public float damage;
        public bool crit;
        public ProjectileGhostController ghost { get; private set; }

        void Start()
        {
            if (!ghostPrefab) return;
            GameObject instance = Instantiate(ghostPrefab, transform.position, transform.rotation);
            ghost = instance.GetComponent<ProjectileGhostController>();
            if (ghost) ghost.authorityTransform = ghostTransformAnchor ? ghostTransformAnchor : transform;
        }

        void OnDestroy() { if (ghost) ghost.OnParentDestroyed(); }
    }

    public class ProjectileGhostController : MonoBehaviour
    {
        public bool inheritScaleFromProjectile;
        public UnityEvent ParentProjectileDestroyedEvent;
        public Transform authorityTransform;

        void LateUpdate()
        {
            if (!authorityTransform) return;
            transform.position = authorityTransform.position;
            transform.rotation = authorityTransform.rotation;
            if (inheritScaleFromProjectile) transform.localScale = authorityTransform.localScale;
        }

        internal void OnParentDestroyed()
        {
            ParentProjectileDestroyedEvent?.Invoke();
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// These components are empty here, so a projectile neither moves nor hits anything on its own.
    /// In the game, they drive its flight and its impact.
    /// </summary>
    public class ProjectileSimple : MonoBehaviour { }
    public class ProjectileImpactExplosion : MonoBehaviour { }
    public class ProjectileSingleTargetImpact : MonoBehaviour { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }
}
