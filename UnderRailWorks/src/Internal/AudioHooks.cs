/*
 * Hooks the game's audio bank through Harmony so that mod audio is merged into it and mods can
 * pick the music. A postfix on the bank's build keeps the bank in Bank and applies every mod's
 * songs and sounds; Reapply repeats this whenever a mod changes its tables. Prefixes on sound and
 * song lookup rewrite the requested id, first by remap and then from a short mod id to its full
 * id. A prefix on the music choice asks mod handlers before the game chooses.
 */
namespace UnderRailWorks.Internal;

using HarmonyLib;
using Microsoft.Xna.Framework.Audio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

internal static class AudioHooks
{
    /// <summary>
    /// Key is the value Apply passes on for each song; Value says whether an id the game lacks may
    /// be created.
    /// </summary>
    internal static readonly OwnedStack<KeyValuePair<string, bool>> Songs =
        Stacks.Make<KeyValuePair<string, bool>>("song");

    internal static readonly OwnedStack<string> Sounds = Stacks.Make<string>("sound");
    internal static readonly OwnedStack<string> Remaps = Stacks.Make<string>("sound remap");
    internal static readonly OwnedStack<string> ShortSongs = Stacks.Make<string>("song short id");
    internal static readonly OwnedStack<string> ShortSounds = Stacks.Make<string>("sound short id");

    private const BindingFlags Priv = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>
    /// Two field names are tried. If neither exists, GetValue throws, and Reapply or Built catch
    /// that.
    /// </summary>
    private static readonly FieldInfo SongsField =
        typeof(b6d).GetField("m_e", Priv) ?? typeof(b6d).GetField("e", Priv);

    private static readonly FieldInfo SongListField =
        typeof(b6d).GetField("m_f", Priv) ?? typeof(b6d).GetField("f", Priv);

    private static readonly FieldInfo SoundsField = typeof(b6d).GetField("g", Priv);
    private static readonly FieldInfo EffectField =
        typeof(d6c).GetField("m_b", Priv) ?? typeof(d6c).GetField("b", Priv);

    private static readonly FieldInfo CurrentChoice =
        typeof(c4m).GetField("a", Priv);

    internal static b6d? Bank;
    // The song playing now, empty while there is none. Set by the patch below.
    internal static string? Playing;

    internal static Dictionary<string, abr> SongTable(b6d b) =>
        (Dictionary<string, abr>)SongsField.GetValue(b)!;

    internal static Dictionary<string, d6c> SoundTable(b6d b) =>
        (Dictionary<string, d6c>)SoundsField.GetValue(b)!;

    // Adds the mods' audio and re-points clips already loaded.
    internal static void Reapply()
    {
        // Mod calls made before the bank exists only store data, and Built applies it later.
        if (Bank == null)
            return;
        try
        {
            Apply(Bank);
        }
        catch (Exception e)
        {
            // Errors are logged, not thrown, so a bank failure does not reach the public Sound
            // calls.
            Log.Warn("audio: " + e.Message);
        }
    }

    // Runs after the game has built its audio bank: keeps the bank and adds the mods' audio.
    private static void Built(b6d __instance)
    {
        try
        {
            Bank = __instance;
            Reapply();
        }
        catch (Exception e)
        {
            PatchGuard.Failed("Audio.Built", e);
        }
    }

    private static void Apply(b6d b)
    {
        var songs = SongTable(b);
        var list = (List<abr>)SongListField.GetValue(b)!;
        foreach (var id in Songs.Keys)
        {
            if (!Songs.TryGet(id, out var song))
                continue;
            // An existing song is re-pointed in place, so song objects the game already holds see
            // the change.
            if (songs.TryGetValue(id, out var existing))
                existing.d().d(song.Key);
            else if (song.Value)
            {
                // New id: build a song the way the game's own builder does.
                var data = new za();
                data.b(id);
                data.c(id);
                data.d(song.Key);
                data.a(1f);
                data.a(b1g.d09);
                data.a(bbs.c9n);
                existing = new abr(data);
                songs[id] = existing;
                // The song goes into both the table and the list, so lookup by id and the game's
                // song list both find it.
                list.Add(existing);
            }
            else
                // The game's music for this id is kept.
                Log.Write("audio: no song " + id + " to replace");
        }

        var soundTable = SoundTable(b);
        foreach (var id in Sounds.Keys)
        {
            if (!Sounds.TryGet(id, out var file))
                continue;
            var effect = AssetStore.LoadSound(file);
            // A file that fails to load leaves the game's clip untouched.
            if (effect == null)
                continue;
            if (!soundTable.TryGetValue(id, out var sound))
            {
                // New id: an entry of its own, the clip is set below.
                var data = new dv5();
                data.b(id);
                data.c(id);
                data.d(file);
                soundTable[id] = sound = new d6c(data);
            }
            // This runs for new and existing entries alike, so Replace swaps a built-in clip
            // without rebuilding the entry.
            EffectField.SetValue(sound, effect);
        }
        Log.Write("audio: " + (Songs.Count) + " songs and " + (Sounds.Count) + " sounds from mods");
    }

