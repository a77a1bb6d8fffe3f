/*
 * Stand-in for SFML.Net's Music (not SFML): the calls the game makes on it. It plays nothing; it
 * keeps the state the game sets and reads. Works' patcher sends these calls to FixMusic instead.
 */
using System;
using System.IO;

namespace SFML.Audio
{
    public enum SoundStatus { Stopped, Paused, Playing }

    public class Music : SFML.Window.ObjectBase
    {
        public Music(string filename)
        {
            if (!File.Exists(filename)) throw new FileNotFoundException("no music file", filename);
        }

        public SoundStatus Status { get; private set; }
        public bool Loop { get; set; }
        public float Volume { get; set; } = 100f;
        public float Pitch { get; set; } = 1f;

        public void Play() { Status = SoundStatus.Playing; }
        public void Stop() { Status = SoundStatus.Stopped; }
    }
}
