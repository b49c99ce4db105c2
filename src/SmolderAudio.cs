/*
 * Plays WAV cues through its own output device rather than the engine's audio. Load decodes every
 * 16-bit PCM file in the plugin's audio folder into mono samples, opens a mixer-fed device, and
 * creates a persistent listener object. Play calls add mixer voices at zero gain and record them
 * as emitters. Each frame, the listener reads the game's volume settings and a camera, then sets
 * every emitter's left and right gain from distance and side, and drops finished voices. If no
 * device was opened, every Play call does nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using RoR2;
using System.Reflection;
using UnityEngine;

namespace Solvavan.Smolder {
    internal static class SmolderAudio {
        /// <summary>
        /// Samples are mono, scaled from 16-bit values into −1 to 1.
        /// </summary>
        sealed class Clip { internal float[] Samples; internal int Rate; }
        /// <summary>
        /// Menu emitters ignore position and the camera; Follow, when set, moves Position each
        /// frame.
        /// </summary>
        sealed class Emitter { internal SmolderPcmMixer.Voice Voice; internal Vector3 Position; internal Transform Follow; internal float Gain; internal bool Menu; }
        static readonly Dictionary<string, Clip> clips = new Dictionary<string, Clip>();
        static readonly List<Emitter> emitters = new List<Emitter>();
        static SmolderPcmMixer mixer;
        static WaveOutEvent device;
        internal static float Volume = 0.85f;
        internal static float VoiceVolume = 0.85f;
        /// <summary>
        /// Sorted cue names that begin with "VO_", the group, and an underscore.
        /// </summary>
        internal static string[] VoiceChoices(string group) {
            List<string> choices = new List<string>();
            foreach (string cue in clips.Keys) if (cue.StartsWith("VO_" + group + "_")) choices.Add(cue);
            choices.Sort(); return choices.ToArray();
        }
        /// <summary>
        /// Starts silent and gets its gain on the next Update. The voice follows the body and keeps
        /// the VoiceVolume read at this moment. Returns null when there is no device or no such
        /// cue.
        /// </summary>
        internal static SmolderPcmMixer.Voice PlayVoice(string name, CharacterBody body) {
            if (device == null || !clips.TryGetValue(name, out Clip clip)) return null;
            var voice = mixer.Add(clip.Samples, clip.Rate, 0f, 0f);
            emitters.Add(new Emitter { Voice = voice, Position = body.corePosition, Follow = body.transform, Gain = Mathf.Clamp01(VoiceVolume) });
            return voice;
        }
        internal static void Load() {
            // Files are read from Assets/Smolder/Audio beside the plugin assembly; each file name
            // without its extension becomes the cue key.
            string folder = Path.Combine(Path.GetDirectoryName(typeof(SmolderPlugin).Assembly.Location), "Assets", "Smolder", "Audio");
            foreach (string file in Directory.GetFiles(folder, "*.wav")) {
                using (var reader = new WaveFileReader(file)) {
                    // A file that is not 16-bit PCM throws, which ends loading at that file.
                    if (reader.WaveFormat.Encoding != WaveFormatEncoding.Pcm || reader.WaveFormat.BitsPerSample != 16) throw new InvalidDataException("PCM16 required: " + file);
                    int channels = reader.WaveFormat.Channels;
                    byte[] raw = new byte[reader.Length];
                    // Read can return fewer bytes than requested, so reading repeats until the
                    // buffer is full or the stream ends.
                    int total = 0, read;
                    while (total < raw.Length && (read = reader.Read(raw, total, raw.Length - total)) > 0) total += read;
                    // Averages all channels into one sample per frame: a stereo frame of 16384 and
                    // 16384 gives 0.5, and 16384 with −16384 gives 0.
                    float[] mono = new float[total / (2 * channels)];
                    for (int i = 0; i < mono.Length; i++) for (int c = 0; c < channels; c++)
                            mono[i] += BitConverter.ToInt16(raw, (i * channels + c) * 2) / (32768f * channels);
                    clips.Add(Path.GetFileNameWithoutExtension(file), new Clip { Samples = mono, Rate = reader.WaveFormat.SampleRate });
                }
            }
            // In batch mode no device or listener is created, so device stays null and every play
            // call returns early.
            if (!Application.isBatchMode) {
                try {
                    mixer = new SmolderPcmMixer();
                    device = new WaveOutEvent { DesiredLatency = 70, NumberOfBuffers = 3 };
                    // The mixer is converted to 16-bit output; on failure device is reset to null
                    // and audio stays off.
                    device.Init(new SampleToWaveProvider16(mixer));
                    device.Play();
                } catch (Exception exception) {
                    device?.Dispose(); device = null;
                    SmolderPlugin.Log.LogError("Smolder audio output unavailable: " + exception);
                }
                // Kept across scene loads; its Update drives the gains each frame, and destroying
                // it shuts the device down.
                var host = new GameObject("SmolderAudio");
                UnityEngine.Object.DontDestroyOnLoad(host);
                host.AddComponent<SmolderAudioListener>();
            }
            SmolderPlugin.Log.LogInfo("LoL sounds loaded: " + clips.Count);
        }
        /// <summary>
        /// Silently ignored when there is no device or the cue is unknown.
        /// </summary>
        internal static void Play(string name, Vector3 position, float gain = 1f, Transform follow = null) {
            if (device == null || !clips.TryGetValue(name, out Clip clip)) return;
            var emitter = new Emitter { Position = position, Follow = follow, Gain = gain, Voice = mixer.Add(clip.Samples, clip.Rate, 0f, 0f) };
            emitters.Add(emitter);
        }
        /// <summary>
        /// Plays the "Select" cue as a menu emitter with no position.
        /// </summary>
        internal static SmolderPcmMixer.Voice PlaySelection() {
            if (device == null || !clips.TryGetValue("Select", out Clip clip)) return null;
            var voice = mixer.Add(clip.Samples, clip.Rate, 0f, 0f);
            emitters.Add(new Emitter { Voice = voice, Gain = 1f, Menu = true });
            return voice;
        }
        internal static void Update(Camera camera, float gameVolume, bool audible) {
            // Walks backwards so RemoveAt does not skip the next emitter.
            for (int i = emitters.Count - 1; i >= 0; i--) {
                var emitter = emitters[i];
                if (emitter.Voice.Done) { emitters.RemoveAt(i); continue; }
                if (emitter.Menu) {
                    // Menu sounds are silenced while the application is not focused.
                    float focusGain = Application.isFocused ? Mathf.Clamp01(Volume) * emitter.Gain * gameVolume * 0.65f : 0f;
                    emitter.Voice.Left = emitter.Voice.Right = focusGain;
                    continue;
                }
                if (emitter.Follow != null) emitter.Position = emitter.Follow.position;
                Vector3 offset = camera != null ? emitter.Position - camera.transform.position : Vector3.zero;
                float distance = offset.magnitude;
                // Full volume within 8 units, falling linearly to zero at 100: 54 units gives 1 −
                // 46/92 = 0.5.
                float fade = Mathf.Clamp01(1f - Mathf.Max(0f, distance - 8f) / 92f);
                float side = camera != null ? Vector3.Dot(offset.normalized, camera.transform.right) : 0f;
                float gain = audible && camera != null ? Mathf.Clamp01(Volume) * emitter.Gain * gameVolume * fade * 0.65f : 0f;
                // Equal-power pan: side 0 gives both channels about 0.707 of gain, and side 1
                // sends all of it to the right.
                emitter.Voice.Left = gain * Mathf.Sqrt((1f - side) * 0.5f);
                emitter.Voice.Right = gain * Mathf.Sqrt((1f + side) * 0.5f);
            }
        }
        /// <summary>
        /// Attaches a component that plays the cue at the spawned object's position and then
        /// follows it.
        /// </summary>
        internal static void Add(GameObject prefab, string cue, float gain = 1f) {
            var sound = prefab.AddComponent<SmolderSoundOnSpawn>(); sound.Cue = cue; sound.Gain = gain;
        }
        internal static void Shutdown() {
            // Loaded clips are kept; only the device and the current emitters are released.
            device?.Dispose(); device = null; emitters.Clear();
        }
    }
    public sealed class SmolderSoundOnSpawn : MonoBehaviour { public string Cue; public float Gain = 1f; void Start() => SmolderAudio.Play(Cue, transform.position, Gain, transform); }
    public sealed class SmolderAudioListener : MonoBehaviour {
        /// <summary>
        /// Reads private static settings by reflection; if a field is absent, the lookup gives null
        /// and that volume counts as 1.
        /// </summary>
        static readonly FieldInfo master = typeof(AudioManager).GetField("cvVolumeMaster", BindingFlags.Static | BindingFlags.NonPublic);
        static readonly FieldInfo sfx = typeof(AudioManager).GetField("cvVolumeSfx", BindingFlags.Static | BindingFlags.NonPublic);
        float gameVolume = 1f;
        float nextCheck;
        /// <summary>
        /// Treats the setting's text as a percent, so "50" gives 0.5. Any missing piece or parse
        /// failure gives 1.
        /// </summary>
        static float ReadVolume(FieldInfo field) {
            object setting = field?.GetValue(null);
            string text = setting?.GetType().GetMethod("GetString")?.Invoke(setting, null) as string;
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? Mathf.Clamp01(value / 100f) : 1f;
        }
        void Update() {
            if (Time.unscaledTime >= nextCheck) {
                // Polls the settings every quarter second of real time, which keeps running while
                // the game is paused.
                nextCheck = Time.unscaledTime + 0.25f;
                gameVolume = ReadVolume(master) * ReadVolume(sfx);
            }
            Camera camera = Camera.main;
            if (camera == null) foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList) if (rig.sceneCam != null && rig.sceneCam.isActiveAndEnabled) { camera = rig.sceneCam; break; }
            // Positional sounds mute when the game is unfocused or time is stopped; menu sounds
            // follow only focus.
            SmolderAudio.Update(camera, gameVolume, Application.isFocused && Time.timeScale > 0f);
        }
        void OnDestroy() => SmolderAudio.Shutdown();
    }
}
