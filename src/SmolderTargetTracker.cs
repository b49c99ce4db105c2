/*
 * ResolveTarget serves both the primary state's lock and the per-frame indicator. While the lock
 * time runs, it returns the locked target if that target is alive; otherwise it returns a lookup
 * cached for the current frame. LateUpdate shows the indicator only to the local player-controlled
 * owner, outside batch mode.
 */
using RoR2;
using UnityEngine;

namespace Solvavan.Smolder
{
    // Resolves the primary's target and shows a tracking indicator to the controlling player.
    // Once Q locks, the target stays until the locked cast completes.
    public sealed class SmolderTargetTracker : MonoBehaviour
    {
        CharacterBody body;
        CharacterBody target;
        Indicator indicator;
        float lockedUntil;
        /// <summary>
        /// Starting at -1 means the first call always does a lookup, since frameCount is never
        /// negative.
        /// </summary>
        int frame = -1;

        void Awake() { body = GetComponent<CharacterBody>(); }

        internal CharacterBody ResolveTarget()
        {
            // A dead caster gets no target.
            if (body == null || (body.healthComponent != null && !body.healthComponent.alive)) return null;
            // A valid committed lock survives later aim changes until it expires.
            if (target != null && target.healthComponent != null && target.healthComponent.alive &&
                Time.time < lockedUntil) return target;

            // The lookup runs at most once per frame.
            if (frame != Time.frameCount)
            {
                frame = Time.frameCount;
                target = SmolderCombat.FindPrimaryTarget(body);
            }
            // The cached result is checked again on every call, because it may have died later in
            // the frame.
            return target != null && target.healthComponent != null && target.healthComponent.alive ? target : null;
        }

        internal void LockTarget(CharacterBody selected, float duration)
        {
            target = selected;
            // Setting frame stops a lookup in the same frame from overwriting the lock; after
            // lockedUntil, the next frame's lookup replaces it.
            frame = Time.frameCount;
            lockedUntil = Time.time + duration;
        }

        void LateUpdate()
        {
            if (body == null || !body.hasEffectiveAuthority || !body.isPlayerControlled || Application.isBatchMode)
            {
                if (indicator != null) indicator.active = false;
                return;
            }
            if (indicator == null)
            {
                // The indicator is built lazily once; if the prefab fails to load, creation is
                // tried again next frame.
                GameObject prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/HuntressTrackingIndicator");
                if (prefab == null) return;
                indicator = new Indicator(gameObject, prefab);
            }
            CharacterBody currentTarget = ResolveTarget();
            // Points at the main hurt box when there is one, otherwise at the core transform.
            indicator.targetTransform = currentTarget == null ? null :
                currentTarget.mainHurtBox != null ? currentTarget.mainHurtBox.transform : currentTarget.coreTransform;
            indicator.active = currentTarget != null;
        }

        void OnDisable() { if (indicator != null) indicator.active = false; }
        void OnDestroy() { if (indicator != null) indicator.active = false; }
    }
}
