/*
 * Three skill states that each fire a projectile after a timed delay. Each decides its aim on
 * entry or at fire time and spawns the projectile only on the server, through
 * SmolderProjectiles.Fire with a new SmolderCast of the body. Once its duration passes, the
 * authority returns the machine to the main state. The special also serializes its flat aim
 * direction so every peer uses the same one.
 */
using EntityStates;
using RoR2;
using UnityEngine.Networking;
using System;
using UnityEngine;

namespace Solvavan.Smolder
{
    public class SmolderFireBreath : BaseSkillState
    {
        float duration;
        bool fired;
        CharacterBody target;

        public override void OnEnter()
        {
            base.OnEnter();
            // Attack speed is clamped to 1–2.5, so the cast time drops at most to 40% of base, and
            // speeds below 1 don't lengthen it.
            duration = SmolderBalance.PrimaryCastTime / Mathf.Clamp(attackSpeedStat, 1f, 2.5f);
            target = SmolderCombat.PrimaryTarget(characterBody);
            // Locking the tracker keeps the indicator on the same body this state will shoot; ?.
            // skips bodies without a tracker.
            characterBody.GetComponent<SmolderTargetTracker>()?.LockTarget(target, duration);
            StartAimMode(duration + 0.5f, false);
            if (target != null) SmolderAudio.Play("Q_cast", characterBody.corePosition, 0.55f);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!fired && fixedAge >= duration)
            {
                fired = true;
                bool validTarget = target != null && target.healthComponent != null && target.healthComponent.alive;
                // The refund runs wherever the server or the authority is active, so both the host
                // and a remote owner adjust their stock.
                if (!validTarget && (NetworkServer.active || isAuthority))
                {
                    GenericSkill primary = skillLocator != null ? skillLocator.primary : null;
                    // Missing a target preserves the charge instead of spending the cooldown.
                    if (primary != null) primary.AddOneStock();
                }
                if (NetworkServer.active && validTarget)
                {
                    Vector3 origin = SmolderCombat.CastingPosition(characterBody);
                    SmolderProjectiles.Fire(SmolderProjectileKind.Primary, new SmolderCast(characterBody),
                        origin, target.corePosition - origin, target);
                }
            }
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }

    public class SmolderSneeze : BaseSkillState
    {
        float duration, windup;
        bool fired;
        public override void OnEnter()
        {
            base.OnEnter();
            // Unlike the primary, attack speed is not clamped: at 2 the state lasts 0.325 s and
            // fires at 0.15 s.
            duration = 0.65f / attackSpeedStat;
            windup = 0.3f / attackSpeedStat;
            StartAimMode(duration + 0.5f, false);
            SmolderAudio.Play("W_cast", characterBody.corePosition, 1f);
            if (NetworkServer.active) SmolderLolVfx.Play("W_Cas", characterBody.footPosition, Util.QuaternionSafeLookRotation(GetAimRay().direction));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // After the windup the ball launches toward the point under the crosshair.
            if (!fired && fixedAge >= windup)
            {
                fired = true;
                if (NetworkServer.active)
                {
                    Ray aim = GetAimRay();
                    Vector3 origin = SmolderCombat.CastingPosition(characterBody);
                    // The aim point is the first world-geometry hit within 100 m, otherwise the
                    // ray's point at 100 m; no target is passed.
                    Vector3 aimPoint = Physics.Raycast(aim, out RaycastHit hit, 100.0f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ?
                        hit.point : aim.GetPoint(100.0f);
                    SmolderProjectiles.Fire(SmolderProjectileKind.Sneeze, new SmolderCast(characterBody),
                        origin, aimPoint - origin, null);
                }
            }
            if (fixedAge >= duration) { if(isAuthority) outer.SetNextStateToMain(); }
        }
        
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }

    public class SmolderMama : BaseSkillState
    {
        Vector3 direction;
        bool receivedDirection, fired;

        public override void OnEnter()
        {
            base.OnEnter();
            // Capture the camera direction once and replicate it, so every client sees the
            // flame wave point the same way.
            if (!receivedDirection)
            {
                Ray aim = CameraRigController.ModifyAimRayIfApplicable(GetAimRay(), gameObject, out _);
                direction = Vector3.ProjectOnPlane(aim.direction, Vector3.up);
                // Aiming straight up or down leaves no flat component, so the owner's camera rig
                // is tried next, then the body's flat forward.
                if (direction.sqrMagnitude < 1e-6f)
                {
                    foreach (CameraRigController camera in CameraRigController.readOnlyInstancesList)
                    {
                        if (camera.target == gameObject && camera.sceneCam != null)
                        {
                            direction = Vector3.Cross(camera.sceneCam.transform.right, Vector3.up);
                            break;
                        }
                    }
                }
                if (direction.sqrMagnitude < 1e-6f) direction = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
                direction.Normalize();
            }
            StartAimMode(1.2f, false);
            if (NetworkServer.active)
            {
                Quaternion rotation = Util.QuaternionSafeLookRotation(direction);
                SmolderLolVfx.Play("R_Cas", characterBody.footPosition, rotation);
                SmolderLolVfx.Play("R_Tell_Ally", characterBody.footPosition, rotation);
            }
            SmolderAudio.Play("R_cast", characterBody.corePosition, 1f);
            SmolderAudio.Play("R_roar", characterBody.corePosition, 0.7f);
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // OnDeserialize reads this back in the same order and marks it as received.
            writer.Write(direction);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            direction = reader.ReadVector3();
            receivedDirection = true;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Fires at 0.65 s and ends at 0.95 s, regardless of attack speed.
            if (!fired && fixedAge >= 0.65f)
            {
                fired = true;
                if (NetworkServer.active)
                {
                    // The wave starts 18 m behind the feet and 1.5 m above them.
                    Vector3 rear = characterBody.footPosition - direction * 18f + Vector3.up * 1.5f;
                    SmolderProjectiles.Fire(SmolderProjectileKind.MotherWave, new SmolderCast(characterBody), rear, direction);
                }
            }
            if (fixedAge >= 0.95f) { if(isAuthority) outer.SetNextStateToMain(); }
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}
