/*
 * Stand-in for the game's type dd7 (not the real game): the audio service: plays sounds (each
 * known by a guid) and songs (b6d, the audio bank, is the game's).
 */
using System;
using Microsoft.Xna.Framework.Audio;

public interface dd7
{
    /// <summary>Starts the sound of that id; the guid the playing sound is known by.</summary>
    Guid aeb(string id, float volume, b1g kind, bool loop);

    /// <summary>Whether the sound plays, is paused or has stopped.</summary>
    SoundState aec(Guid sound);

    /// <summary>Stops the sound; true when it was playing or paused.</summary>
    bool ad7(Guid sound, bool fade);

    /// <summary>Pauses the sound; true when it was playing.</summary>
    bool ad8(Guid sound);

    /// <summary>Resumes the paused sound; true when it was paused.</summary>
    bool ad9(Guid sound);

    /// <summary>Sets the sound's volume.</summary>
    void aea(Guid sound, float volume);

    /// <summary>How loud the sound is heard now.</summary>
    float aed(Guid sound);

    /// <summary>Plays the song of that id.</summary>
    void ad3(string song, float volume, b1g kind, bbs? takeOver);
}
