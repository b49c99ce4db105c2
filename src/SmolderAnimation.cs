/*
 * Poses a creature's skeleton every frame by blending baked clips from a rig. It does this instead
 * of playing a single animation. Each LateUpdate reads the bound body's state machines, motor,
 * health and aim, and turns them into smoothly damped weights. It then layers locomotion, air
 * movement, attacks, a jaw flame pulse, stun and death for each bone, and eases the transforms
 * toward the result. The rig and bone array must be set, through Initialize or Start, and
 * ResetPose must have built the per-bone arrays before LateUpdate does anything. Other code can
 * start the jaw pulse and read a mouth point from the live bones.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Solvavan.Smolder {
    public sealed class SmolderAnimation : MonoBehaviour {
        SmolderRig rig;
        /// <summary>
        /// Indexed in the same order as rig.BoneNames, rig.Parents, rig.AttackMask and each clip
        /// frame; Start disables the component when the count differs from rig.Bind.
        /// </summary>
        [SerializeField] Transform[] bones;
        CharacterBody body;
        CharacterMotor motor;
        CharacterDirection facing;
        EntityStateMachine[] machines;
        CharacterModel characterModel;
        /// <summary>
        /// Pose written for each bone on the previous frame; it is copied into interruptionPose
        /// when a new attack begins, so the blend can start from where the skeleton actually was.
        /// </summary>
        SmolderRig.Pose[] output;
        SmolderRig.Pose[] interruptionPose;
        /// <summary>
        /// True for the bone named "Jaw" and for every bone below it; only these bones receive the
        /// flight-shot flame pose.
        /// </summary>
        bool[] jawBones;
        float poweredWeight, idleTime, runTime, airTime, glideTime, deathTime, stunTime;
        float runWeight, airWeight, glideWeight, stunWeight, airDelay, previousYaw, bank;
        float aimPitch, aimYaw;
        bool dead;
        /// <summary>
        /// The state object that last started an attack; comparing references stops the same state
        /// instance from restarting the attack every frame.
        /// </summary>
        object lastAttack;
        string attack;
        SmolderRig.Clip actionClip, recoveryIdle, recoveryRun;
        float attackTime, attackDuration;
        /// <summary>
        /// Seconds over which the attack layer fades after attackDuration; the attack is cleared
        /// once attackTime reaches attackDuration plus this value.
        /// </summary>
        const float Recovery = 0.32f;
        /// <summary>
        /// -1 means the mouth bones have not been found yet, so the lookup repeats on each call
        /// until it succeeds.
        /// </summary>
        int mouthIndex = -1;
        int lowerLipIndex = -1;
        /// <summary>
        /// Starting at 1 keeps the flight-shot jaw weight at zero: AttackWeight(1, 0.08, 0.12)
        /// fades fully out after 0.2 seconds.
        /// </summary>
        float flightShotAge = 1f;
        /// <summary>
        /// Starting above 0.22 prevents a landing dip on the first grounded frame.
        /// </summary>
        float landingTime = 1f;
        bool wasGrounded = true;
        /// <summary>
        /// Starting above 0.09 keeps the interruption blend off until an attack sets it to zero.
        /// </summary>
        float interruptionTime = 1f;

        /// <summary>
        /// Returns false and the component's own position when the top mouth bone is missing. When
        /// the bottom lip bone also exists, the result is the midpoint between the two bones.
        /// </summary>
        internal bool TryMouthPosition(out Vector3 position) {
            position = transform.position;
            if (mouthIndex < 0 && rig != null) {
                mouthIndex = Array.IndexOf(rig.BoneNames, "C_Mouth_Top");
                lowerLipIndex = Array.IndexOf(rig.BoneNames, "C_Mouth_Bot");
            }
            if (mouthIndex < 0 || bones == null || bones[mouthIndex] == null) return false;
            position = bones[mouthIndex].position;
            if (lowerLipIndex >= 0 && bones[lowerLipIndex] != null) position = Vector3.Lerp(position, bones[lowerLipIndex].position, 0.5f);
            return true;
        }

        /// <summary>
        /// Null, or the body already bound, is ignored. Resetting previousYaw means the first yaw
        /// rate is not measured against the old body's heading.
        /// </summary>
        internal void BindBody(CharacterBody owner) {
            if (owner == null || body == owner) return;
            body = owner;
            motor = owner.GetComponent<CharacterMotor>();
            facing = owner.GetComponent<CharacterDirection>();
            machines = owner.GetComponents<EntityStateMachine>();
            previousYaw = Yaw();
        }
        /// <summary>
        /// Restarting the age at zero gives a jaw pulse of about 0.2 seconds at 0.7 strength. It
        /// ramps in over 0.06 seconds, holds to 0.08 seconds and fades over 0.12 seconds.
        /// </summary>
        internal void OnFlightShot() => flightShotAge = 0f;
        /// <summary>
        /// Poses the bones immediately. Because Start assigns SmolderModel.RigData only when rig is
        /// still null, a rig passed here is kept.
        /// </summary>
        internal void Initialize(SmolderRig data, Transform[] transforms) {
            rig = data; bones = transforms; ResetPose();
        }

        /// <summary>
        /// Allocates one entry per bone in each array and snaps every bone to the first idle frame.
        /// </summary>
        void ResetPose() {
            output = new SmolderRig.Pose[bones.Length]; interruptionPose = new SmolderRig.Pose[bones.Length]; jawBones = new bool[bones.Length];
            for (int i = 0; i < bones.Length; i++) {
                // The jaw flag is inherited from the parent's already computed flag, which works
                // while every parent index is smaller than its child's index.
                int parent = rig.Parents[i]; jawBones[i] = rig.BoneNames[i] == "Jaw" || (parent >= 0 && jawBones[parent]);
                output[i] = Sample(rig.Clips["idle"], 0f, i, true); bones[i].localPosition = output[i].Position; bones[i].localRotation = output[i].Rotation; bones[i].localScale = output[i].Scale;
            }
        }

        void Start() {
            if (rig == null) rig = SmolderModel.RigData;
            // A missing rig, missing bones, or a bone count that does not match the rig disables
            // the component, so LateUpdate never runs.
            if (rig == null || bones == null || bones.Length != rig.Bind.Length) {
                SmolderPlugin.Log.LogError("Squelette d'animation Smolder incomplet."); enabled = false; return;
            }
            ResetPose();
            characterModel = GetComponentInParent<CharacterModel>();
            BindBody(characterModel != null ? characterModel.body : GetComponentInParent<CharacterBody>());
            previousYaw = Yaw();
        }

        /// <summary>
        /// Heading in degrees around the up axis, measured from +z toward +x. A forward of (1,0,0)
        /// gives 90. CharacterDirection is preferred so the body's facing is used rather than this
        /// transform.
        /// </summary>
        float Yaw() {
            Vector3 forward = facing != null ? facing.forward : transform.forward;
            return Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        }

        void LateUpdate() {
            if (rig == null || output == null) return;
            // Retries binding for models whose body was not yet known when Start ran.
            if (body == null && characterModel != null) BindBody(characterModel.body);
            // A paused frame with zero time changes nothing, which also keeps the yaw-rate
            // division finite.
            float dt = Time.deltaTime; if (dt <= 0f) return;
            bool fly = false, glide = false, stun = false; object newAttack = null; string newName = null;
            if (machines != null) {
                foreach (EntityStateMachine m in machines) {
                    object state = m.state;
                    // A state counts as stun only by its type name. All three flags stay set if
                    // any machine in the array matches.
                    if (state is SmolderFly) fly = true; if (state is SmolderMain main && main.IsGliding) glide = true; if (state != null && state.GetType().Name == "StunState") stun = true;
                    // When several machines are in attack states, the last one in the array
                    // decides the attack.
                    string visual = state is SmolderFireBreath ? "primary" : state is SmolderSneeze ? "secondary" : state is SmolderMama ? "special" : null;
                    if (visual != null) { newAttack = state; newName = visual; }
                }
            }
            // A missing body or health component counts as alive.
            bool alive = body == null || body.healthComponent == null || body.healthComponent.alive;
            // On the frame of death, the attack is dropped and the death clip restarts from zero;
            // a revival resets the clock again.
            if (!alive && !dead) { dead = true; deathTime = 0f; attack = null; }
            if (alive && dead) { dead = false; deathTime = 0f; }
            // Stun drops the attack layer but keeps lastAttack, so the same attack state does not
            // restart when the stun ends.
            if (stun) attack = null;
            if (!dead && !stun && newAttack != null && lastAttack != newAttack) {
                lastAttack = newAttack; attack = newName; attackTime = 0f;
                // Looks up the action clip and its "_idle" and "_run" recovery clips by name, so
                // the rig needs all three for each attack name.
                actionClip = rig.Clips[attack]; recoveryIdle = rig.Clips[attack + "_idle"]; recoveryRun = rig.Clips[attack + "_run"];
                // Snapshots last frame's output as the start of the 0.09-second interruption
                // blend.
                Array.Copy(output, interruptionPose, output.Length); interruptionTime = 0f;
                float speed = body != null ? body.attackSpeed : 1f;
                // Primary scales with attack speed clamped to 1–2.5, so a 0.5-second clip takes
                // 0.2 seconds at speed 3 and stays 0.5 seconds at speed 0.5. Secondary divides by
                // at least 0.1. Special is fixed at 0.65 seconds.
                attackDuration = attack == "special" ? 0.65f : rig.Clips[attack].Duration / (attack == "primary" ? Mathf.Clamp(speed, 1f, 2.5f) : Mathf.Max(0.1f, speed));
            }
            Vector3 velocity = motor != null ? motor.velocity : Vector3.zero;
            float groundSpeed = new Vector2(velocity.x, velocity.z).magnitude;
            bool grounded = motor == null || motor.isGrounded;
            // The air pose waits until the body has been ungrounded for 0.06 seconds, unless it is
            // flying, so short hops off edges do not flash it.
            if (!grounded) airDelay += dt; else airDelay = 0f;
            if (grounded && !wasGrounded) landingTime = 0f;
            wasGrounded = grounded; landingTime += dt;
            // Maps ground speed to a run target: 0.15 or below gives 0, 2.15 or above gives 1, and
            // 1.15 gives Smooth(0.5) = 0.5.
            float target = SmolderAnimationMath.Smooth((groundSpeed - 0.15f) / 2f);
            runWeight = SmolderAnimationMath.Damp(runWeight, target, dt, 12f);
            airWeight = SmolderAnimationMath.Damp(airWeight, fly || airDelay > 0.06f ? 1f : 0f, dt, grounded ? 12f : 9f);
            glideWeight = SmolderAnimationMath.Damp(glideWeight, glide ? 1f : 0f, dt, 8f);
            poweredWeight = SmolderAnimationMath.Damp(poweredWeight, fly ? 1f : 0f, dt, 9f);
            stunWeight = SmolderAnimationMath.Damp(stunWeight, stun ? 1f : 0f, dt, 16f);
            // The run cycle plays at clip rate at 7.2 units per second, twice as fast at 14.4, and
            // never below 0.15 times. The death clock advances only while dead.
            idleTime += dt; runTime += dt * Mathf.Clamp(groundSpeed / 7.2f, 0.15f, 3.5f); airTime += dt; glideTime += dt; deathTime += dead ? dt : 0f; stunTime += dt;
            attackTime += dt; interruptionTime += dt; flightShotAge += dt;
            float yaw = Yaw();
            // Turn rate in degrees per second. DeltaAngle takes the short way round, so a change
            // from 179 to -179 counts as +2, not -358.
            float velocityYaw = Mathf.DeltaAngle(previousYaw, yaw) / Mathf.Max(0.001f, dt);
            previousYaw = yaw;
            // Rolls the root against the turn while airborne. At 180 degrees per second the target
            // is -6.3 degrees, clamped to ±10 and scaled by airWeight.
            bank = SmolderAnimationMath.Damp(bank, Mathf.Clamp(-velocityYaw * 0.035f, -10f, 10f) * airWeight, dt, 7f);
            Vector3 aim = body != null && body.inputBank != null ? body.inputBank.aimDirection : Vector3.forward;
            bool shouldAim = body != null && body.shouldAim && !dead && !stun;
            // Head pitch follows aim at 45%: aim.y 0.5 gives asin 30°, so the target is -13.5°,
            // within the ±20 clamp. The inner clamp keeps Asin in its domain.
            aimPitch = SmolderAnimationMath.Damp(aimPitch, shouldAim ? Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f)) * Mathf.Rad2Deg * 0.45f, -20f, 20f) : 0f, dt, 10f);
            float targetYaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
            // Head yaw follows the aim offset from facing at 35%, so a 90° offset gives 31.5°,
            // clamped to 22°.
            aimYaw = SmolderAnimationMath.Damp(aimYaw, shouldAim ? Mathf.Clamp(Mathf.DeltaAngle(yaw, targetYaw) * 0.35f, -22f, 22f) : 0f, dt, 10f);

            // Ramps in over 0.06 seconds, holds until attackDuration, then fades out over
            // Recovery.
            float actionWeight = attack != null ? SmolderAnimationMath.AttackWeight(attackTime, attackDuration, Recovery) : 0f;
            SmolderRig.Clip idle = rig.Clips["idle"], run = rig.Clips["run"], flyClip = rig.Clips["fly"], glideClip = rig.Clips["glide"];
            SmolderRig.Clip hover = rig.Clips["fly_hover"], flame = rig.Clips["primary"];
            // The jaw pulse plays only when no attack layer is visible.
            float flightShotWeight = !dead && !stun && actionWeight < 0.01f ? SmolderAnimationMath.AttackWeight(flightShotAge, 0.08f, 0.12f) * 0.7f : 0f;
            SmolderRig.Clip stunClip = rig.Clips["stun"], deathClip = rig.Clips["death"];
            for (int i = 0; i < bones.Length; i++) {
                // At the extremes only one locomotion clip is sampled. Between them, the run clip
                // is blended over idle by runWeight. The air block repeats this pattern for hover,
                // fly and glide.
                SmolderRig.Pose pose = runWeight > 0.999f ? Sample(run, runTime, i, true) : Sample(idle, idleTime, i, true);
                if (runWeight > 0.001f && runWeight <= 0.999f) pose = Blend(pose, Sample(run, runTime, i, true), runWeight);
                if (airWeight > 0.001f) {
                    SmolderRig.Pose air = poweredWeight > 0.999f ? Sample(flyClip, airTime, i, true) : Sample(hover, airTime, i, true);
                    if (poweredWeight > 0.001f && poweredWeight <= 0.999f) air = Blend(air, Sample(flyClip, airTime, i, true), poweredWeight);
                    SmolderRig.Pose movement = glideWeight > 0.999f ? Sample(glideClip, glideTime, i, true) : air;
                    if (glideWeight > 0.001f && glideWeight <= 0.999f) movement = Blend(movement, Sample(glideClip, glideTime, i, true), glideWeight);
                    pose = Blend(pose, movement, airWeight);
                }
                if (actionWeight > 0.001f) {
                    // Rescales elapsed time so the clip finishes exactly at attackDuration; after
                    // that it holds the last frame.
                    SmolderRig.Pose attackPose = Sample(actionClip, attackTime / attackDuration * actionClip.Duration, i, false);
                    if (attackTime > attackDuration) {
                        // Once the clip ends, the pose moves over 0.09 seconds into the recovery
                        // pose, which mixes idle and run recovery by runWeight.
                        SmolderRig.Pose recovery = Blend(Sample(recoveryIdle, attackTime - attackDuration, i, false), Sample(recoveryRun, attackTime - attackDuration, i, false), runWeight);
                        attackPose = Blend(attackPose, recovery, SmolderAnimationMath.Smooth((attackTime - attackDuration) / 0.09f));
                    }
                    // Standing still gives the attack full body weight. With mask 0.2 and full
                    // running, the weight drops to 0.2.
                    float layerWeight = SmolderAnimationMath.Mask(rig.AttackMask[i], runWeight, airWeight);
                    pose = Blend(pose, attackPose, actionWeight * layerWeight);
                }
                // The jaw bones take the pose at 80% of the primary clip.
                if (jawBones[i] && flightShotWeight > 0.001f) pose = Blend(pose, Sample(flame, flame.Duration * 0.8f, i, false), flightShotWeight);
                if (stunWeight > 0.001f) pose = Blend(pose, Sample(stunClip, stunTime, i, true), stunWeight);
                // Death replaces everything over 0.12 seconds and holds its last frame. Banking,
                // the landing dip, aim and the interruption blend apply only while alive.
                if (dead) pose = Blend(pose, Sample(deathClip, deathTime, i, false), SmolderAnimationMath.Smooth(deathTime / 0.12f));
                else {
                    // The landing dip follows a half sine over 0.22 seconds, reaching 3 units
                    // below the root at 0.11 seconds.
                    if (rig.BoneNames[i] == "Root") { pose.Rotation *= Quaternion.Euler(0f, 0f, bank); if (grounded && landingTime < 0.22f) pose.Position.y -= Mathf.Sin(landingTime / 0.22f * Mathf.PI) * 3f; }
                    if (rig.BoneNames[i] == "Neck1") pose.Rotation *= Quaternion.Euler(aimPitch, aimYaw, 0f);
                    // Fades from the snapshot into the new pose over the first 0.09 seconds of an
                    // attack, so the switch does not pop.
                    if (interruptionTime < 0.09f) pose = Blend(interruptionPose[i], pose, SmolderAnimationMath.Smooth(interruptionTime / 0.09f));
                }
                output[i] = pose;
                // Frame-rate independent easing: at 60 fps the factor is 1 − e^(−0.667) ≈ 0.49 of
                // the remaining gap.
                Apply(i, pose, 1f - Mathf.Exp(-40f * dt));
            }
            // lastAttack is kept, so only a different state object can start the next attack.
            if (attack != null && attackTime >= attackDuration + Recovery) attack = null;
        }

        /// <summary>
        /// Unity's Lerp and Slerp clamp the weight to 0–1.
        /// </summary>
        static SmolderRig.Pose Blend(SmolderRig.Pose a, SmolderRig.Pose b, float weight) => new SmolderRig.Pose {
            Position = Vector3.Lerp(a.Position, b.Position, weight), Scale = Vector3.Lerp(a.Scale, b.Scale, weight), Rotation = Quaternion.Slerp(a.Rotation, b.Rotation, weight)
        };

        /// <summary>
        /// Looping time wraps and one-shot time clamps. The time is then mapped to a fractional
        /// frame, and the two neighbouring frames are interpolated. For example, with an 11-frame,
        /// 1-second clip, t = 0.25 gives 2.5, which is halfway between frames 2 and 3.
        /// </summary>
        static SmolderRig.Pose Sample(SmolderRig.Clip clip, float time, int bone, bool loop) {
            time = loop ? SmolderAnimationMath.Cycle(time, clip.Duration) : Mathf.Clamp(time, 0f, clip.Duration);
            float sample = time / clip.Duration * (clip.Frames.Length - 1);
            int first = Mathf.FloorToInt(sample), second = Mathf.Min(first + 1, clip.Frames.Length - 1);
            return Blend(clip.Frames[first][bone], clip.Frames[second][bone], sample - first);
        }

        void Apply(int i, SmolderRig.Pose pose, float blend) {
            bones[i].localPosition = Vector3.Lerp(bones[i].localPosition, pose.Position, blend);
            Quaternion target = Quaternion.Slerp(bones[i].localRotation, pose.Rotation, blend);
            // Rotation is also capped at 1080° per second (18° per frame at 60 fps), so large
            // flips take several frames.
            bones[i].localRotation = Quaternion.RotateTowards(bones[i].localRotation, target, 1080f * Time.deltaTime);
            bones[i].localScale = Vector3.Lerp(bones[i].localScale, pose.Scale, blend);
        }
    }
}
