/*
 * The part of Sound that starts a sound through the game's audio service and keeps the handle, so
 * Forget can stop what a mod left playing.
 */
namespace UnderRailWorks;

public static partial class Sound
{
    /// <summary>
    /// Starts the sound for a mod by its id: null without the game's audio. The kind goes to the
    /// game as its own sound category, which lists them in SoundKind's order.
    /// </summary>
    internal static SoundHandle Start(string mod, string id, float volume, bool loop, SoundKind kind)
    {
        var audio = bpo.GetService<dd7>();
        if (audio == null)
            return null;
        var handle = new SoundHandle(audio.aeb(id, volume, (b1g)(int)kind, loop), id, kind, volume, mod);
        // A sound no mod started (a Play outside any mod's code) has nobody to stop it.
        if (mod != null)
            lock (started)
                started.Add(handle);
        return handle;
    }
}
