/*
 * Mixes mono float clips into an interleaved stereo 48 kHz IEEE float stream for NAudio. Add
 * registers a voice with per-channel gains and a step equal to the source rate over 48000. Read
 * walks every live voice under the same lock, interpolates linearly between neighbouring samples,
 * adds the result scaled into the left and right slots, and removes finished voices. A returned
 * voice's gains and Done flag are volatile, so another thread can change them.
 */
using System;
using System.Collections.Generic;
using NAudio.Wave;

namespace Solvavan.Smolder {
/// <summary>Stereo 48 kHz float mixer for mono clips with linear resampling.</summary>
internal sealed class SmolderPcmMixer : ISampleProvider
{
    private readonly List<Voice> voices = new List<Voice>();
    public NAudio.Wave.WaveFormat WaveFormat { get; } =
        NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

    internal Voice Add(float[] samples, int rate, float left, float right)
    {
        if (samples.Length == 0 || rate <= 0) throw new ArgumentException("Invalid PCM clip");
        // Step is the number of source samples advanced per output frame. A 24000 Hz clip gets
        // 0.5, so each source sample spans two output frames.
        Voice voice = new Voice { Samples = samples, Step = rate / 48000d };
        voice.Left = left;
        voice.Right = right;
        lock (voices) {
            // Drop the oldest voice once the mixer is full.
            if (voices.Count >= 32) {
                voices[0].Done = true;
                voices.RemoveAt(0);
            }
            voices.Add(voice);
        }
        return voice;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        Array.Clear(buffer, offset, count);
        lock (voices) {
            // Iterating backwards lets RemoveAt drop a voice without skipping the one after it.
            for (int index = voices.Count - 1; index >= 0; index--) {
                Voice voice = voices[index];
                if (voice.Done) {
                    voices.RemoveAt(index);
                    continue;
                }
                // The index steps by two because left and right samples interleave. An odd
                // trailing slot gets no voice data.
                for (int i = 0; i + 1 < count && voice.Position < voice.Samples.Length; i += 2) {
                    int sample = (int)voice.Position;
                    int next = Math.Min(sample + 1, voice.Samples.Length - 1);
                    // At Position 3.25 the value is Samples[3] plus a quarter of the way to
                    // Samples[4]. At the last sample, next clamps to the same index.
                    float value = voice.Samples[sample] + (voice.Samples[next] - voice.Samples[sample]) *
                        (float)(voice.Position - sample);
                    buffer[offset + i] += value * voice.Left;
                    buffer[offset + i + 1] += value * voice.Right;
                    voice.Position += voice.Step;
                }
                if (voice.Position >= voice.Samples.Length) {
                    voice.Done = true;
                    voices.RemoveAt(index);
                }
            }
        }
        for (int i = offset; i < offset + count; i++) {
            // Summed voices can exceed the range of -1 to 1, so each output sample is clamped.
            buffer[i] = Math.Max(-1f, Math.Min(1f, buffer[i]));
        }
        return count;
    }

    internal sealed class Voice
    {
        internal float[] Samples;
        internal double Position;
        internal double Step;
        internal volatile float Left;
        internal volatile float Right;
        internal volatile bool Done;
    }
}

}
