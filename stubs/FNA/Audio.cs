/*
 * Stand-in for FNA (not the real library): sound effects and their instances. They keep their
 * samples, volume, pitch and play state, and play nothing; a sound that isn't looped counts as
 * stopped once its length has gone by while playing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Microsoft.Xna.Framework.Audio
{
    public enum SoundState { Playing = 0, Paused = 1, Stopped = 2 }

    public enum AudioChannels { Mono = 1, Stereo = 2 }

    /// <summary>16-bit PCM samples at a rate, in one or two channels.</summary>
    public class SoundEffect : IDisposable
    {
        public SoundEffect(byte[] buffer, int sampleRate, AudioChannels channels)
        {
            Buffer = buffer;
            SampleRate = sampleRate;
            Channels = channels;
        }

        public byte[] Buffer { get; private set; }
        public int SampleRate { get; private set; }
        public AudioChannels Channels { get; private set; }
        public bool IsDisposed { get; private set; }

        public TimeSpan Duration
        {
            get { return TimeSpan.FromSeconds((double)Buffer.Length / (2 * (int)Channels * SampleRate)); }
        }

        public SoundEffectInstance CreateInstance() { return new SoundEffectInstance(this); }

        /// <summary>Starts a fire-and-forget instance.</summary>
        public bool Play()
        {
            CreateInstance().Play();
            return true;
        }

        /// <summary>A sound from a RIFF WAVE stream of 16-bit PCM.</summary>
        public static SoundEffect FromStream(Stream stream)
        {
            var reader = new BinaryReader(stream);
            if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("not a RIFF file");
            reader.ReadInt32();
            if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("not a WAVE file");
            int channels = 0, rate = 0, bits = 0;
            byte[] data = null;
            while (data == null)
            {
                string chunk = new string(reader.ReadChars(4));
                int length = reader.ReadInt32();
                if (chunk == "fmt ")
                {
                    int format = reader.ReadInt16();
                    channels = reader.ReadInt16();
                    rate = reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadInt16();
                    bits = reader.ReadInt16();
                    // FNA's FromStream also reads 8-bit PCM WAVE files, which this check rejects;
                    // only 16-bit PCM gets past it here.
                    if (format != 1 || bits != 16) throw new InvalidDataException("only 16-bit PCM WAVE files are read");
                    reader.ReadBytes(length - 16);
                }
                else if (chunk == "data") data = reader.ReadBytes(length);
                else reader.ReadBytes(length);
                if (length % 2 == 1 && data == null) reader.ReadByte();
            }
            return new SoundEffect(data, rate, (AudioChannels)channels);
        }

        public void Dispose() { IsDisposed = true; }
    }

    public class SoundEffectInstance : IDisposable
    {
        private readonly SoundEffect effect;
        private readonly Stopwatch played = new Stopwatch();
        private SoundState state = SoundState.Stopped;

        internal SoundEffectInstance(SoundEffect effect) { this.effect = effect; Volume = 1f; }

        public float Volume { get; set; }
        public float Pitch { get; set; }
        public bool IsLooped { get; set; }
        public bool IsDisposed { get; private set; }

        public SoundState State
        {
            get
            {
                // Nothing is heard, so the sound ends when its length has passed at its pitch.
                if (state == SoundState.Playing && !IsLooped && effect != null
                    && played.Elapsed.TotalSeconds * Math.Pow(2.0, Pitch) >= effect.Duration.TotalSeconds)
                    Stop();
                return state;
            }
        }

        public void Play()
        {
            if (State == SoundState.Playing) return;
            if (state == SoundState.Stopped) played.Reset();
            played.Start();
            state = SoundState.Playing;
        }

        public void Pause()
        {
            if (State != SoundState.Playing) return;
            played.Stop();
            state = SoundState.Paused;
        }

        public void Resume()
        {
            if (state != SoundState.Paused) return;
            played.Start();
            state = SoundState.Playing;
        }

        public virtual void Stop()
        {
            played.Stop();
            state = SoundState.Stopped;
        }

        public void Dispose()
        {
            Stop();
            IsDisposed = true;
        }
    }

    /// <summary>A streamed sound: the buffers submitted wait in a queue, as nothing plays them, until Stop.</summary>
    public sealed class DynamicSoundEffectInstance : SoundEffectInstance
    {
        private readonly Queue<byte[]> queued = new Queue<byte[]>();

        public DynamicSoundEffectInstance(int sampleRate, AudioChannels channels) : base(null)
        {
            SampleRate = sampleRate;
            Channels = channels;
        }

        public int SampleRate { get; private set; }
        public AudioChannels Channels { get; private set; }
        public int PendingBufferCount { get { return queued.Count; } }

        public void SubmitBuffer(byte[] buffer) { SubmitBuffer(buffer, 0, buffer.Length); }

        public void SubmitBuffer(byte[] buffer, int offset, int count)
        {
            var copy = new byte[count];
            Array.Copy(buffer, offset, copy, 0, count);
            queued.Enqueue(copy);
        }

        public override void Stop()
        {
            base.Stop();
            queued.Clear();
        }

        private DateTime headStarted;

        /// <summary>Takes off the buffers whose playing time has passed: nothing is heard, but time is kept.</summary>
        private void Update()
        {
            var now = DateTime.UtcNow;
            if (State != SoundState.Playing || queued.Count == 0) { headStarted = now; return; }
            while (queued.Count > 0)
            {
                var length = TimeSpan.FromSeconds(queued.Peek().Length / (2.0 * (int)Channels * SampleRate));
                if (now - headStarted < length) break;
                headStarted += length;
                queued.Dequeue();
            }
        }
    }
}
