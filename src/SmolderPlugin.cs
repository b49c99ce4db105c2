/*
 * BepInEx entry point that registers the Smolder survivor and its shared game data. Awake installs
 * the language, icons, audio with volumes read from config, VFX, a reserved damage type,
 * projectiles and the survivor in sequence. It then hooks the death and body-start events, which
 * OnDestroy unhooks. Any exception stops the remaining steps and is logged instead of rethrown.
 * Practice stacks live as a buff on the body and are mirrored on the server in a SmolderProgress
 * component on the master, so later bodies of that master get them back.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using RoR2;
using R2API;
using UnityEngine;

namespace Solvavan.Smolder
{
    [BepInPlugin(Guid, "Smolder", Version)]
    [BepInDependency("com.bepis.r2api.content_management")]
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.damagetype")]
    public sealed class SmolderPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.solvavan.smolder.survivor";
        public const string Version = "0.7.10";
        internal static ManualLogSource Log;
        internal static BuffDef PracticeBuff;
        internal static BuffDef ScorchBuff;
        internal static DamageAPI.ModdedDamageType PrimaryDamage;

        private void Awake()
        {
            Log = Logger;
            try {
                SmolderLanguage.Install();
                SmolderIcons.Initialize();

                SmolderAudio.Volume = Config.Bind("Audio", "Volume", .85f,
                    "Smolder sound volume (0 to 1), multiplied by the game master and SFX volumes.").Value;
                SmolderAudio.Load();
                SmolderExecuteAudio.Register();
                SmolderAudio.VoiceVolume = Config.Bind("Audio", "VoiceVolume", .85f,
                    "English voice line volume (0 mutes voices without muting sound effects).").Value;
                SmolderVfx.Load();
                PrimaryDamage = DamageAPI.ReserveDamageType();

                SmolderProjectiles.Register();
                SmolderSurvivor.Register();
                GlobalEventManager.onCharacterDeathServer += OnVoiceDeath;
                CharacterBody.onBodyStartGlobal += OnBodyStart;
                Log.LogInfo("Smolder registered as a survivor (version " + Version + ").");
            } catch (Exception exception) {
                Log.LogError("Smolder initialization failed: " + exception);
            }
        }

        private void OnDestroy() { SmolderAudio.Shutdown(); GlobalEventManager.onCharacterDeathServer -= OnVoiceDeath; CharacterBody.onBodyStartGlobal -= OnBodyStart; }

    /// <summary>
    /// This handler receives every server-side character death. A dying Smolder plays its death
    /// line, and a Smolder credited with the kill says a "Kill" line.
    /// </summary>
    private static void OnVoiceDeath(DamageReport report)
    {
        if (report == null) return;
        if (report.victimBody != null) {
            SmolderVoice voice = report.victimBody.GetComponent<SmolderVoice>();
            if (voice != null) voice.Die();
        }
        if (report.attackerBody != null) {
            SmolderVoice killer = report.attackerBody.GetComponent<SmolderVoice>();
            if (killer != null) killer.Say("Kill", 15f, false);
        }
    }

        private static void OnBodyStart(CharacterBody body)
        {
            // Handles both first spawn and bodies swapped in after
            // CharacterMaster.OnBodyStart has already run.
            if (body != null && body.bodyIndex == BodyCatalog.FindBodyIndex("SmolderBody") &&
                    body.GetComponent<SmolderVoice>() == null) {
                body.gameObject.AddComponent<SmolderVoice>();
            }
            // The voice component is added wherever a body starts, but restoring stacks happens
            // only on the server. The buff count is set from the master's stored count, so a new
            // body starts with the earlier practice total.
            if (!UnityEngine.Networking.NetworkServer.active || body == null ||
                    body.bodyIndex != BodyCatalog.FindBodyIndex("SmolderBody") ||
                    body.master == null) return;
            SmolderProgress progress = body.master.GetComponent<SmolderProgress>();
            if (progress != null) body.SetBuffCount(PracticeBuff.buffIndex, progress.Count);
        }

        internal static void AddStacks(CharacterBody body, int count)
        {
            if (!UnityEngine.Networking.NetworkServer.active || body == null ||
                    body.master == null || PracticeBuff == null) return;
            SmolderProgress progress = body.master.GetComponent<SmolderProgress>();
            if (progress == null) progress = body.master.gameObject.AddComponent<SmolderProgress>();
            // If the body's current buff count is higher than the stored count, that higher count
            // is adopted before adding.
            progress.Count = Mathf.Max(progress.Count, body.GetBuffCount(PracticeBuff));
            // The sum is done in long and capped, so int.MaxValue - 1 plus 5 stays at int.MaxValue
            // instead of wrapping negative.
            progress.Count = (int)Math.Min(int.MaxValue, (long)progress.Count + count);
            body.SetBuffCount(PracticeBuff.buffIndex, progress.Count);
        }

        internal static int Stacks(CharacterBody body)
        {
            // This reads the body's buff, not the master's stored count. It returns 0 for a null
            // body or before PracticeBuff is set.
            return body != null && PracticeBuff != null ? body.GetBuffCount(PracticeBuff) : 0;
        }
    }
}
