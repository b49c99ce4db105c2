// The start: plays the plugin loader's and the game's part around the Smolder plug-in. It loads the
// plugin, shows its character-select display, spawns the local player's Smolder and a few enemies,
// then steps frames in real time and reads typed commands.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using NAudio.Wave;
using RoR2;
using RoR2.SurvivorMannequins;
using Solvavan.Smolder;
using UnityEngine;
using UnityEngine.AddressableAssets;

static class Program
{
    const string Usage = "commands: primary | secondary | utility | special | jump | move X Z | aim X Y Z | wait SECONDS | quit";

    static int Main(string[] args)
    {
        uint skin = 0;
        // A "--skin" flag given last, with nothing after it, is ignored and skin stays 0. A value
        // that is not an unsigned integer makes uint.Parse throw, and the program stops before
        // anything is built.
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "--skin" && i + 1 < args.Length) skin = uint.Parse(args[++i], CultureInfo.InvariantCulture);
        WaveOutEvent.RecordPath = Path.Combine(Directory.GetCurrentDirectory(), "smolder-audio.wav");

        // The ground is a 400 by 400 box one unit thick, centred at y = -0.5. Its top face
        // therefore lies at y = 0, so the spawn points below, all at y = 1, start one unit above
        // it.
        var ground = new GameObject("Ground") { layer = LayerIndex.world.intVal };
        ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();

        // The loader: a game object given the plugin, so that its Awake runs.
        new GameObject("BepInEx_Manager").AddComponent<SmolderPlugin>();
        // Looked up after the plugin object is added. If no survivor named Smolder is found, Main
        // returns exit code 1 before any player is spawned.
        SurvivorDef survivor = SurvivorCatalog.FindSurvivorDef("Smolder");
        if (survivor == null) return 1;

        // The slot shows the survivor for this user, marked as the local player. One 0.02 s step
        // runs the scene with the display in place, and the slot object is then destroyed before
        // the player is spawned.
        var user = new GameObject("LocalUser").AddComponent<NetworkUser>();
        user.isLocalPlayer = true;
        var slot = new GameObject("SurvivorMannequinSlot").AddComponent<SurvivorMannequinSlotController>();
        slot.networkUser = user;
        slot.ShowSurvivor(survivor);
        Console.WriteLine("Character select: " + Language.GetString(survivor.displayNameToken) + " shown in the local player's slot.");
        Engine.Step(0.02f);
        UnityEngine.Object.Destroy(slot.gameObject);

        var masterObject = new GameObject("PlayerMaster");
        CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
        master.bodyPrefab = survivor.bodyPrefab;
        master.teamIndex = TeamIndex.Player;
        master.skinIndex = skin;
        masterObject.AddComponent<PlayerCharacterMasterController>().networkUser = user;
        CharacterBody player = master.SpawnBody(new Vector3(0f, 1f, 0f), Quaternion.identity);

        GameObject enemyMaster = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoMonsterMaster.prefab").WaitForCompletion();
        // Three enemies stand 12, 15 and 18 units along +z. Each is rotated 180° about y so it
        // faces -z, back toward the player at the origin. The master prefab is loaded once and
        // instantiated once per place.
        foreach (Vector3 place in new[] { new Vector3(0f, 1f, 12f), new Vector3(3f, 1f, 15f), new Vector3(-3f, 1f, 18f) })
            UnityEngine.Object.Instantiate(enemyMaster).GetComponent<CharacterMaster>().SpawnBody(place, Quaternion.Euler(0f, 180f, 0f));

        var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        CameraRigController rig = new GameObject("CameraRig").AddComponent<CameraRigController>();
        rig.target = player.gameObject;
        rig.sceneCam = camera;

