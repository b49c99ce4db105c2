/*
 * Checks the audio path. It covers cue loudness over distance, gain and panning, the PCM mixer's
 * resampling and limits, and WAV loading. It uses reflection on SmolderAudio's private static
 * "clips" dictionary, either to replace every clip's samples with a known signal or to clear the
 * dictionary before a reload. Mixed output is read back with NAudio from the file at
 * WaveOutEvent.RecordPath. Tests that change volume, the camera, focus or batch mode set them back
 * afterwards, because the "Game" collection shares that state with the other tests.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using NAudio.Wave;
using RoR2;
using UnityEngine;
using Xunit;

namespace Solvavan.Smolder.Tests
{
    [Collection("Game")]
    public class SoundTests
    {
        /// <summary>
        /// One flag set covers both the static clips field and the instance Samples and Rate fields
        /// of each clip.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static IDictionary Clips => (IDictionary)typeof(SmolderAudio).GetField("clips", Hidden).GetValue(null);

        /// <summary>
        /// Reads the whole recording into memory and returns its interleaved samples, cut to the
        /// count actually read.
        /// </summary>
        static float[] Recorded()
        {
            using var reader = new WaveFileReader(new MemoryStream(File.ReadAllBytes(WaveOutEvent.RecordPath)));
            var samples = new float[reader.SampleCount * reader.WaveFormat.Channels];
            int read = reader.ToSampleProvider().Read(samples, 0, samples.Length);
            return samples.Take(read).ToArray();
        }

        /// <summary>
        /// DefaultIfEmpty makes the result 0 when nothing was recorded after start, instead of Max
        /// throwing.
        /// </summary>
        static float LoudestAfter(int start) => Recorded().Skip(start).Select(Math.Abs).DefaultIfEmpty().Max();

        static void WriteWav(string path, WaveFormat format, byte[] data)
        {
            using var writer = new WaveFileWriter(path, format);
            writer.Write(data, 0, data.Length);
        }

        [Fact]
        public void PrimaryCuesAreRecordedLouderNearTheCameraAndSilentAtVolumeZero()
        {
            using var arena = new Arena();
            Assert.Equal(0.5f, SmolderAudio.Volume);
            Assert.Equal(0.7f, SmolderAudio.VoiceVolume);
            foreach (object clip in Clips.Values)
                clip.GetType().GetField("Samples", Hidden).SetValue(clip, Enumerable.Range(0, 14400).Select(i => i / 24 % 2 == 0 ? 0.5f : -0.5f).ToArray());
            CharacterBody player = arena.Player(new Vector3(0f, 1f, 0f));
            arena.Enemy(new Vector3(0f, 1f, 10f), 1000f);
            Transform camera = Game.Camera.transform;
            float Cast(Vector3 cameraPosition)
            {
                camera.position = cameraPosition;
                // The 2.5 s wait lets the primary recharge and the previous cue finish before the
                // new cast.
                Arena.Step(2.5f);
                // Records where the recording ends before this cast, so only its own cue is
                // measured.
                int start = Recorded().Length;
                Arena.Press(player.inputBank.skill1);
                Arena.Step(1f);
                return LoudestAfter(start);
            }
            try
            {
                float near = Cast(new Vector3(0f, 2f, -3f));
                float far = Cast(new Vector3(0f, 2f, -75f));
                Assert.True(far > 0f);
                // A camera 3 m away gives more than twice the peak of one 75 m away.
                Assert.True(near > 2f * far);
                SmolderAudio.Volume = 0f;
                Assert.Equal(0f, Cast(new Vector3(0f, 2f, -3f)));
            }
            finally { SmolderAudio.Volume = 0.5f; camera.position = Vector3.zero; }
        }

        [Fact]
        public void GainFadesWithDistancePansBySideAndStopsWhenUnfocusedOrPaused()
        {
            using var arena = new Arena();
            CharacterBody body = arena.Player(new Vector3(0f, 1f, 5f));
            Arena.Step(0.1f);
            Camera camera = Game.Camera;
            camera.transform.position = new Vector3(0f, 1f, 0f);
            SmolderPcmMixer.Voice voice = SmolderAudio.PlayVoice("VO_Q_1", body);
            // The full gain multiplies Volume 0.5, VoiceVolume 0.7, the 0.8 passed to Update and a
            // further 0.65.
            float full = 0.5f * 0.7f * 0.8f * 0.65f;
            SmolderAudio.Update(camera, 0.8f, true);
            // A source straight ahead is centred, so each side gets the full gain times √0.5.
            Assert.Equal(full * Mathf.Sqrt(0.5f), voice.Left, 4);
            Assert.Equal(voice.Left, voice.Right, 4);
            body.transform.position = new Vector3(0f, 1f, 54f);
            SmolderAudio.Update(camera, 0.8f, true);
            // At 54 m the gain halves while the pan stays centred.
            Assert.Equal(full * 0.5f * Mathf.Sqrt(0.5f), voice.Left, 4);
            body.transform.position = new Vector3(5f, 1f, 0f);
            SmolderAudio.Update(camera, 0.8f, true);
            Assert.Equal(0f, voice.Left, 4);
            // A source directly to the side pans fully right: left 0 and right the full gain.
            Assert.Equal(full, voice.Right, 4);
            SmolderAudio.Update(camera, 0.8f, false);
            // With false as the last argument, the voice is silenced.
            Assert.Equal(0f, voice.Right);

            SmolderPcmMixer.Voice menu = SmolderAudio.PlaySelection();
            SmolderAudio.Update(camera, 0.8f, false);
            // The selection sound still plays with false, at 0.5 × 0.8 × 0.65, without the voice
            // volume or a pan.
            Assert.Equal(0.5f * 0.8f * 0.65f, menu.Left, 4);
            Application.isFocused = false;
            SmolderAudio.Update(camera, 0.8f, true);
            Application.isFocused = true;
            // Losing focus silences even the menu sound.
            Assert.Equal(0f, menu.Left);
            // Marking both voices done stops them so they don't reach later tests.
            menu.Done = voice.Done = true;
        }

        [Fact]
        public void MixerResamplesLimitsVoicesAndClamps()
        {
            var mixer = new SmolderPcmMixer();
            var buffer = new float[6];
            mixer.Add(new[] { 0f, 1f, 1f }, 24000, 1f, 0.5f);
            mixer.Read(buffer, 0, 6);
            // A 24000 Hz clip is read at twice its rate: the middle frame interpolates 0.5, then
            // gains of 1 left and 0.5 right are applied.
            Assert.Equal(new[] { 0f, 0f, 0.5f, 0.25f, 1f, 0.5f }, buffer);
            mixer.Add(new[] { 0.8f, 0.8f }, 48000, 1f, 1f);
            mixer.Add(new[] { 0.8f, 0.8f }, 48000, 1f, 1f);
            mixer.Read(buffer, 0, 2);
            // Two 0.8 voices sum to 1.6, which is clamped to 1.
            Assert.Equal(1f, buffer[0]);
            SmolderPcmMixer.Voice first = mixer.Add(new[] { 1f }, 48000, 0f, 0f);
            for (int i = 0; i < 32; i++) mixer.Add(new[] { 1f }, 48000, 0f, 0f);
            // Adding 32 more voices pushes the first one out.
            Assert.True(first.Done);
            // An empty sample array is rejected.
            Assert.Throws<ArgumentException>(() => mixer.Add(new float[0], 48000, 1f, 1f));
        }

        [Fact]
        public void LoadDownMixesStereoRejectsOtherFormatsAndTheListenerShutsTheOutput()
        {
            // The test WAVs go into the Assets/Smolder/Audio folder beside the plugin assembly,
            // where Load reads them.
            string folder = Path.Combine(Path.GetDirectoryName(typeof(SmolderPlugin).Assembly.Location), "Assets", "Smolder", "Audio");
            string stereo = Path.Combine(folder, "zz_stereo.wav"), bad = Path.Combine(folder, "zz_bad.wav");
            Application.isBatchMode = true;
            try
            {
                // The left channel holds 0x4000, which is 0.5 of full scale, and the right holds
                // 0, so the down-mix averages them to 0.25.
                WriteWav(stereo, new WaveFormat(22050, 16, 2), new byte[] { 0, 0x40, 0, 0, 0, 0x40, 0, 0 });
                Clips.Clear();
                SmolderAudio.Load();
                // Clips are keyed by file name without extension.
                object clip = Clips["zz_stereo"];
                Assert.Equal(new[] { 0.25f, 0.25f }, (float[])clip.GetType().GetField("Samples", Hidden).GetValue(clip));
                // The file's own 22050 Hz rate is stored, not converted at load.
                Assert.Equal(22050, (int)clip.GetType().GetField("Rate", Hidden).GetValue(clip));
                WriteWav(bad, new WaveFormat(22050, 8, 1), new byte[] { 128, 128 });
                Clips.Clear();
                // An 8-bit file makes the whole Load fail, and the message names the file.
                Assert.Contains("zz_bad.wav", Assert.Throws<InvalidDataException>(SmolderAudio.Load).Message);
            }
            finally
            {
                File.Delete(stereo);
                File.Delete(bad);
                Application.isBatchMode = false;
            }
            Assert.NotNull(WaveOutEvent.Current);
            UnityEngine.Object.DestroyImmediate(GameObject.Find("SmolderAudio"));
            // Destroying the SmolderAudio object shuts the output.
            Assert.Null(WaveOutEvent.Current);
            Clips.Clear();
            SmolderAudio.Load();
            // A fresh Load opens the output again for the tests that follow.
            Assert.NotNull(WaveOutEvent.Current);
        }
    }
}
