/*
 * Tests SmolderVoice inside an Arena harness. The first test drives gameplay (a kill, skill
 * presses, added stacks, death and respawn) and checks that each one records a voice key. The
 * second test calls Say directly to see which requests it refuses. Both tests read private state
 * by reflection. The Game collection keeps them from running in parallel with other game tests.
 */
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using UnityEngine;
using Xunit;

namespace Solvavan.Smolder.Tests
{
    [Collection("Game")]
    public class VoiceTests
    {
        /// <summary>
        /// Returns a live view of the keys in the voice's private next dictionary; a key that is
        /// present means that line has been spoken at least once.
        /// </summary>
        static ICollection<string> Spoken(CharacterBody body) => ((Dictionary<string, float>)typeof(SmolderVoice)
            .GetField("next", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(body.GetComponent<SmolderVoice>())).Keys;

        [Fact]
        public void LocalSmolderSpeaksForKillsSkillsUpgradesDeathAndRespawn()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            CharacterBody enemy = arena.Enemy(new Vector3(0f, 1f, 10f), 10f);
            Arena.Step(0.1f);
            enemy.healthComponent.TakeDamage(new DamageInfo { attacker = player.gameObject, damage = 100f });
            Assert.Contains("Kill", Spoken(player));
            Arena.Press(player.inputBank.skill4);
            Assert.Contains("R", Spoken(player));
            // Waits past the roughly six-second gap between lines that the second test shows, so
            // the W line is not blocked.
            Arena.Step(6.2f);
            Arena.Press(player.inputBank.skill2);
            Assert.Contains("W", Spoken(player));
            SmolderPlugin.AddStacks(player, 100);
            Arena.Step(0.1f);
            Assert.Contains("Upgrade", Spoken(player));
            player.healthComponent.Suicide();
            Assert.Contains("Death", Spoken(player));
            CharacterBody next = arena.Body(player.master.Respawn(new Vector3(0f, 1f, 0f), Quaternion.identity));
            Arena.Step(0.1f);
            Assert.Contains("Respawn", Spoken(next));
        }

        [Fact]
        public void VoiceGatesOnLocalPlayerGapCooldownVolumeDeathAndMovement()
        {
            using var arena = new Arena();
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            CharacterBody remote = arena.Player(new Vector3(5f, 1f, 0f), local: false);
            Arena.Step(0.1f);
            SmolderVoice voice = player.GetComponent<SmolderVoice>();
            var clips = (System.Collections.IDictionary)typeof(SmolderAudio).GetField("clips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Aliasing a second E clip makes two variants available, so each of eight forced picks
            // must differ from the last one. The finally block removes the alias because clips is
            // static.
            clips["VO_E_2"] = clips["VO_E_1"];
            var previous = (Dictionary<string, int>)typeof(SmolderVoice).GetField("previous", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(voice);
            try
            {
                for (int i = 0, last = -1; i < 8; i++, last = previous["E"])
                {
                    Assert.True(voice.Say("E", 0f, true));
                    Assert.NotEqual(last, previous["E"]);
                }
            }
            finally { clips.Remove("VO_E_2"); }
            Arena.Step(6.1f);
            // A body created with local false is refused even when the call is forced.
            Assert.False(remote.GetComponent<SmolderVoice>().Say("Q", 0f, true));
            Assert.True(voice.Say("Q", 9f));
            Assert.False(voice.Say("W", 10f));
            // Forcing skips the gap, but the second R call is still blocked by R's own
            // three-second cooldown.
            Assert.True(voice.Say("R", 3f, true));
            Assert.False(voice.Say("R", 3f, true));
            Arena.Step(6.1f);
            // After 6.1 s, Q is still inside its nine-second cooldown, while W is now past the
            // gap.
            Assert.False(voice.Say("Q", 9f));
            Assert.True(voice.Say("W", 10f));
            // Zero volume refuses even a forced line; the value is set back afterwards because the
            // setting is static.
            SmolderAudio.VoiceVolume = 0f;
            Assert.False(voice.Say("E", 0f, true));
            SmolderAudio.VoiceVolume = 0.7f;

            // Two seconds of moving out of combat, once the 22 s hold after a line is over.
            player.inputBank.moveVector = Vector3.forward;
            Arena.Step(21f);
            Assert.DoesNotContain("FirstMove", Spoken(player));
            Arena.Step(2f);
            Assert.Contains("FirstMove", Spoken(player));
            // Another 23 s of moving brings the running total to 46 s, which produces LongMove.
            Arena.Step(23f);
            Assert.Contains("LongMove", Spoken(player));
            player.inputBank.moveVector = Vector3.zero;
            // Once the voice has died, even a forced line is refused.
            voice.Die();
            Assert.False(voice.Say("Q", 0f, true));
        }
    }
}
