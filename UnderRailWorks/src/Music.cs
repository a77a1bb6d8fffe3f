/*
 * Mods' songs: Add stores a song under a mod-qualified id and records the bare id, Replace
 * re-points one of the game's own songs, both in AudioHooks' per-mod tables, and Reapply hands a
 * bank the game has already built the change at once. Song ids are lower case, as the game's own
 * table has them. Choosing is asked before the game picks the music; Sound.Forget undoes a mod's
 * songs with its sounds.
 */
namespace UnderRailWorks;

using System;

/// <summary>The game's music: songs of a mod's own, and which song plays.</summary>
public static class Music
{
    /// <summary>Before the game chooses the music: set <see cref="SongChoice.Song"/> to play that song instead.</summary>
    public static readonly Hook<Action<SongChoice>> Choosing = new Hook<Action<SongChoice>>("Music.Choosing");

    /// <summary>A song of the mod's own, from a file in its folder; returns its full id.</summary>
    public static string Add(WorksMod mod, string song, string file)
    {
        if (mod == null)
            throw new ArgumentNullException(nameof(mod));
        UnderRailWorks.Internal.ModIds.CheckContentId("song", song);
        var id = song.ToLowerInvariant();
        var full = UnderRailWorks.Internal.ModIds.Lower(mod.Id) + "/" + id;
        UnderRailWorks.Internal.ModScope.Leaves(mod.Id, "music");
        // True: the game has no song of this id, and Apply builds one.
        UnderRailWorks.Internal.AudioHooks.Songs.Set(mod.Id, full,
            new System.Collections.Generic.KeyValuePair<string, bool>(UnderRailWorks.Internal.ModFiles.Resolve(mod, file, "song " + song), true));
        // The bare id reaches the mod's song only where the game has no song of that name.
        UnderRailWorks.Internal.AudioHooks.ShortSongs.Set(mod.Id, id, full);
        UnderRailWorks.Internal.AudioHooks.Reapply();
        return full;
    }

    /// <summary>Plays the file from the mod's folder wherever the game plays its own song of this id. Leaf only.</summary>
    public static void Replace(WorksMod mod, string song, string file)
    {
        UnderRailWorks.Internal.ModScope.Leaves(mod.Id, "music");
        // False: only a song the game has is re-pointed; an unknown id is logged by Apply.
        UnderRailWorks.Internal.AudioHooks.Songs.Set(mod.Id, song.ToLowerInvariant(),
            new System.Collections.Generic.KeyValuePair<string, bool>(UnderRailWorks.Internal.ModFiles.Resolve(mod, file, "song " + song), false));
        UnderRailWorks.Internal.AudioHooks.Reapply();
    }
}

/// <summary>The music about to be chosen, for <see cref="Music.Choosing"/>; one object shared by every handler.</summary>
public sealed class SongChoice
{
    internal SongChoice() { }

    /// <summary>The song the game itself chose last, or null.</summary>
    public string GameChoice { get; internal set; }

    /// <summary>The song to play instead; null or empty leaves the choice to the game.</summary>
    public string Song { get; set; }
}
