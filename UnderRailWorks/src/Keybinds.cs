/*
 * Registers mods' rebindable keys as extra entries in the game's hotkey list and answers the
 * game's label, key, save and row-list lookups for those entries through Harmony prefixes. Add
 * creates or refreshes an entry, and its slot number doubles as its index in all, which Find
 * relies on. Clashes are checked against other mods when a keybind is added and against the game's
 * keys by CheckGameKeys once the game's table exists. Tick must run before the update's hooks and
 * After after them, since both share the pressed list and Simulation.RefusedBy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Microsoft.Xna.Framework.Input;
using UnderRailWorks.Internal;

namespace UnderRailWorks {
    // A mod's keybind is an entry in the game's own hotkey list, at a slot past every real Hotkey value
    // (First plus its registration index), so it shows in Options -> Controls and goes through the
    // game's rebind flow. d1o.c(Hotkey) answers the label, d1o.a(Hotkey) the bound key; cbx.a saves a
    // rebind, and ar4's row list is what the panel draws.
    public static class Keybinds {
        /// <summary>
        /// Slots run First, First+1, …, so Find turns a slot back into an index by subtraction.
        /// </summary>
        private const int First = 100000;      // the slot range, never a real Hotkey value

        /// <summary>
        /// Entries are never removed, only marked inactive, so each keybind's slot and index stay
        /// fixed for the session.
        /// </summary>
        private static readonly List<Keybind> all = new List<Keybind>();

        // How many of the registered keybinds CheckGameKeys has already compared with the game's keys.
        private static int gameChecked;

        public static readonly Hook<Action<KeybindChange>> Changed = new Hook<Action<KeybindChange>>("Keybinds.Changed");

        // The keybind whose update Replay is running, or null.
        internal static Keybind Replaying;

        /// <summary>
        /// Clears last update's presses first, so After never sees stale keys even when the early
        /// return below is taken.
        /// </summary>
        internal static void Tick() {
            pressed.Clear();
            if (!Simulation.KeyNeedsTheRealGame.Any || !Simulation.IsMirror || Input.Typing) return;

            foreach (var k in all) {
                if (k.Active && k.Key != Keys.None && Input.Pressed(k.Key)) pressed.Add(k);
            }
            // RefusedBy is reset only when one of our keys was pressed, leaving it to be filled by
            // the update's hooks that follow.
            if (pressed.Count > 0) Simulation.RefusedBy.Clear();
        }

        // After the update's hooks: the pressed keys of mods that were refused.
        internal static void After() {
            if (pressed.Count == 0) return;

            // Copied with ToList so a handler that causes another Tick or After cannot change the
            // list while it is walked.
            foreach (var k in pressed.ToList()) {
                if (Simulation.RefusedBy.Contains(k.Mod)) {
                    var pressed_ = new KeyPress { Keybind = k };
                    Simulation.KeyNeedsTheRealGame.Run(h => h(pressed_));
                }
            }
            pressed.Clear();
        }

        // For a command run: run the mod's update as if the key had been pressed, as the given character.
        public static bool Replay(string modId, string keyId, Character who) {
            // Mod and key ids match case-insensitively, and inactive (forgotten) keybinds are
            // never replayed.
            var k = all.FirstOrDefault(x =>
                x.Active && string.Equals(x.Mod, modId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.Id, keyId, StringComparison.OrdinalIgnoreCase));
            if (k == null) return false;

            Replaying = k;
            // The finally clears Replaying even if the mod's update throws, so later updates are
            // not seen as replays.
            try {
                Party.As(who, () => GameEvents.Update.RunFor(modId, h => h(new GameUpdate { Seconds = 0 })));
            }
            finally {
                Replaying = null;
            }
            return true;
        }
        private static readonly List<Keybind> pressed = new List<Keybind>();   // this update's

        public static Keybind Add(WorksMod mod, string id, string label) {
            return Add(mod, id, label, Keys.None);
        }

        // Registers a keybind, or refreshes one registered before (a reload). A key already held by
        // another mod's keybind is dropped unless the player chose it.
        public static Keybind Add(WorksMod mod, string id, string label, Keys defaultKey) {
            // Each dot-separated part of the id is checked on its own, so "map.toggle" passes as
            // two content ids.
            if (mod == null) throw new ArgumentNullException("mod");
            if (id == null) throw new ArgumentNullException("id");
            foreach (var part in id.Split('.')) {
                ModIds.CheckContentId("keybind", part);
            }

            var existing = all.FirstOrDefault(x =>
                string.Equals(x.Mod, mod.Id, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            // A reload keeps the old slot and current key and only refreshes label and default;
            // the clash check excludes the entry itself.
            if (existing != null) {
                existing.Label = label;
                existing.DefaultKey = defaultKey;
                var other = all.FirstOrDefault(x =>
                    x != existing && x.Active && x.Key != Keys.None && x.Key == existing.Key);
                // No saved setting means the key came from the default, so the later registrant
                // gives it up; a key the player chose is kept and only logged.
                if (other != null && mod.Settings.Get(existing.SettingKey) == null) {
                    Log.Write("keys: " + existing.ModName + " (" + existing.Label + ") wanted " + existing.Key
                        + ", already " + other.ModName + "'s (" + other.Label + "): unbound, set one in Options -> Controls");
                    existing.Key = Keys.None;
                }
                else if (other != null) {
                    Log.Write("keys: " + existing.ModName + " (" + existing.Label + ") and " + other.ModName
                        + " (" + other.Label + ") both use " + existing.Key + ": change one in Options -> Controls");
                }
                existing.Active = true;
                return existing;
            }

            // Example: with two keybinds already registered, the new one gets slot 100002 and
            // index 2.
            var k = new Keybind {
                Slot = (TimelapseVertigo.Common.Settings.Hotkey)(First + all.Count),
                Mod = mod.Id,
                ModName = mod.Info.Name,
                Id = id,
                Label = label,
                DefaultKey = defaultKey
            };
            var saved = mod.Settings.Get(k.SettingKey);
            Keys parsed;
            // A saved name is parsed case-insensitively; a missing or unparseable value falls back
            // to the default key.
            k.Key = saved != null && Enum.TryParse(saved, true, out parsed) ? parsed : defaultKey;

            // k is not in all yet, so it cannot match itself; only active keybinds with a real key
            // count.
            var clash = all.FirstOrDefault(x => x.Active && x.Key != Keys.None && x.Key == k.Key);
            if (clash != null && saved == null) {
                Log.Write("keys: " + k.ModName + " (" + k.Label + ") wanted " + k.Key
                    + ", already " + clash.ModName + "'s (" + clash.Label + "): unbound, set one in Options -> Controls");
                k.Key = Keys.None;
            }
            else if (clash != null) {
                Log.Write("keys: " + k.ModName + " (" + k.Label + ") and " + clash.ModName
                    + " (" + clash.Label + ") both use " + k.Key + ": change one in Options -> Controls");
            }
            all.Add(k);
            return k;
        }

        internal static void Install(Harmony harmony) {
            const BindingFlags any = BindingFlags.Instance | BindingFlags.Static
                | BindingFlags.Public | BindingFlags.NonPublic;
            // Looks up a prefix among this class's methods by name, private ones included.
            HarmonyMethod M(string n) => new HarmonyMethod(typeof(Keybinds).GetMethod(n, any));

            // Parameter types pick the overload taking a Hotkey among methods sharing the same
            // one-letter name.
            harmony.Patch(typeof(d1o).GetMethod("c", any,
                null, new[] { typeof(TimelapseVertigo.Common.Settings.Hotkey) }, null),
                prefix: M("LabelOf"));
            harmony.Patch(typeof(d1o).GetMethod("a", any,
                null, new[] { typeof(TimelapseVertigo.Common.Settings.Hotkey) }, null),
                prefix: M("KeyOf"));
            harmony.Patch(typeof(cbx).GetMethod("a", any,
                null, new[] { typeof(ls) }, null),
                prefix: M("Save"));
            // The panel's rows: add ours, take away those of keybinds no longer active.
            harmony.Patch(typeof(ar4).GetMethods(any)
                .First(x => x.Name == "a" && x.GetParameters().Length == 1
                    && x.GetParameters()[0].ParameterType == typeof(esj)),
                prefix: M("AddRows"));
        }

        /// <summary>
        /// Runs before every call of the patched method, so the Contains check keeps repeated calls
        /// from adding a row twice.
        /// </summary>
        private static void AddRows(ar4 __instance) {
            try {
                var rows = ListField.GetValue(__instance)
                           as List<TimelapseVertigo.Common.Settings.Hotkey>;
                if (rows == null) return;

                foreach (var k in all) {
                    // A forgotten keybind's row is taken out, and returns when Add reactivates it.
                    if (!k.Active) rows.Remove(k.Slot);
                    else if (!rows.Contains(k.Slot)) rows.Add(k.Slot);
                }
            }
            catch (Exception e) {
                PatchGuard.Failed("Keybinds.AddRows", e);
            }
        }

        // Label and key by slot; anything else falls through to the game.
        private static bool LabelOf(TimelapseVertigo.Common.Settings.Hotkey __0, ref string __result) {
            try {
                var k = Find(__0);
                if (k == null) return true;
                // Example: a mod named "Maps" with label "Toggle" shows as "Maps: Toggle".
                __result = k.ModName + ": " + k.Label;
                return false;
            }
            catch (Exception e) {
                PatchGuard.Failed("Keybinds.LabelOf", e);
                return true;
            }
        }

        private static bool KeyOf(TimelapseVertigo.Common.Settings.Hotkey __0, ref Keys __result) {
            try {
                var k = Find(__0);
                if (k == null) return true;
                __result = k.Key;
                return false;
            }
            catch (Exception e) {
                PatchGuard.Failed("Keybinds.KeyOf", e);
                return true;
            }
        }

        // A rebind from the panel for our slots; anything else is the game's.
        private static bool Save(cbx __instance) {
            try {
                // The row's hotkey is read from the first Hotkey-typed field of cbx.
                var k = Find((TimelapseVertigo.Common.Settings.Hotkey)RowHotkey.GetValue(__instance));
                if (k == null) return true;
                // The key comes back through Convert.ToInt32 so any integral return type casts to
                // Keys.
                Set(k, (Keys)Convert.ToInt32(RowKey.Invoke(__instance, null)), true);
                return false;
            }
            catch (Exception e) {
                PatchGuard.Failed("Keybinds.Save", e);
                return true;
            }
        }

        private static Keybind Find(TimelapseVertigo.Common.Settings.Hotkey h) {
            // Real hotkeys give a negative index and stale slots an index past the end; both yield
            // null so the game handles them.
            var i = (int)h - First;
            return i >= 0 && i < all.Count ? all[i] : null;
        }

        // ar4's row list, and the row's hotkey and key in cbx, so we know which row was saved.
        private static readonly FieldInfo ListField = typeof(ar4).GetField("b",
            BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// These are resolved once, when the class is first used.
        /// </summary>
        private static readonly FieldInfo RowHotkey = typeof(cbx).GetFields(
            BindingFlags.Instance | BindingFlags.NonPublic)
            .First(f => f.FieldType == typeof(TimelapseVertigo.Common.Settings.Hotkey));
        private static readonly MethodInfo RowKey = typeof(cbx).GetMethod("d",
            BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);

        // Compares the keybinds registered since the last call with the game's own keys: a clash the
        // player chose is kept, any other is unbound.
        internal static void CheckGameKeys() {
            // gameChecked makes the check incremental: only keybinds added since the last
            // completed pass are compared.
            if (gameChecked >= all.Count) return;
            var es = ces.a();
            var game = es?.aq1()?.e()?.c();
            // Returns before advancing gameChecked, so a call made before the game's table is
            // filled is simply retried later.
            if (game == null || game.Count == 0) return;
            // The game's own bindings are logged once, on the first pass; entries at or above
            // First are our slots and are left out.
            if (gameChecked == 0)
                Log.Write("keys: the game's: " + string.Join(", ", game
                    .Where(kv => (int)kv.Key < First && kv.Value != Keys.None)
                    .OrderBy(kv => kv.Value.ToString())
                    .Select(kv => kv.Value + "=" + kv.Key)));

            var after = all.Skip(gameChecked).ToList();
            // Advanced before the loop, so these keybinds are never compared again even if one is
            // unbound below.
            gameChecked = all.Count;
            foreach (var k in after) {
                if (k.Key == Keys.None) continue;
                var taken = game.Where(kv => (int)kv.Key < First && kv.Value == k.Key)
                    .Select(kv => kv.Key).FirstOrDefault();
                // default(Hotkey) may itself be a real action, so the Any check tells "no match"
                // apart from a match on that action.
                if (taken == default(TimelapseVertigo.Common.Settings.Hotkey)
                    && !game.Any(kv => (int)kv.Key < First && kv.Value == k.Key)) continue;

                var owner = ModLoader.Find(k.Mod);
                // The player's choice is detected by a saved setting in the owning mod's settings.
                var theirs = owner != null && owner.Instance != null
                    && owner.Instance.Settings.Get(k.SettingKey) != null;
                if (theirs) {
                    Log.Write("keys: " + k.ModName + " (" + k.Label + ") uses " + k.Key
                        + ", also the game's " + taken + ": both act");
                }
                else {
                    Log.Write("keys: " + k.ModName + " (" + k.Label + ") wanted " + k.Key
                        + ", the game's " + taken + ": unbound, set one in Options -> Controls");
                    k.Key = Keys.None;
                }
            }
        }

        // What a rebind does for a keybind: the slot holds the key, the mod's settings record it, and
        // Changed is raised when the key differs from the old one.
        internal static void Set(Keybind k, Keys key, bool inOptions) {
            // The setting is written even when the key is unchanged; log and Changed happen only
            // on a real change.
            var old = k.Key;
            k.Key = key;
            ModSettings.For(k.Mod).Set(k.SettingKey, key.ToString());
            if (old == key) return;

            var clash = ClashOf(k, key);
            Log.Write("keys: " + k.ModName + " (" + k.Label + ") now " + Name(key)
                + (inOptions ? " (Options)" : " (Rebind)")
                + (clash == null ? string.Empty : ", also " + clash + "'s: both act"));
            // The change record is built only when a handler exists.
            if (Changed.Any) {
                var change = new KeybindChange {
                    Keybind = k, OldKey = old, Key = key, InOptions = inOptions
                };
                Changed.Run(h => h(change));
            }
        }

        // Whoever else holds a key, for the log line.
        internal static string ClashOf(Keybind k, Keys key) {
            // Other mods' active keybinds are checked before the game's real slots, so a mod clash
            // is named first.
            if (key == Keys.None) return null;
            var mine = all.FirstOrDefault(x => x != k && x.Active && x.Key == key);
            if (mine != null) return mine.ModName + " (" + mine.Label + ")";
            var es = ces.a();
            var game = es?.aq1()?.e()?.c();
            if (game == null) return null;
            foreach (var kv in game) {
                if ((int)kv.Key < First && kv.Value == key) return "the game's " + kv.Key;
            }
            return null;
        }

        /// <summary>
        /// A null mod is passed on as a null id, which matches only keybinds whose Mod is null.
        /// </summary>
        public static IList<Keybind> Of(WorksMod mod) { return OfId(mod == null ? null : mod.Id); }

        // What a mod has registered, by id, in registration order.
        internal static IList<Keybind> OfId(string modId) {
            return all.Where(k => k.Active && string.Equals(k.Mod, modId, StringComparison.OrdinalIgnoreCase))
                      .ToList();
        }

        // The key the game has bound to one of its own actions, by the action's name.
        public static Keys GameKey(string action) {
            try {
                // The name is matched case-insensitively; any parse or lookup failure gives
                // Keys.None.
                var h = (TimelapseVertigo.Common.Settings.Hotkey)Enum.Parse(
                    typeof(TimelapseVertigo.Common.Settings.Hotkey), action, true);
                return d1o.a(h);
            }
            catch { return Keys.None; }
        }

        public static string Name(Keys key) {
            return key == Keys.None ? "(none)" : key.ToString();
        }

        // For a reload: registrations for code since replaced.
        internal static void Forget(string mod) {
            // Entries stay in all so slots remain valid; Add with the same mod and id makes them
            // active again.
            foreach (var k in all) {
                if (string.Equals(k.Mod, mod, StringComparison.OrdinalIgnoreCase)) k.Active = false;
            }
        }
    }
}
