/*
 * Public calls that let a mod replace game data files and ask which file and which mod a game path
 * resolves to. Every call goes to DataOverlayFiles; Add first turns the mod's relative file into a
 * full path through ModFiles.Resolve.
 */
using System.Collections.Generic;
using UnderRailWorks.Internal;

namespace UnderRailWorks;

/** Game data a work can replace without touching the game's files. */
public static class DataOverlay
{
    /// <summary>
    /// The file a game path actually aimed at: the owning mod's relative
    /// path, or the caller's path untouched when no mod serves it
    /// </summary>
    public static string Resolve(string path) => DataOverlayFiles.Map(path, out _);

    /// <summary>
    /// The id of the mod whose file serves that game path, or null when the
    /// game's own file does
    /// </summary>
    public static string ServedBy(string path)
    {
        // The mapped path is thrown away; only the out mod id is returned.
        DataOverlayFiles.Map(path, out string mod);
        return mod;
    }

    /// <summary>
    /// Replaces one game data file with a file the mod ships.
    /// </summary>
    public static void Add(WorksMod mod, string gamePath, string file)
    {
        // A null mod fails early, because its Id is the owner key for the entry.
        if (mod == null) throw new System.ArgumentNullException(nameof(mod));
        // ModFiles.Resolve gets a label naming the game path along with the mod's relative file.
        DataOverlayFiles.Add(mod.Id, gamePath, ModFiles.Resolve(mod, file, "data file " + gamePath));
    }

    /** Each mod's replaced files that are the ones the game actually ends
        up reading — two mods on one file list one. */
    public static System.Collections.Generic.IList<OverlayFile> Files => DataOverlayFiles.Winners();

    /// <summary>
    /// Passes DataOverlayFiles.Roots through as key and value string pairs.
    /// </summary>
    public static System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<string, string>> Folders => DataOverlayFiles.Roots;
}

/** One game data file a mod is serving. */
public sealed class OverlayFile
{
    /// <summary>
    /// Only code in this assembly can create or fill entries; callers outside can only read them.
    /// </summary>
    internal OverlayFile() { }
    /** The mod providing it. */
    public string Mod { get; internal set; }
    /** e.g. 'data/npcs/npcs.v20.json'. */
    public string GamePath { get; internal set; }
    /** The file providing it. */
    public string File { get; internal set; }

    /// <summary>
    /// whether the file is a folder entry rather than one named in its pack
    /// </summary>
    public bool FromFolder { get; internal set; }
}
