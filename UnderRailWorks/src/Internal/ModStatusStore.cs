/*
 * Turns mod status effects into the game's own status entries and keeps them across saves. Apply
 * builds a game status carrying the mod code and adds it to the character's list, and Remove takes
 * out every entry with that code. Live walks the player and every world character and yields
 * entries whose code starts with "mod:". Record writes what Live finds into the save's
 * "UnderRailWorks.status" entry and Restore re-applies it after a load. Record reads Live, so it
 * finds nothing while Strip has the entries out. Use subscribes Ticked so that each turn reaches
 * the matching ModStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace UnderRailWorks.Internal
{
    /// <summary>
    /// Puts mod status effects on characters as the game's own status effects, with a code
    /// that names their mod, and carries them through saves.
    /// </summary>
    internal static class ModStatusStore
    {
        const BindingFlags B = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// Each reflected member tries the "m_" name first and the bare name second.
        /// </summary>
        static readonly FieldInfo CodeField = typeof(els).GetField("m_c", B) ?? typeof(els).GetField("c", B);
        static readonly FieldInfo OwnerField = typeof(br5).GetField("m_a", B) ?? typeof(br5).GetField("a", B);
        static readonly FieldInfo ListField = typeof(br5).GetField("m_c", B) ?? typeof(br5).GetField("c", B);
        static readonly PropertyInfo MaxStacksProperty = typeof(els).GetProperty("MaxStacks");

        internal static readonly Dictionary<string, ModStatus> Types = new Dictionary<string, ModStatus>(StringComparer.Ordinal);

        /// <summary>
        /// Goes from the character's entity to its aspect and on to the list object. Any missing
        /// link, including an entity that is not a c5x, gives null, and every caller then does
        /// nothing.
        /// </summary>
        static br5 Effects(Character who)
        {
            var e = who == null ? null : who.Entity as c5x;
            var s = e == null ? null : e.GetAspect<amc>();
            return s == null || s.aa() == null ? null : s.aa().a7();
        }

        internal static ea4? Apply(ModStatus s, Character who, double ms, int stacks, bool refresh)
        {
            var fx = Effects(who);
            if (fx == null) return null;
            var status = new c9i("works", s.Name, s.Icon,
                s.Bonuses.Select(b => b.Make()).ToArray(), null, s.Description, 0);
            // The code is written straight into the private field after construction, so the entry
            // carries s.Code rather than anything derived from the name.
            CodeField.SetValue(status, s.Code);
            // The millisecond time is cut at int.MaxValue for the integer call, while b() gets the
            // full double. For example, 3e9 ms passes 2147483647 to e() and 3e9 to b().
            status.e((int)Math.Min(2147483647, ms));
            status.b(ms);
            var set = MaxStacksProperty.GetSetMethod(true);
            if (set != null) set.Invoke(status, new object[] { s.MaxStacks });
            status.c(Math.Max(1, stacks));
            return fx.a(status, refresh, false, false);
        }

        internal static void Remove(ModStatus s, Character who)
        {
            var fx = Effects(who);
            if (fx == null) return;
            foreach (var x in fx.d().Where(e => e.l() == s.Code).ToList())
                StatusEdit.Remove(x, fx);
        }

        /// <summary>
        /// The player goes in first and the seen set visits each list once, so a player also found
        /// in World.Characters is not yielded twice. If reading World.Characters throws, only the
        /// player is walked. Each list is copied before iterating, so entries can be removed
        /// between yields.
        /// </summary>
        static IEnumerable<KeyValuePair<els, br5>> Live()
        {
            var seen = new HashSet<br5>();
            var people = new List<Character>();
            if (World.Player != null && World.Player.HasStats) people.Add(World.Player);
            try { people.AddRange(World.Characters); } catch { }
            foreach (var c in people)
            {
                var fx = Effects(c);
                if (fx == null || !seen.Add(fx)) continue;
                foreach (var e in ((List<els>)ListField.GetValue(fx)).ToList())
                    if (e != null && e.l() != null && e.l().StartsWith("mod:", StringComparison.Ordinal))
                        yield return new KeyValuePair<els, br5>(e, fx);
            }
        }

        /// <summary>
        /// Mod status effects taken out of their lists while the game writes a save, and put back after.
        /// </summary>
        [ThreadStatic] static List<KeyValuePair<els, br5>> stripped;

        internal static void Strip()
        {
            stripped = Live().ToList();
            foreach (var x in stripped) ((List<els>)ListField.GetValue(x.Value)).Remove(x.Key);
        }

        internal static void PutBack()
        {
            var s = stripped;
            stripped = null;
            // Nothing was stripped on this thread, so there is nothing to return. The Contains
            // check below keeps an entry from being added twice.
            if (s == null) return;
            foreach (var x in s)
            {
                var list = (List<els>)ListField.GetValue(x.Value);
                if (!list.Contains(x.Key)) list.Add(x.Key);
            }
        }

        /// <summary>
        /// Writes each live mod status effect into the save: its code, its owner, time left and stacks.
        /// </summary>
        internal static void Record()
        {
            var list = new List<object>();
            // Entries whose status no loaded mod registers are carried over as they were.
            object had;
            // Only codes that are not registered survive from the old list. Registered ones are
            // written afresh from Live below, so they never appear twice.
            if (SaveFiles.Current.TryGetValue("UnderRailWorks.status", out had) && had is Dictionary<string, object>
                && ((Dictionary<string, object>)had).ContainsKey("list"))
                foreach (var x in ((Dictionary<string, object>)had)["list"] as List<object> ?? new List<object>())
                {
                    var f = x as Dictionary<string, object>;
                    object code;
                    if (f != null && f.TryGetValue("code", out code) && code is string && !Types.ContainsKey((string)code))
                        list.Add(f);
                }
            foreach (var x in Live())
            {
                // An effect list whose owner Combat.OfData can't resolve is left out of the save.
                var c = Combat.OfData(OwnerField.GetValue(x.Value) as efk);
                if (c == null) continue;
                var f = new Dictionary<string, object>();
                f["code"] = x.Key.l();
                // The player is stored as "player". Others are stored by LegacyKey and, when
                // GameData exists, by a uid string that Restore tries first.
                f["owner"] = c.IsPlayer ? "player" : c.LegacyKey;
                f["ms"] = x.Key.ae();
                f["stacks"] = (double)x.Key.t();
                if (!c.IsPlayer && c.GameData != null) f["uid"] = c.GameData.be().ToString();
                list.Add(f);
            }
            if (list.Count > 0) SaveFiles.Current["UnderRailWorks.status"] = new Dictionary<string, object> { { "list", list } };
            else SaveFiles.Current.Remove("UnderRailWorks.status");
        }

        /// <summary>Puts the saved mod status effects back on their owners.</summary>
        internal static void Restore()
        {
            object o;
            if (!SaveFiles.Current.TryGetValue("UnderRailWorks.status", out o) || !(o is Dictionary<string, object>)) return;
            var list = ((Dictionary<string, object>)o)["list"] as List<object>;
            if (list == null) return;
            foreach (var x in list)
            {
                var f = x as Dictionary<string, object>;
                // Entries without a string code and owner, or whose code no loaded mod registers,
                // are skipped and stay in the save for Record to carry over.
                if (f == null || !f.ContainsKey("code") || !(f["code"] is string)
                    || !f.ContainsKey("owner") || !(f["owner"] is string)) continue;
                ModStatus s;
                if (!Types.TryGetValue((string)f["code"], out s)) continue;
                var owner = (string)f["owner"];
                object uid;
                f.TryGetValue("uid", out uid);
                // For a non-player owner, the uid match comes first and the LegacyKey match
                // second. For example, owner "a" with uid "17" takes the character whose be()
                // gives "17", and falls back to LegacyKey "a" only when none does. A missing
                // player gives null, and the entry is skipped.
                var who = owner == "player" ? World.Player
                    : (uid is string ? World.Characters.FirstOrDefault(c => c.GameData != null && c.GameData.be().ToString() == (string)uid) : null)
                    ?? World.Characters.FirstOrDefault(c => c.LegacyKey == owner);
                if (who == null) continue;
                // Removing first means a status already on the character is replaced, not stacked
                // onto.
                Remove(s, who);
                Apply(s, who, Convert.ToDouble(f["ms"]), Convert.ToInt32(f["stacks"]), true);
            }
        }

        static void Ticked(StatusTick t)
        {
            ModStatus s;
            if (t.Character == null || t.Code == null || !t.Code.StartsWith("mod:", StringComparison.Ordinal)
                || !Types.TryGetValue(t.Code, out s)) return;
            s.Tick(t);
        }

        internal static void Use()
        {
            // The private handling flag is set only here, so Ticked is subscribed only once
            // however often Use is called.
            if (handling) return;
            handling = true;
            StatusEffects.Ticked.Add("UnderRailWorks", Ticked, HookOrder.First);
        }

        static bool handling;

        internal static void Install(Harmony harmony)
        {
            // Nothing of the game's to patch: Saves strips, records, puts back and restores these
            // around the game's own saving and loading, and Use hears the turns through
            // StatusEffects.Ticked once a mod adds a status.
        }
    }
}
