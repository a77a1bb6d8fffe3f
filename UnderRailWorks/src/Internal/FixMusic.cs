/*
 * Streams Ogg Vorbis files through FNA's dynamic sound instances for callers that hold only an
 * object handle. Create opens the file and registers it with one background thread, started on
 * first use. Every 20 ms that thread tops each playing instance up to three queued buffers of
 * about 100 ms of 16-bit PCM. The control calls share a per-instance lock with the thread. A null
 * or foreign handle makes each entry point do nothing or report 0.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework.Audio;
using NVorbis;

namespace UnderRailWorks.Internal
{
    /// <summary>
    /// Entry points for Ogg Vorbis music: each takes the object Create returned.
    /// Status is 0 for failed, 1 for paused, 2 for playing.
    /// </summary>
    public static class FixMusic
    {
        public static object Create(string file)
        {
            // A file that can't be opened gives a warning and null, which the other entry points
            // treat as failed.
            try { return new OggMusic(file); } catch (Exception e) { Log.Warn("music: " + file + ": " + e.Message); return null; }
        }

        public static int Status(object music)
        {
            var m = music as OggMusic;
            return m == null ? 0 : m.Status;
        }

        public static void SetLoop(object music, bool loop) { var m = music as OggMusic; if (m != null) m.Loop = loop; }
        public static void SetVolume(object music, float volume) { var m = music as OggMusic; if (m != null) m.Volume = volume; }
        public static void SetPitch(object music, float pitch) { var m = music as OggMusic; if (m != null) m.Pitch = pitch; }
        public static void Play(object music) { var m = music as OggMusic; if (m != null) m.Play(); }
        public static void Stop(object music) { var m = music as OggMusic; if (m != null) m.Stop(); }
        public static void Dispose(object music) { var m = music as OggMusic; if (m != null) m.Dispose(); }
    }

    /// <summary>
    /// One Vorbis file played through a DynamicSoundEffectInstance. A shared worker thread
    /// keeps every playing instance fed.
    /// </summary>
    internal sealed class OggMusic : IDisposable
    {
        const int BufferMs = 100;
        const int Queued = 3;

        /// <summary>
        /// The non-public parameterless Update of DynamicSoundEffectInstance, called on each pass
        /// when it exists and skipped when it does not.
        /// </summary>
        static readonly System.Reflection.MethodInfo Collect = typeof(DynamicSoundEffectInstance)
            .GetMethod("Update", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);

        static readonly System.Collections.Generic.List<OggMusic> playing = new System.Collections.Generic.List<OggMusic>();
        static System.Threading.Thread streamer;

        static void Stream()
        {
            while (true)
            {
                OggMusic[] now;
                // Copied under its lock so that Create and Dispose can change the list while the
                // loop runs.
                lock (playing) now = playing.ToArray();
                foreach (var m in now)
                {
                    try
                    {
                        lock (m.gate)
                        {
                            if (m.disposed) continue;
                            // Buffers are added only while the instance is playing, has not ended
                            // and has fewer than Queued pending. For example, with one buffer
                            // pending, two Fill calls run.
                            if (Collect != null) Collect.Invoke(m.output, null);
                            while (!m.ended && m.output.State == SoundState.Playing && m.output.PendingBufferCount < Queued) m.Fill();
                        }
                    }
                    catch (Exception e) { Log.Warn("music: " + e.Message); }
                }
                System.Threading.Thread.Sleep(20);
            }
        }

        readonly object gate = new object();
        readonly VorbisReader reader;
        readonly DynamicSoundEffectInstance output;
        readonly float[] samples;
        readonly byte[] pcm;
        bool ended;
        bool disposed;
        public bool Loop;
        readonly string name;

        public OggMusic(string file)
        {
            reader = new VorbisReader(file);
            // Interleaved samples for BufferMs. For example, 44100 Hz stereo gives 44100 * 100 /
            // 1000 * 2 = 8820 floats, and pcm holds two bytes each, 17640.
            var frames = reader.SampleRate * BufferMs / 1000 * reader.Channels;
            samples = new float[frames];
            pcm = new byte[frames * 2];
            try { output = new DynamicSoundEffectInstance(reader.SampleRate, reader.Channels == 1 ? AudioChannels.Mono : AudioChannels.Stereo); } catch { reader.Dispose(); throw; }
            name = Path.GetFileName(file);
            Log.Write("music: opened " + name);
            lock (playing)
            {
                playing.Add(this);
                // A background thread, so it doesn't keep the process alive. It is never stopped,
                // and it keeps looping even when the list is empty.
                if (streamer == null) { streamer = new System.Threading.Thread(Stream) { IsBackground = true, Name = "UnderRailWorks music" }; streamer.Start(); }
            }
        }

        public int Status
        {
            get
            {
                lock (gate)
                {
                    if (disposed) return 0;
                    switch (output.State)
                    {
                        case SoundState.Playing: return ended && output.PendingBufferCount == 0 ? 0 : 2;
                        case SoundState.Paused: return 1;
                        default: return 0;
                    }
                }
            }
        }

        /// <summary>Takes 0 to 100.</summary>
        public float Volume
        {
            // For example, 50 becomes 0.5, and values outside 0 to 100 are clamped to silent or
            // full.
            set { lock (gate) { if (!disposed) output.Volume = Math.Max(0f, Math.Min(1f, value / 100f)); } }
        }

        /// <summary>
        /// A playback rate: its base-2 log, clamped to an octave up or down.
        /// </summary>
        public float Pitch
        {
            set
            {
                lock (gate)
                {
                    if (disposed || !(value > 0f)) return;
                    // For example, a rate of 2 gives +1, 0.5 gives -1, and 1 gives 0, while 4 is
                    // clamped to +1. Zero, negative and NaN rates are ignored.
                    output.Pitch = (float)Math.Max(-1.0, Math.Min(1.0, Math.Log(value, 2.0)));
                }
            }
        }

        public void Play()
        {
            lock (gate)
            {
                if (disposed || (output.State == SoundState.Playing && !(ended && output.PendingBufferCount == 0))) return;
                if (output.State == SoundState.Playing) output.Stop();
                // Only a stopped instance is refilled, and it is rewound first if it had played to
                // the end. A paused one resumes from its queued buffers.
                if (output.State == SoundState.Stopped)
                {
                    if (ended) { reader.DecodedPosition = 0; ended = false; }
                    while (output.PendingBufferCount < Queued && !ended) Fill();
                }
                output.Play();
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                if (disposed) return;
                output.Stop();
                reader.DecodedPosition = 0;
                ended = false;
            }
        }

        void Fill()
        {
            var n = reader.ReadSamples(samples, 0, samples.Length);
            // With Loop on, a short read rewinds and fills the rest of the same buffer from the
            // start.
            if (n < samples.Length && Loop)
            {
                reader.DecodedPosition = 0;
                n += reader.ReadSamples(samples, n, samples.Length - n);
            }
            // A read of nothing marks the end, and the streamer and Play stop filling.
            if (n <= 0) { ended = true; return; }
            for (var i = 0; i < n; i++)
            {
                // Floats from -1 to 1 are scaled to signed 16-bit and written low byte first. For
                // example, 0.5 gives 16383, stored as 0xFF then 0x3F.
                var v = (int)(samples[i] * 32767f);
                if (v > 32767) v = 32767; else if (v < -32768) v = -32768;
                pcm[i * 2] = (byte)v;
                pcm[i * 2 + 1] = (byte)(v >> 8);
            }
            output.SubmitBuffer(pcm, 0, n * 2);
        }

        public void Dispose()
        {
            lock (gate)
            {
                // A second Dispose returns at once. The instance is taken off the playing list
                // only after gate is released, so the two locks are never held together.
                if (disposed) return;
                disposed = true;
                try { output.Stop(); output.Dispose(); } catch { }
                reader.Dispose();
            }
            lock (playing) playing.Remove(this);
        }
    }
}
