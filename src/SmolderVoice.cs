/*
 * Plays random voice lines for the body this component sits on, but only when that body is
 * player-controlled with local authority. Lines are triggered by skill use, a rise in primary
 * tier, long movement out of combat, death, and respawn. Say is the single gate for all of them:
 * it applies per-group cooldowns, a shared six-second gap that priority lines skip, per-group clip
 * caching and a no-repeat pick. Die records the master in a static set so the next Start on a body
 * with that master says "Respawn" once.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace Solvavan.Smolder
{
    public sealed class SmolderVoice : MonoBehaviour
    {
        /// <summary>
        /// Static, so it outlives the dead body and is shared by every instance.
        /// </summary>
        static readonly HashSet<CharacterMaster> deadMasters = new HashSet<CharacterMaster>();
        readonly Dictionary<string, float> next = new Dictionary<string, float>();
        readonly Dictionary<string, int> previous = new Dictionary<string, int>();
        readonly Dictionary<string, string[]> choices = new Dictionary<string, string[]>();
        CharacterBody body;
        SmolderPcmMixer.Voice voice;
        float nextSpeech;
        float movingTime;
        float nextMove;
        bool firstMove;
        bool dead;
        int tier;

        /// <summary>
        /// Every speaking path checks this first, so bodies that are not local and
        /// player-controlled stay silent.
        /// </summary>
        bool Local => body != null && body.isPlayerControlled && body.hasEffectiveAuthority;

        void Start()
        {
            body = GetComponent<CharacterBody>();
            body.onSkillActivatedAuthority += OnSkill;
            // Records the starting tier so that Update only speaks when the tier rises above it.
            tier = SmolderBalance.PrimaryTier(SmolderPlugin.Stacks(body));
            nextMove = Time.time + 3f;
            if (Local && body.master != null && deadMasters.Remove(body.master))
            {
                Say("Respawn", 0f, true);
            }
        }

        internal bool Say(string group, float cooldown, bool priority = false)
        {
            if (!Local || SmolderAudio.VoiceVolume <= 0f || (dead && group != "Death"))
            {
                return false;
            }
            var now = Time.time;
            // Per-group cooldowns also block priority lines.
            if (next.TryGetValue(group, out var until) && now < until)
            {
                return false;
            }
            // A non-priority line waits for the shared gap to pass and for the current voice to
            // finish.
            if (!priority && (now < nextSpeech || voice != null && !voice.Done))
            {
                return false;
            }
            if (!choices.TryGetValue(group, out var clips))
            {
                choices[group] = clips = SmolderAudio.VoiceChoices(group);
            }
            if (clips.Length == 0)
            {
                return false;
            }
            int pick = Random.Range(0, clips.Length);
            // For example, with 3 clips and a last pick of 1, a repeat of 1 becomes (1 + 1 or 2) %
            // 3, giving 2 or 0.
            if (clips.Length > 1 && previous.TryGetValue(group, out var last) && pick == last)
            {
                pick = (pick + Random.Range(1, clips.Length)) % clips.Length;
            }
            if (voice != null)
            {
                // Cuts off the current line so two voices never overlap.
                voice.Done = true;
            }
            voice = SmolderAudio.PlayVoice(clips[pick], body);
            // If playback fails, no cooldown or last pick is recorded.
            if (voice == null)
            {
                return false;
            }
            previous[group] = pick;
            next[group] = now + cooldown;
            nextSpeech = now + 6f;
            // Speaking pushes movement lines back by 22 seconds.
            nextMove = now + 22f;
            return true;
        }

        void OnSkill(GenericSkill skill)
        {
            var skills = body.skillLocator;
            if (skill == skills.special)
            {
                Say("R", 3f, true);
            }
            else if (skill == skills.utility)
            {
                Say("E", 10f, false);
            }
            else if (skill == skills.secondary)
            {
                Say("W", 10f, false);
            }
            else if (skill == skills.primary)
            {
                // Attack and Q keep separate cooldowns.
                Say(Random.value < 0.4f ? "Attack" : "Q", 9f, false);
            }
        }

        void Update()
        {
            if (!Local || dead)
            {
                return;
            }
            if (body.healthComponent != null && !body.healthComponent.alive)
            {
                Die();
                return;
            }
            int newTier = SmolderBalance.PrimaryTier(SmolderPlugin.Stacks(body));
            // The tier is stored only if the line actually played, so a blocked upgrade line is
            // retried on later frames.
            if (newTier > tier && Say("Upgrade", 5f, true))
            {
                tier = newTier;
            }
            bool moving = body.inputBank != null && body.inputBank.moveVector.sqrMagnitude > .1f;
            // Stopping resets the timer, so movement must be continuous.
            movingTime = moving ? movingTime + Time.deltaTime : 0f;
            if (movingTime < 2f || Time.time < nextMove || !body.outOfCombat)
            {
                return;
            }
            // FirstMove is retried until it plays once, and only after that can Move lines play.
            if (!firstMove)
            {
                if (Say("FirstMove", 30f))
                {
                    firstMove = true;
                }
                return;
            }
            // Continuous movement longer than 12 seconds chooses LongMove.
            Say(movingTime > 12f ? "LongMove" : "Move", 25f);
        }

        internal void Die()
        {
            if (!Local || dead)
            {
                return;
            }
            Say("Death", 0f, true);
            dead = true;
            if (body.master != null)
            {
                deadMasters.Add(body.master);
            }
        }

        void OnDestroy()
        {
            if (body != null)
            {
                body.onSkillActivatedAuthority -= OnSkill;
            }
            // A death line is left to finish after the component is destroyed.
            if (!dead && voice != null)
            {
                voice.Done = true;
            }
        }
    }
}
