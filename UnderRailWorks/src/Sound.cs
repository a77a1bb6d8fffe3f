/*
 * Mod calls here store audio in per-mod tables kept by AudioHooks and then call Reapply, so a bank
 * the game has already built picks up the change at once. Replace writes under the game's own id.
 * Add writes under a mod-qualified id and also records the bare id, so requests for the bare name
 * still reach it. Remaps are only stored, since they are read each time a sound is requested.
 * Forget undoes one mod's entries and stops the handles it owns.
 */
namespace UnderRailWorks;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Sounds and music. Sounds return a <see cref="SoundHandle"/> so they can be stopped
/// or paused while playing. Sounds still playing stop with their mod.
/// </summary>
public static partial class Sound
{
    /// <summary>
    /// Mod-owned handles; Forget reads and prunes this list under its lock.
    /// </summary>
    private static readonly List<SoundHandle> started = new();

    /// <summary>Every sound id the game has, sorted, for finding an id.</summary>
    public static IList<string> Ids
        => UnderRailWorks.Internal.AudioHooks.Bank == null
            ? (IList<string>)new List<string>()
            : UnderRailWorks.Internal.AudioHooks.SoundTable(UnderRailWorks.Internal.AudioHooks.Bank)
               .Keys.OrderBy(k => k).ToList();

    /// <summary>Replaces the built-in sound under its own id. Leaf only.</summary>
    public static void Replace(WorksMod mod, string id, string wavFile)
    {
        UnderRailWorks.Internal.ModScope.Leaves(mod.Id, "sounds");
        // The id is stored unchanged, so Apply finds the game's entry and swaps only its clip.
        UnderRailWorks.Internal.AudioHooks.Sounds.Set(
            mod.Id, id, UnderRailWorks.Internal.ModFiles.Resolve(mod, wavFile, "sound " + id));
        UnderRailWorks.Internal.AudioHooks.Reapply();
    }

    public static string Add(WorksMod mod, string id, string wavFile)
    {
        if (mod == null)
            throw new System.ArgumentNullException(nameof(mod));
        UnderRailWorks.Internal.ModIds.CheckContentId("sound", id);
        // Stored under the qualified id so two mods' sounds cannot collide.
        var full = UnderRailWorks.Internal.ModIds.Lower(mod.Id) + "/" + id;
        UnderRailWorks.Internal.ModScope.Leaves(mod.Id, "sounds");
        UnderRailWorks.Internal.AudioHooks.Sounds.Set(
            mod.Id, full, UnderRailWorks.Internal.ModFiles.Resolve(mod, wavFile, "sound " + id));
        // Maps the bare id to the qualified one. The Remap hook uses this only when the game has
        // no sound of that bare name, so a built-in id takes precedence.
        UnderRailWorks.Internal.AudioHooks.ShortSounds.Set(mod.Id, id, full);
        UnderRailWorks.Internal.AudioHooks.Reapply();
        // Example: for id "beep" the result is ModIds.Lower of the mod id, a slash, then "beep".
        return full;
    }

    /// <summary>One-off interface sound, returns nothing. Use <see cref="Start(WorksMod,String,Single,Boolean,SoundKind)"/> to keep a handle.</summary>
    public static void Play(string id, float volume = 1f)
        => Start(UnderRailWorks.Internal.ModScope.Current, id, volume, false, SoundKind.Interface);

    public static SoundHandle Start(
        WorksMod mod, string id, float volume = 1f,
        bool loop = false, SoundKind kind = SoundKind.Effects)
    {
        if (mod == null)
            throw new System.ArgumentNullException(nameof(mod));
        return Start(mod.Id, id, volume, loop, kind);
    }

    /// <summary>
    /// Plays the sound <paramref name="newId"/> wherever the sound <paramref name="oldId"/> is asked for.
    /// </summary>
    public static void Remap(WorksMod mod, string oldId, string newId)
    {
        // No Reapply is needed, because AudioHooks.Remap reads this table on every sound request.
        UnderRailWorks.Internal.AudioHooks.Remaps.Set(mod.Id, oldId, newId);
    }

    /// <summary>Stops the sounds the mod started when it is disposed.</summary>
    internal static void Forget(string mod)
    {
        List<SoundHandle> stopped;
        // Handles are picked and removed under the lock, then stopped outside it.
        lock (started)
        {
            stopped = started.Where(h => string.Equals(h.Owner, mod, StringComparison.OrdinalIgnoreCase)).ToList();
            started.RemoveAll(stopped.Contains);
        }
        // Only handles that were still playing or paused are counted, since Stop returns false for
        // finished ones.
        var stoppedCount = stopped.Count(h => h.Stop());
        if (stoppedCount > 0)
            UnderRailWorks.Internal.Log.Write(mod + ": " + stoppedCount + " sound(s) still playing stopped");
        UnderRailWorks.Internal.AudioHooks.Remaps.Forget(mod);
        UnderRailWorks.Internal.AudioHooks.ShortSongs.Forget(mod);
        // Songs.Forget and Sounds.Forget are both called as arguments before Any runs, so each
        // table is restored even when the other had entries.
        UnderRailWorks.Internal.AudioHooks.ShortSounds.Forget(mod);
        // Town/dialogue music reuses live song objects, rebuild from the restored table.
        if (UnderRailWorks.Internal.AudioHooks.Songs.Forget(mod)
            .Concat(UnderRailWorks.Internal.AudioHooks.Sounds.Forget(mod).Select(c => (object)c)).Any())
            UnderRailWorks.Internal.AudioHooks.Reapply();
    }
}