    // Runs before the game chooses a song. Returns false when a mod chose the
    // song, true when the game chooses.
    private static bool Choose(c4m __instance)
    {
        // Once set, this flag stays true, so one failure hands the music back to the game for the
        // rest of the session.
        if (chooseFailed)
            return true;
        try
        {
            return ChooseSong(__instance);
        }
        catch (Exception e)
        {
            chooseFailed = true;
            Log.Write("audio: song choice failed, the game chooses from now on: " + e);
            return true;
        }
    }

    private static bool chooseFailed;
    // What the game itself chose last, handed to mods while a mod's song plays.
    private static string gameChoice;
    private static bool ChooseSong(c4m __instance)
    {
        string chosen = null;
        var current = CurrentChoice.GetValue(__instance) as bn3;
        bool mine = current?.a()?.StartsWith("works:", StringComparison.Ordinal) == true;
        if (!mine)
            gameChoice = current?.a();
        if (Music.Choosing.Any)
        {
            var pick = new SongChoice
            {
                // A mod's own choice steps aside for the game's last one.
                GameChoice = gameChoice,
            };
            // All handlers share one SongChoice, so a later handler can overwrite an earlier one's
            // Song.
            Music.Choosing.Run(h => h(pick));
            chosen = string.IsNullOrEmpty(pick.Song) ? null : pick.Song;
        }

        if (chosen == null)
        {
            // A mod's song is dropped back for the game's own choice: cleared, so that the game
            // picks afresh instead of keeping the mod's song.
            if (mine)
            {
                CurrentChoice.SetValue(__instance, null);
                Playing = null;
                return true;
            }
            Playing = current?.a();
            return true;
        }
        // Example: a handler picks "Theme" while nothing is current. ad3 gets "theme" and the
        // choice becomes "works:Theme". On the next call the names match, so the song is not
        // restarted.
        if (current == null || !string.Equals(current.a(), "works:" + chosen, StringComparison.Ordinal))
        {
            bpo.GetService<dd7>()?.ad3(chosen.ToLowerInvariant(), 1f, b1g.d09,
                current == null ? (bbs?)null : bbs.c9n);
            CurrentChoice.SetValue(__instance, new bn3("works:" + chosen, 1f));
        }
        Playing = chosen;
        return false;
    }

    // Applies the sound remaps, then turns a short mod sound id the game does not know into its full id.
    private static void Remap(b6d __instance, ref string __0)
    {
        try
        {
            if (__0 == null)
                return;
            // Only one remap step is taken, but its target can still be expanded from a short id
            // below.
            if (Remaps.Count > 0 && Remaps.TryGet(__0, out var alias))
                __0 = alias;
            // Example: after Add of "beep", a request for "beep" becomes the full id, but only if
            // it has no slash and the game has no sound named "beep".
            if (ShortSounds.Count > 0 && __0.IndexOf('/') < 0 &&
                !SoundTable(__instance).ContainsKey(__0) &&
                ShortSounds.TryGet(__0, out alias))
                __0 = alias;
        }
        catch (Exception e)
        {
            PatchGuard.Failed("Audio.Remap", e);
        }
    }

    // A short song id the game does not know is turned into the mod's full id.
    private static void SongById(b6d __instance, ref string __0)
    {
        try
        {
            // Song ids are compared lower-cased, and an id with no short entry passes on
            // unchanged.
            if (ShortSongs.Count == 0 || __0 == null || __0.IndexOf('/') >= 0 || SongTable(__instance).ContainsKey(__0.ToLowerInvariant()))
                return;
            if (ShortSongs.TryGet(__0.ToLowerInvariant(), out var alias))
                __0 = alias;
        }
        catch (Exception e)
        {
            PatchGuard.Failed("Audio.SongById", e);
        }
    }

    internal static void Install(Harmony harmony)
    {
        // The build hook is a postfix and the other three are prefixes. A bank that already exists
        // is handed to Built directly afterwards, since its build will not run again.
        System.Func<string, HarmonyMethod> Patch = (n) => new(typeof(AudioHooks).GetMethod(n,
            BindingFlags.Static | BindingFlags.NonPublic));
        harmony.Patch(typeof(b6d).GetMethod("c", Priv, null, System.Type.EmptyTypes, null), postfix: Patch("Built"));
        harmony.Patch(typeof(c4m).GetMethod("ai6",
            BindingFlags.Public | BindingFlags.Instance), Patch("Choose"));
        harmony.Patch(typeof(b6d).GetMethod("aeb"), Patch("Remap"));
        harmony.Patch(typeof(b6d).GetMethod("ad3"), Patch("SongById"));
        // May already be loaded when the mod loads early, pick it up now.
        if (bpo.GetService<dd7>() is b6d bank)
            Built(bank);
    }
}