        GlobalEventManager.onServerDamageDealt += report => Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
            "{0} took {1:0.0} damage, health {2:0.0}/{3:0.0}", Name(report.victimBody), report.damageDealt, report.victim.health, report.victim.fullHealth));
        GlobalEventManager.onCharacterDeathServer += report => Console.WriteLine(Name(report.victimBody) + " died");
        HealthComponent.onCharacterHealServer += (health, amount) => Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
            "{0} healed {1:0.0}, health {2:0.0}/{3:0.0}", Name(health.body), amount, health.health, health.fullHealth));

        var commands = new BlockingCollection<string>();
        // Console.ReadLine blocks, so a background thread queues lines while the main loop keeps
        // stepping frames. At end of input, CompleteAdding marks the queue finished, which lets
        // the loop end once the queue is drained and any wait has passed. As a background thread,
        // it does not keep the process alive after quit.
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) commands.Add(line); commands.CompleteAdding(); }) { IsBackground = true }.Start();
        BuffIndex practiceBuff = BuffCatalog.FindBuffIndex("SolvavanSmolderPractice");
        // The tracking indicator is what a player sees over the primary's target.
        FieldInfo indicatorField = typeof(SmolderTargetTracker).GetField("indicator", BindingFlags.Instance | BindingFlags.NonPublic);
        // These hold the last printed values. marked starts null and practice starts at -1, so the
        // first frame always prints the indicator target and the stack count. seen holds effect
        // instance IDs, so each effect is printed once.
        string marked = null;
        var seen = new HashSet<int>();
        int practice = -1;
        float waitUntil = 0f, nextReport = 0f;
        var clock = Stopwatch.StartNew();
        double last = 0;
        InputBankTest input = player.inputBank;
        while (true)
        {
            // At most one command is taken per frame, and none until a pending wait has run out.
            // Commands after "wait 2" therefore apply two seconds of unscaled time later.
            if (Time.unscaledTime >= waitUntil && commands.TryTake(out string command))
            {
                string[] words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // A blank line is dropped with continue, which also skips this frame's step.
                if (words.Length == 0) continue;
                if (words[0] == "quit") break;
                if (!Run(words, input, ref waitUntil)) Console.WriteLine(Usage);
            }
            else if (commands.IsCompleted && Time.unscaledTime >= waitUntil) break;

            // Sleeps whatever is left of a 16 ms frame. If 5 ms have passed since the last step it
            // sleeps 11 ms; past 16 ms it sleeps 0.
            Thread.Sleep(Math.Max(0, 16 - (int)((clock.Elapsed.TotalSeconds - last) * 1000)));
            double now = clock.Elapsed.TotalSeconds;
            float fixedBefore = Time.fixedTime;
            // The step is the real time since the last one, capped at 0.1 s, so after a 0.3 s
            // stall the game advances only 0.1 s. fixedTime is read before the step to tell
            // whether a fixed step ran.
            Engine.Step((float)Math.Min(0.1, now - last));
            last = now;
            // A press lasts until the game has seen it in a fixed step.
            if (Time.fixedTime > fixedBefore) foreach (var button in new[] { input.skill1, input.skill2, input.skill3, input.skill4 }) button.down = false;

            // Each new effect prints once, its name shortened by removing "(Clone)", then
            // "_EffectPrefab", then "Prefab".
            foreach (EffectComponent effect in Engine.Live<EffectComponent>())
                if (seen.Add(effect.GetInstanceID())) Console.WriteLine("effect " + effect.name.Replace("(Clone)", "").Replace("_EffectPrefab", "").Replace("Prefab", ""));
            // The tracker's private indicator field is read by reflection each frame. A missing or
            // inactive indicator, or one without a target transform, reports "nothing". A line
            // prints only when the reported target changes.
            var indicator = (Indicator)indicatorField.GetValue(player.GetComponent<SmolderTargetTracker>());
            string mark = indicator != null && indicator.active && indicator.targetTransform ? Name(indicator.targetTransform.GetComponentInParent<CharacterBody>()) : "nothing";
            if (mark != marked) Console.WriteLine("target indicator on " + (marked = mark));
            int stacks = player.GetBuffCount(practiceBuff);
            if (stacks != practice) Console.WriteLine("Dragon Practice: " + (practice = stacks));
            // While the player is airborne with nonzero vertical speed, height and speed print at
            // most every 0.25 s of unscaled time.
            if (!player.characterMotor.isGrounded && player.characterMotor.velocity.y != 0f && Time.unscaledTime >= nextReport)
            {
                nextReport = Time.unscaledTime + 0.25f;
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "airborne: height {0:0.00} m, vertical speed {1:0.00} m/s",
                    player.footPosition.y, player.characterMotor.velocity.y));
            }
        }
        WaveOutEvent.Current?.Dispose();
        return 0;
    }

    /// <summary>
    /// A null or destroyed body, which Unity's bool conversion treats as false, is named "?".
    /// Otherwise the clone suffix is removed and the instance ID appended, so two enemies from one
    /// prefab print apart.
    /// </summary>
    static string Name(CharacterBody body) => body ? body.name.Replace("(Clone)", "") + "#" + body.GetInstanceID() : "?";

    static bool Run(string[] words, InputBankTest input, ref float waitUntil)
    {
        // The caller has already dropped empty lines, so words holds at least the command word.
        // Every further word must parse as an invariant-culture float, or the whole line fails and
        // Usage is printed.
        float[] numbers = new float[words.Length - 1];
        for (int i = 1; i < words.Length; i++)
            if (!float.TryParse(words[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i - 1])) return false;
        switch (words[0])
        {
            // A skill command only sets the button down; the main loop clears it after the next
            // fixed step.
            case "primary" when numbers.Length == 0: input.skill1.down = true; return true;
            case "secondary" when numbers.Length == 0: input.skill2.down = true; return true;
            case "utility" when numbers.Length == 0: input.skill3.down = true; return true;
            case "special" when numbers.Length == 0: input.skill4.down = true; return true;
            // jump flips the held state rather than pressing once: the first "jump" holds it, and
            // the next releases it.
            case "jump" when numbers.Length == 0: input.jump.down = !input.jump.down; return true;
            case "move" when numbers.Length == 2: input.moveVector = new Vector3(numbers[0], 0f, numbers[1]); return true;
            // A zero vector is rejected because it has no direction. "aim 0 0 2" sets the aim to
            // (0, 0, 1).
            case "aim" when numbers.Length == 3 && new Vector3(numbers[0], numbers[1], numbers[2]).sqrMagnitude > 0f:
                input.aimDirection = new Vector3(numbers[0], numbers[1], numbers[2]).normalized; return true;
            // waitUntil is an absolute unscaled time: "wait 1.5" at time 10 holds commands until
            // 11.5. A negative number sets a time already passed, so nothing is held.
            case "wait" when numbers.Length == 1: waitUntil = Time.unscaledTime + numbers[0]; return true;
            default: return false;
        }
    }
}
