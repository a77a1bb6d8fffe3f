/*
 * Stand-in for the game's type d6c (not the real game): a sound in the audio bank: its data and
 * the clip it plays (b, set when the clip is loaded).
 */
using Microsoft.Xna.Framework.Audio;

public class d6c
{
    private readonly dv5 a;
    private SoundEffect b;

    public d6c(dv5 data) { a = data; }
}
