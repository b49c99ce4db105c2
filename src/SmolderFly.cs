/*
 * A utility flight state that zeroes gravity and air control on entry and, on the server,
 * snapshots the caster and works out a bolt budget. Each fixed tick the authority steers velocity
 * toward flat input and a flap sound plays every 0.65 s. Meanwhile the server fires the bolts due
 * so far at the nearest target within 38 m. After FlightDuration the authority returns to the main
 * state, and OnExit restores the saved motor settings.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using KinematicCharacterController;

namespace Solvavan.Smolder
{
    public class SmolderFly : GenericCharacterMain
    {
        /// <summary>
        /// Saved in OnEnter and written back in OnExit, both only when a motor exists.
        /// </summary>
        float oldGravity;
        float oldAirControl;
        float nextFlap;
        SmolderCast cast;
        /// <summary>
        /// Server-only: the bolts this flight may fire, and how many due slots have been used,
        /// whether they fired or not.
        /// </summary>
        int boltCount;
        int boltsAttempted;

        // Flight movement is driven directly in FixedUpdate instead of the default character controls.
        public override void HandleMovements() { }

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor)
            {
                oldGravity = characterMotor.gravityScale;
                oldAirControl = characterMotor.airControl;
                characterMotor.gravityScale = 0.0f;
                characterMotor.airControl = 0.0f;
                // Ungrounding keeps the motor from snapping back to the floor before the
                // zero-gravity lift takes hold.
                if (isAuthority) characterMotor.Motor.ForceUnground(0.15f);
            }

            if (NetworkServer.active)
            {
                cast = new SmolderCast(characterBody);
                boltCount = SmolderBalance.FlightBolts(cast.Stacks);
                boltsAttempted = 0;
            }

            SmolderAudio.Play("E_cast", characterBody.corePosition, 1f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && characterMotor)
            {
                Vector3 input = inputBank.moveVector;
                input.y = 0.0f;
                input = Vector3.ClampMagnitude(input, 1f);
                // A short upward lift at the start of the flight.
                float lift = fixedAge < 0.25f ? 6.0f : 0.0f;
                // Example: move speed 7.2 gives a 12.6 m/s horizontal target at full input, plus 6
                // m/s upward during the first 0.25 s.
                Vector3 intent = input * (characterBody.moveSpeed * 1.75f) +
                    Vector3.up * lift;
                characterMotor.moveDirection = input;
                characterMotor.Motor.ForceUnground(0.1f);
                // Approaching the target at a capped acceleration keeps the motion physical and still immediate.
                characterMotor.velocity = Vector3.MoveTowards(characterMotor.velocity, intent,
                    Mathf.Max(60f, characterBody.moveSpeed * 10f) * Time.fixedDeltaTime);
                // Turning only above this input size keeps the last facing when the stick is
                // centred.
                if (characterDirection && input.sqrMagnitude > 0.01f) characterDirection.moveVector = input;
            }

            if (fixedAge >= nextFlap)
            {
                nextFlap = fixedAge + 0.65f;
                SmolderAudio.Play("E_flap", characterBody.corePosition, 0.45f);
            }

            if (NetworkServer.active && cast != null)
            {
                // FlightShotsDue is a running total, so the loop brings boltsAttempted up to it
                // and may fire more than one bolt in a tick.
                int due = SmolderBalance.FlightShotsDue(boltCount, fixedAge);
                CharacterBody target = SmolderCombat.Nearest(cast, characterBody.corePosition, 38f);
                while (boltsAttempted < due)
                {
                    boltsAttempted++;
                    // Without a live target the slot is still used up, so skipped bolts are not
                    // fired later.
                    if (target == null || target.healthComponent == null || !target.healthComponent.alive) continue;
                    Vector3 origin = SmolderCombat.CastingPosition(characterBody);
                    SmolderProjectiles.Fire(SmolderProjectileKind.FlightBolt, cast, origin,
                        target.corePosition - origin, target);
                }
            }

            if (fixedAge >= SmolderBalance.FlightDuration && isAuthority) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (NetworkServer.active) SmolderLolVfx.Play("E_End", characterBody.footPosition, Quaternion.identity);
            if (characterMotor)
            {
                characterMotor.gravityScale = oldGravity;
                characterMotor.airControl = oldAirControl;
                // The next state starts from the player's present input rather than the flight's
                // direction.
                characterMotor.moveDirection = inputBank ? inputBank.moveVector : Vector3.zero;
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}
