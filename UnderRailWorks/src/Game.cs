/*
 * Gives mods a public entry point to the game's save service. Each member fetches the cnk service
 * anew, so results are false, null or empty while there is no game service. Save paths come from
 * d5x.d, which SaveLocation patches, so SaveNow, Delete and Folder follow a redirected save
 * folder. UseLocation records in locationBy which mod owns the override and passes the folder to
 * SaveLocation; ForgetLocation undoes it only for that owner. The event classes below only carry
 * values and can be created and filled only inside this library.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System.Collections.Generic;
using System.Linq;
using TimelapseVertigo.Common;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>Saving, loading, deleting and listing saves from any mod's code.</summary>
    public static class SaveGames
    {
        /// <summary>
        /// Id of the mod that set the current location override, or null; compared ignoring case.
        /// </summary>
        private static string locationBy;

        /// <summary>
        /// Looked up on every use and never cached, so it can be null before a game exists or after
        /// it ends.
        /// </summary>
        private static cnk Game => bpo.GetService<cnk>();

        /// <summary>Whether a save can be taken now: a game and a player are there and the
        /// game allows saving.</summary>
        public static bool CanSave
        {
            get
            {
                var game = Game;
                return game != null && World.Player != null && game.arh();
            }
        }

        /// <summary>Saves the running game under <paramref name="name"/>. True when the
        /// save's <c>global.dat</c> exists afterwards; a failure is logged.</summary>
        public static bool SaveNow(string name)
        {
            var game = Game;
            if (game == null || World.Player == null || string.IsNullOrEmpty(name)) return false;
            // An exception here is logged and turned into false; a call that returns normally is
            // still checked on disk below.
            try { game.arg(name, false, false); }
            catch (Exception e) { Log.Warn("saves: saving " + name + " failed: " + e.Message); return false; }
            // Success is read from disk: global.dat must be present in the save's folder.
            return File.Exists(Path.Combine(Folder(name), "global.dat"));
        }

        /// <summary>Deletes the save by this exact name. False when there is no such save or
        /// its folder is still there afterwards.</summary>
        public static bool Delete(string name)
        {
            var game = Game;
            if (game == null || string.IsNullOrEmpty(name) || !Directory.Exists(Folder(name))) return false;
            // A failing delete is only logged; the result comes from whether the folder still
            // exists.
            try { game.arn(name); }
            catch (Exception e) { Log.Warn("saves: deleting " + name + ": " + e.Message); }
            return !Directory.Exists(Folder(name));
        }

        /// <summary>Where the running game was loaded from.</summary>
        public static string LoadedFrom => Saves.LoadedFrom;

        /// <summary>The folder a save lives in.</summary>
        public static string Folder(string name) => d5x.d(name);

        /// <summary>The folder new saves are requested to go to, or null for the game's
        /// own.</summary>
        public static string Location => SaveLocation.Wanted;

        /// <summary>Moves saving to a folder under the game's own save folder; null ends the
        /// override. The folder must be a plain folder name.</summary>
        public static void UseLocation(WorksMod mod, string folder)
        {
            if (mod == null) throw new ArgumentNullException(nameof(mod));
            // Rejected examples: a blank name, "a/b" (a path character), ".." (dots only) and the
            // game's own folder name in any letter case; null is allowed and ends the override.
            if (folder != null && (folder.Trim().Length == 0 || folder.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || folder.Trim('.').Length == 0
                || string.Equals(folder, d5x.u, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("a folder name (no slashes; not \"" + d5x.u + "\")", nameof(folder));
            // Taking over another mod's location is allowed but logged; the same mod setting it
            // again is not logged.
            if (folder != null && locationBy != null && !string.Equals(locationBy, mod.Id, StringComparison.OrdinalIgnoreCase))
                Log.Write("saves: " + mod.Id + " moves the save location from " + locationBy + "'s");
            // Clearing with null drops ownership, so any mod may clear another mod's override.
            locationBy = folder == null ? null : mod.Id;
            Internal.SaveLocation.Set(folder);
        }

        /// <summary>Forgets a mod's location when the mod is gone.</summary>
        internal static void ForgetLocation(string mod)
        {
            // Only the owning mod's departure resets the location; calls for other mods are
            // ignored.
            if (locationBy == null || !string.Equals(locationBy, mod, StringComparison.OrdinalIgnoreCase)) return;
            Log.Write("saves: " + mod + " is gone: the game's own save location again");
            locationBy = null;
            Internal.SaveLocation.Set(null);
        }

        /// <summary>The save names on the game's own save list, newest first.</summary>
        public static IList<string> Names
        {
            get
            {
                var game = Game;
                return game == null ? new List<string>()
                    : game.arm().Where(s => !string.IsNullOrEmpty(s.c()))
                        .OrderByDescending(s => s.k()).Select(s => s.c()).ToList();
            }
        }

        /// <summary>The difficulty of the named save, or null when there is none or no such
        /// save.</summary>
        public static string DifficultyOf(string name)
        {
            var game = Game;
            var save = game == null ? null : game.arm().FirstOrDefault(s => s.c() == name);
            // Returns null both for a missing save and for one whose e() is null.
            return save?.e()?.ToString();
        }

        /// <summary>The expansions the named save carries, lower case. Null when the save is
        /// not there.</summary>
        public static IList<string> ExpansionsOf(string name)
        {
            var game = Game;
            var save = game == null ? null : game.arm().FirstOrDefault(s => s.c() == name);
            // A found save with no expansion list gives an empty list, so null always means the
            // save is missing.
            return save == null ? null : (save.b() ?? new List<string>()).Select(x => x.ToLowerInvariant()).ToList();
        }

        /// <summary>The mod's own stored value under <paramref name="key"/> in the named
        /// save, or null.</summary>
        public static object ModData(WorksMod mod, string save, string key)
        {
            if (mod == null) throw new ArgumentNullException(nameof(mod));
            // A null key returns null before TryGetValue, which would throw on it; a section that
            // is not a string-keyed dictionary also gives null.
            return Internal.SaveFiles.Section(save, mod.Id) is Dictionary<string, object> section && key != null
                && section.TryGetValue(key, out var value) ? value : null;
        }

        /// <summary>Loads the save the game's own list knows by <paramref name="name"/>, from
        /// a running world or from the main menu. False when no save of that name is there or
        /// it cannot be loaded now.</summary>
        public static bool Load(string name)
        {
            var game = Game;
            var save = game == null ? null : game.arm().FirstOrDefault(s => s.c() == name);
            // The save is refused when ast.a returns true for its l() and b().
            if (save == null || ast.a(save.l(), save.b())) return false;
            // The workflow depends on whether a player exists: a running world uses the
            // load-while-paused workflow, the main menu the plain one. True means only that the
            // request was handed to d4m, not that loading has finished.
            bpo.GetServiceOrThrow<d4m>().avp(dla.a(
                World.Player != null ? TimelapseWorkflows.MainMenu_SelectLoadGameSaveFileWhilePaused
                                     : TimelapseWorkflows.MainMenu_SelectSaveGame, new object[] { save }));
            return true;
        }
    }

    /// <summary>A key the player pressed.</summary>
    public sealed class KeyPress
    {
        /// <summary>
        /// The internal constructor and setter keep creation and filling of these events inside the
        /// library; mods only read them.
        /// </summary>
        internal KeyPress() { }
        public Keybind Keybind { get; internal set; }
    }

    /// <summary>A button pressed on a library panel.</summary>
    public sealed class ButtonPress
    {
        internal ButtonPress() { }
        /// <summary>The mod whose button this is: its own identifier.</summary>
        public string Mod { get; internal set; }
        /// <summary>The button's own caption.</summary>
        public string Text { get; internal set; }
    }

    /// <summary>The game has started a run, a fresh one or a save's.</summary>
    public sealed class GameStart
    {
        internal GameStart() { }
        /// <summary>A fresh run, not a save's.</summary>
        public bool IsNew { get; internal set; }
        /// <summary>The save name, if any.</summary>
        public string Save { get; internal set; }
    }

    /// <summary>A zone has been loaded for the player.</summary>
    public sealed class ZoneLoad
    {
        internal ZoneLoad() { }
        /// <summary>The zone's own name.</summary>
        public string Zone { get; internal set; }
        /// <summary>Whether this is the zone's first visit.</summary>
        public bool FirstVisit { get; internal set; }
    }

    /// <summary>The game writes a named save.</summary>
    public sealed class SaveWrite
    {
        internal SaveWrite() { }
        /// <summary>The save's name.</summary>
        public string Name { get; internal set; }
    }
}
