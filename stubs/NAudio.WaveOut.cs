// Stand-in for NAudio's Windows sound device (WaveOutEvent): pulls its provider in game time and records to a WAV file.
using System;
using System.IO;
using UnityEngine;

namespace NAudio.Wave
{
    public class WaveOutEvent : IDisposable
    {
        public static string RecordPath { get; set; }
        public static WaveOutEvent Current { get; private set; }

        IWaveProvider provider;
        WaveFileWriter writer;
        byte[] buffer = new byte[0];
        double pending;
        bool subscribed;

        /// <summary>
        /// DesiredLatency and NumberOfBuffers are only stored in this stub and change nothing.
        /// NAudio uses them to size its playback buffers.
        /// </summary>
        public int DesiredLatency { get; set; } = 300;
        public int NumberOfBuffers { get; set; } = 2;
        public PlaybackState PlaybackState { get; private set; } = PlaybackState.Stopped;

        public void Init(IWaveProvider provider)
        {
            if (PlaybackState != PlaybackState.Stopped) throw new InvalidOperationException("Can't re-initialize during playback");
            this.provider = provider ?? throw new ArgumentNullException(nameof(provider));
        }

        public void Play()
        {
            if (provider == null) throw new InvalidOperationException("Must call Init first");
            if (writer == null && RecordPath != null)
            {
                string folder = Path.GetDirectoryName(Path.GetFullPath(RecordPath));
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                writer = new WaveFileWriter(RecordPath, provider.WaveFormat);
            }
            if (!subscribed) { Engine.FrameEnded += OnFrameEnded; subscribed = true; }
            PlaybackState = PlaybackState.Playing;
            Current = this;
        }

        public void Stop()
        {
            if (subscribed) { Engine.FrameEnded -= OnFrameEnded; subscribed = false; }
            writer?.Dispose();
            writer = null;
            pending = 0;
            PlaybackState = PlaybackState.Stopped;
        }

        public void Dispose()
        {
            Stop();
            provider = null;
            if (Current == this) Current = null;
        }

        /// <summary>
        /// NAudio sends audio to a Windows sound device on a background thread. This stub plays
        /// nothing: once per game frame it reads the provider in proportion to elapsed time and
        /// writes the bytes to a WAV file when RecordPath is set.
        /// </summary>
        void OnFrameEnded(float deltaTime)
        {
            WaveFormat format = provider.WaveFormat;
            pending += deltaTime * (double)format.AverageBytesPerSecond;
            int count = (int)Math.Round(pending);
            count -= count % Math.Max(1, format.BlockAlign);
            if (count <= 0) return;
            pending -= count;
            if (buffer.Length < count) buffer = new byte[count];
            int total = 0, read;
            while (total < count && (read = provider.Read(buffer, total, count - total)) > 0) total += read;
            if (writer == null || total == 0) return;
            writer.Write(buffer, 0, total);
            writer.Flush();
        }
    }
}
