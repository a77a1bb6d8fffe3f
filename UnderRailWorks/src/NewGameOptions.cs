/*
 * Keeps two lists under one lock: the builders each mod registered for the Mods tab, and the rows
 * actually on screen, each with a read and a write callback. When the screen is accepted, every
 * shown row is read, stored in its mod's save data under a "newgame." prefix, and the Applied hook
 * runs. Values, Show and Apply move the same values as "modId/key" pairs, so they can be kept
 * elsewhere and put back later. Get and Chosen only look in save data, so they see a value only
 * after Accepted or Apply has stored it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnderRailWorks
{
    /// <summary>
    /// Options that belong to a new game, chosen once and kept.
    /// A mod adds them to the Mods tab of the new game screen:
    /// `UnderRailWorks.NewGameOptions.AddSlider(mod, "key", ...)`, or
    /// `NewGamePage.Add` for anything a slider and a list will not do.
    /// Read them back with `SaveData.Of(mod).Get<T>("newgame.key", fallback)`.
    /// </summary>
    public static class NewGameOptions
    {
        /// <summary>
        /// One mod's builder. Key is null for pages added through NewGamePage.Add, so those are
        /// never replaced.
        /// </summary>
        internal sealed class Entry
        {
            public WorksMod Mod;
            public string Key;
            public Action<NewGamePage> Build;
        }

        /// <summary>
        /// A control currently on screen. Read and Write close over that control, so they belong to
        /// one build of the screen only.
        /// </summary>
        internal sealed class Shown
        {
            public WorksMod Mod;
            public string Key;
            public Func<object> Read;
            public Action<object> Write;
        }

        /// <summary>
        /// Entries is also the lock for Rows, and every use of either list takes it.
        /// </summary>
        internal static readonly List<Entry> Entries = new List<Entry>();
        internal static readonly List<Shown> Rows = new List<Shown>();

        public static readonly Hook<Action<NewGameChoices>> Applied =
            new Hook<Action<NewGameChoices>>("NewGameOptions.Applied");

        /// <summary>
        /// Registering the same mod (compared by reference) and key again replaces the old builder,
        /// so repeated calls still give one row. A null key always appends.
        /// </summary>
        internal static void Register(WorksMod mod, string key, Action<NewGamePage> build)
        {
            lock (Entries)
            {
                if (key != null)
                    Entries.RemoveAll(e => ReferenceEquals(e.Mod, mod) && e.Key == key);
                Entries.Add(new Entry { Mod = mod, Key = key, Build = build });
            }
        }

        /// <summary>An integer from `min` to `max` in steps of `step`.</summary>
        public static void AddSlider(WorksMod mod, string key, string label,
            int min, int max, int step, int fallback, bool percent = false)
        {
            if (mod == null) throw new ArgumentNullException("mod");
            // The lambda keeps the arguments, and the slider is made only when the screen builds
            // the tab.
            Register(mod, key, page => page.Slider(key, label, min, max, step, fallback, percent));
        }

        /// <summary>One of a few words, kept as its index.</summary>
        public static void AddChoice(WorksMod mod, string key, string label,
            string[] names, int fallback = 0)
        {
            if (mod == null) throw new ArgumentNullException("mod");
            if (names == null || names.Length < 2)
                throw new ArgumentException("a choice needs two or more names");
            // The names are copied, so later changes to the caller's array do not change what the
            // row shows.
            var copy = names.ToArray();
            Register(mod, key, page => page.Slider(key, label, copy, fallback));
        }

        internal static void Forget(string mod)
        {
            lock (Entries)
            {
                // Matches by Id, not by reference, so it drops the entries and rows of any
                // instance with that id.
                Entries.RemoveAll(e => e.Mod.Id == mod);
                Rows.RemoveAll(r => r.Mod.Id == mod);
            }
        }

        /// <summary>An option the player has chosen, or `fallback`.</summary>
        public static int Get(WorksMod mod, string key, int fallback)
        {
            var data = SaveData.Of(mod);
            // Has is checked first, so an unset option gives the fallback without reading save
            // data.
            return data.Has("newgame." + key)
                ? data.Get("newgame." + key, fallback) : fallback;
        }

        public static string Get(WorksMod mod, string key, string fallback)
        {
            object value = SaveData.Of(mod).Get("newgame." + key);
            // A stored value of any type comes back as invariant text; for example, an int 3
            // becomes "3". A null value counts as unset.
            return value == null ? fallback
                : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static bool Chosen(WorksMod mod, string key)
        {
            return SaveData.Of(mod).Has("newgame." + key);
        }

        /// <summary>
        /// The values the shown rows hold now, keyed by mod and option,
        /// as a list anything can keep.
        /// </summary>
        internal static List<KeyValuePair<string, object>> Values()
        {
            // Each key joins mod and option, for example "mymod/difficulty". The lock matters
            // because a rebuild of the screen clears Rows.
            lock (Entries)
                return Rows.Select(r =>
                    new KeyValuePair<string, object>(r.Mod.Id + "/" + r.Key, r.Read())).ToList();
        }

        /// <summary>
        /// Put saved values back into the shown rows.
        /// </summary>
        internal static void Show(List<KeyValuePair<string, object>> values)
        {
            if (values == null) return;
            lock (Entries)
                foreach (var r in Rows)
                {
                    // When nothing matches, the default pair has a null Key, so that row keeps the
                    // value it shows.
                    var v = values.FirstOrDefault(x => x.Key == r.Mod.Id + "/" + r.Key);
                    if (v.Key != null) r.Write(v.Value);
                }
        }

        internal static void Apply(List<KeyValuePair<string, object>> values)
        {
            if (values == null || values.Count == 0)
                return;
            foreach (var v in values)
            {
                // Splits at the first slash, so "mymod/a/b" gives the mod "mymod" and the key
                // "a/b". A key with no slash is skipped.
                int split = v.Key.IndexOf('/');
                var info = split < 0 ? null : ModLoader.Find(v.Key.Substring(0, split));
                if (info == null || info.Instance == null) continue; // gone, or never loaded
                SaveData.Of(info.Instance).SetOwn("newgame." + v.Key.Substring(split + 1), v.Value);
                Internal.Log.Write("new game: " + v.Key + " = " + v.Value);
            }
            if (Applied.Any)
            {
                // OnScreen is false here because the values came from a kept list, not from rows
                // on the screen.
                var choices = new NewGameChoices { OnScreen = false };
                Applied.Run(h => h(choices));
            }
        }

        /// <summary>
        /// Rows are cleared on both paths, so a later acceptance never reads controls from an
        /// earlier screen.
        /// </summary>
        internal static void Accepted()
        {
            // When the rules were already taken, the rows are only dropped,
            // so they do not carry into the next screen.
            if (Session.RulesTaken)
            {
                // Only one acceptance is skipped, because the flag is reset here.
                Session.RulesTaken = false;
                lock (Entries) Rows.Clear();
                return;
            }
            List<KeyValuePair<Shown, object>> values;
            lock (Entries)
            {
                // The rows are read under the lock, and saving and logging happen after it is
                // released.
                values = Rows.Select(r => new KeyValuePair<Shown, object>(r, r.Read())).ToList();
                Rows.Clear();
            }
            foreach (var v in values)
            {
                SaveData.Of(v.Key.Mod).SetOwn("newgame." + v.Key.Key, v.Value);
                Internal.Log.Write("new game: " + v.Key.Mod.Id + " " + v.Key.Key + " = " + v.Value);
            }
            // Listeners are told only when at least one row was stored.
            if (values.Count > 0 && Applied.Any)
            {
                var choices = new NewGameChoices { OnScreen = true };
                Applied.Run(h => h(choices));
            }
        }
    }
}
