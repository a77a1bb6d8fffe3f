/*
 * Stand-in for the game's type d6c (not the real game): a sound in the audio bank: its data and
 * the clip it plays (b, set when the clip is loaded: c() reads the sound's WAV file).
 */
using System.IO;
using Microsoft.Xna.Framework.Audio;

public class d6c
{
    private readonly dv5 a;
    private SoundEffect b;

    public d6c(dv5 data) { a = data; }

    /// <summary>Loads the clip from the sound's file.</summary>
    public void c()
    {
        using (var stream = File.OpenRead(a.e())) b = SoundEffect.FromStream(stream);
    }
}
