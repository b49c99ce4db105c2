/*
 * Shared test world: an xunit collection fixture builds it once, and every test class in the
 * "Game" collection runs against it one at a time. Game sets up a temp folder with an edited
 * config, points recorded audio at a wav file there, captures log messages into Log, adds a ground
 * box, and then loads SmolderPlugin on a manager object with a local user and a main camera. Arena
 * records what one test spawns and destroys it on Dispose, and it provides fixed 0.02 s stepping
 * and one-step button presses for driving the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using NAudio.Wave;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solvavan.Smolder.Tests
{
    /// <summary>
    /// Binds the "Game" collection name used by the test classes to one shared Game instance.
    /// </summary>
    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<Game> { }

    /// <summary>Loads the plugin once, as the loader does, into a world with ground, a local user and a camera.</summary>
    public sealed class Game
    {
        /// <summary>
        /// Filled by the BepInEx logger hook; LoadTests searches it for the plugin's load messages.
        /// </summary>
        internal static readonly List<string> Log = new List<string>();
        internal static string Folder;
        internal static NetworkUser LocalUser;
        internal static Camera Camera;

        public Game()
        {
            // All files the run writes (config, recorded audio, rig files from ModelTests) go
            // under this temp folder.
            Folder = Directory.CreateTempSubdirectory("smolder-tests").FullName;
            Paths.ConfigPath = Path.Combine(Folder, "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            // A user's edited config: the plugin must read these values.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, SmolderPlugin.Guid + ".cfg"), "[Audio]\nVolume = 0.5\nVoiceVolume = 0.7\n");
            WaveOutEvent.RecordPath = Path.Combine(Folder, "audio.wav");
            BepInEx.Logging.Logger.MessageLogged += (level, source, text) => Log.Add(text);
            // A 2000 x 1 x 2000 box centred at y = -0.5 puts the walkable surface at y = 0 on the
            // world layer.
            var ground = new GameObject("Ground") { layer = LayerIndex.world.intVal };
            ground.AddComponent<BoxCollider>().size = new Vector3(2000f, 1f, 2000f);
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
            // The config file is already in place here, so the plugin can read the edited volume
            // values when it loads.
            new GameObject("BepInEx_Manager").AddComponent<SmolderPlugin>();
            LocalUser = new GameObject("LocalUser").AddComponent<NetworkUser>();
            LocalUser.isLocalPlayer = true;
            Camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        }
    }

    /// <summary>What one test spawns: removed again when the test ends.</summary>
    public sealed class Arena : IDisposable
    {
        /// <summary>
        /// May hold null entries, because Track adds null for objects that are neither GameObjects
        /// nor Components; Dispose skips them.
        /// </summary>
        readonly List<GameObject> spawned = new List<GameObject>();

        /// <summary>
        /// Spawns a SmolderBody on the player team with the given skin index. A non-local player
        /// gets a new tracked NetworkUser instead of the shared local user.
        /// </summary>
        internal CharacterBody Player(Vector3 position, uint skin = 0, bool local = true)
        {
            var masterObject = Track(new GameObject("PlayerMaster"));
            CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
            master.bodyPrefab = BodyCatalog.FindBodyPrefab("SmolderBody");
            master.teamIndex = TeamIndex.Player;
            master.skinIndex = skin;
            NetworkUser user = local ? Game.LocalUser : Track(new GameObject("RemoteUser")).AddComponent<NetworkUser>();
            masterObject.AddComponent<PlayerCharacterMasterController>().networkUser = user;
            return Body(master.SpawnBody(position, Quaternion.identity));
        }

        /// <summary>
        /// Clones the stock Commando monster master, loaded synchronously, and spawns its body
        /// turned 180 degrees to face -z, toward players placed near the origin. Both max health
        /// and current health are set, so the enemy starts full.
        /// </summary>
        internal CharacterBody Enemy(Vector3 position, float maxHealth = 110f)
        {
            GameObject template = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoMonsterMaster.prefab").WaitForCompletion();
            CharacterBody enemy = Body(Track(UnityEngine.Object.Instantiate(template)).GetComponent<CharacterMaster>().SpawnBody(position, Quaternion.Euler(0f, 180f, 0f)));
            enemy.baseMaxHealth = enemy.healthComponent.health = maxHealth;
            return enemy;
        }

        internal void Wall(Vector3 position, Vector3 size)
        {
            var wall = Track(new GameObject("Wall") { layer = LayerIndex.world.intVal });
            wall.AddComponent<BoxCollider>().size = size;
            wall.transform.position = position;
        }

        /// <summary>
        /// Crit chance is zeroed so damage does not vary between runs.
        /// </summary>
        internal CharacterBody Body(CharacterBody body)
        {
            Track(body.gameObject);
            body.baseCrit = 0f;
            return body;
        }

        internal T Track<T>(T item) where T : UnityEngine.Object
        {
            spawned.Add(item as GameObject ?? (item as Component)?.gameObject);
            return item;
        }

        internal static void Step(float seconds)
        {
            // Steps of 0.02 s until the requested time is covered. The 1e-4 slack absorbs float
            // drift: for 0.1 s, t reaches about 0.1 after five steps and stops, instead of taking
            // a sixth. Any positive time takes at least one step, and zero or negative takes none.
            for (float t = 0f; t < seconds - 1e-4f; t += 0.02f) Engine.Step(0.02f);
        }

        internal static void Press(InputBankTest.ButtonState button)
        {
            // The button is held for exactly one engine step, then released.
            button.down = true;
            Engine.Step(0.02f);
            button.down = false;
        }

        internal static List<string> Effects()
        {
            var names = new List<string>();
            // Returns effect names without the prefab-clone suffix, for comparing against catalog
            // names.
            foreach (EffectComponent effect in Engine.Live<EffectComponent>()) names.Add(effect.name.Replace("_EffectPrefab(Clone)", ""));
            return names;
        }

        public void Dispose()
        {
            foreach (GameObject item in spawned) if (item) UnityEngine.Object.DestroyImmediate(item);
            // Effects and projectiles spawned by the game are not tracked, so every live one is
            // destroyed here as well, to keep them from leaking into the next test.
            foreach (EffectComponent effect in Engine.Live<EffectComponent>()) UnityEngine.Object.DestroyImmediate(effect.gameObject);
            foreach (SmolderProjectile projectile in Engine.Live<SmolderProjectile>()) UnityEngine.Object.DestroyImmediate(projectile.gameObject);
            Engine.Step(0.02f);
        }
    }
}
