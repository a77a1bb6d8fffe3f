/*
 * Tracks who is in the party, which body is being played on each thread, the player colours and
 * mod-held rule switches, the togetherness rules and the disabled exits. Members builds a fresh
 * list from the real player plus the tracked companions. Allows uses Members and Missing to hold a
 * transition while anyone is beyond the tightest matching rule's distance. As, Begin and End swap
 * the thread-static acting character and always hand back the previous one, so calls nest.
 * Members, colours, rules and exits each remember the owning mod's id, so Forget and ForgetColors
 * can drop one mod's entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    // #Continuing,#Recruiting,#Movement,#Combat: who is with you. Alone by
    // default; companion mods add to this list.
    public static class Party
    {
        /// <summary>
        /// Maps each added companion to the id of the mod that added it. Every access locks the
        /// dictionary itself.
        /// </summary>
        static readonly Dictionary<Character, string> others = PerGame.Track(new Dictionary<Character, string>(), "party members");

        /// <summary>
        /// Each thread has its own value, which stays null until As or Begin sets it on that
        /// thread.
        /// </summary>
        [ThreadStatic]
        static Character acting;

        public static IList<Character> Members
        {
            get
            {
                // A new list on every call, so callers can change it without touching the party.
                // The real player comes first, then the others.
                var list = new List<Character>();
                var me = World.RealPlayer;
                if (me != null) list.Add(me);
                // Dead or area-less characters are skipped but stay tracked; only Remove, Forget
                // or ForgetMembers drops them.
                lock (others)
                    foreach (var c in others.Keys.ToList())
                    {
                        if (c.Area == null || c.IsDead) continue;
                        // Stops the real player from appearing twice if a mod also added it.
                        if (!list.Contains(c)) list.Add(c);
                    }
                return list;
            }
        }

        // #Alternatives,#Possession: the body that's being played. Null outside As.
        public static Character Acting { get { return acting; } }

        // #Possession: returns the body to its player when it's done, whatever happened in
        // between; nests.
        public static void As(Character who, Action a)
        {
            var before = acting;
            // Only a non-player member can become the acting body; null, the player or a stranger
            // keep the outer one. For example, As(A, () => As(null, f)) still has A acting inside
            // f.
            acting = who != null && !who.IsPlayer && Contains(who) ? who : before;
            // The finally restores the outer body even when a throws, which is what lets calls
            // nest.
            try { a(); }
            finally { acting = before; }
        }

        // #Possession: for Progression's level-up hook, which isn't an action.
        internal static Character Begin(Character who)
        {
            // Chooses like As but without try/finally, so the caller must pass the returned value
            // to End, undoing Begin calls in reverse order.
            var before = acting;
            acting = who != null && !who.IsPlayer && Contains(who) ? who : before;
            return before;
        }
        internal static void End(Character before) { acting = before; }
        public static void RaiseLevelUp(Character who, int level)
        {
            // Builds no event and enters no As when the hook reports no handlers.
            if (!Progression.LeveledUp.Any) return;
            var e = new LevelUp { Character = who, Level = level };
            // Handlers see who as Acting only if who is a non-player member.
            As(who, () => Progression.LeveledUp.Run(h => h(e)));
        }

        // #Playing,#Combat: switched off, no other member's skills count as yours.
        public static bool TriggersCountMembers { get { return RuleHolds[(int)PartyRule.TriggersCountMembers].On; } }

        // #Playing,#Combat: which side's skill tripped the rule whose gate is being asked
        // about.
        [ThreadStatic]
        internal static bool armorAlone;
        /// <summary>
        /// A plain static, shared by every thread, unlike armorAlone above.
        /// </summary>
        public static Character TriggeringCharacter { get; internal set; }
        // "I'm with my team": when it's off, a faction piece counts for you alone.
        public static bool FactionArmorCountsAnyMember { get { return !armorAlone && RuleHolds[(int)PartyRule.FactionArmorCountsAnyMember].On; } }
        public static bool ReactionsCountMembers { get { return RuleHolds[(int)PartyRule.ReactionsCountMembers].On; } }
        public static bool TrapsCountMembers { get { return RuleHolds[(int)PartyRule.TrapsCountMembers].On; } }
        public static bool Safeguards { get { return RuleHolds[(int)PartyRule.Safeguards].On; } }

        /// <summary>
        /// Checks the rule's numeric value against the holder count, so a cast from an out-of-range
        /// int throws here instead of indexing past the array.
        /// </summary>
        public static void SetRule(WorksMod mod, PartyRule rule, bool on) { if (mod == null) throw new ArgumentNullException("mod"); if ((int)rule < 0 || (int)rule >= RuleHolds.Length) throw new ArgumentOutOfRangeException("rule"); HoldRule(mod.Id, rule, on); }
        internal static void HoldRule(string mod, PartyRule rule, bool on) { RuleHolds[(int)rule].Set(mod, on); }
        /// <summary>
        /// One holder per PartyRule name, indexed by (int)rule, so entries line up when the enum's
        /// values run from 0 to count-1.
        /// </summary>
        static readonly ModHold[] RuleHolds = Enum.GetNames(typeof(PartyRule)).Select(n => new ModHold("Party." + n)).ToArray();

        public static readonly Hook<Action<FollowerArrival>> FollowerArrived = new Hook<Action<FollowerArrival>>("Party.FollowerArrived");

        public static void Add(WorksMod mod, Character c)
        {
            if (c == null) return;
            // Adding a character again overwrites the owner, so the last mod to add it is the one
            // whose Forget removes it.
            lock (others) others[c] = mod.Id;
        }

        /// <summary>
        /// Kept in step with colourBy; both are changed only under the lock on colours.
        /// </summary>
        static readonly Dictionary<Character, Color> colours = PerGame.Track(new Dictionary<Character, Color>(), "player colours");
        static readonly Dictionary<Character, string> colourBy = PerGame.Track(new Dictionary<Character, string>(), "player colours' mods");

        public static void SetColor(WorksMod mod, Character c, Color? color)
        {
            if (mod == null) throw new ArgumentNullException("mod");
            if (c == null) return;
            lock (colours)
            {
                string was;
                // Logs only when a different mod, compared case-insensitively, overwrites an
                // existing colour; the same mod setting it again is silent.
                if (color != null && colourBy.TryGetValue(c, out was) && !string.Equals(was, mod.Id, StringComparison.OrdinalIgnoreCase)) Log.Write("party: " + mod.Id + " replaces " + was + "'s colour for " + c.Name);
                // A null colour clears the entry, whichever mod set it.
                if (color != null) { colours[c] = color.Value; colourBy[c] = mod.Id; }
                else { colours.Remove(c); colourBy.Remove(c); }
            }
        }

        internal static void ForgetColors(string mod)
        {
            lock (colours)
            {
                // The keys are collected first because removing entries while enumerating the
                // dictionary would throw.
                var from = colourBy.Where(kv => string.Equals(kv.Value, mod, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList();
                foreach (var c in from) { colours.Remove(c); colourBy.Remove(c); }
                if (from.Count > 0) Log.Write("party: " + mod + " is gone: its " + from.Count + " player colour(s) too");
            }
        }
        public static Color? ColorOf(Character c)
        {
            if (c == null) return null;
            lock (colours)
            {
                Color col;
                if (colours.TryGetValue(c, out col)) return col;
                // Falls back to any stored Character whose Entity is the same reference, so a
                // different Character object for the same entity gets that colour; the first match
                // wins.
                if (colours.Count == 0) return null;
                var kv = colours.FirstOrDefault(k => ReferenceEquals(k.Key.Entity, c.Entity));
                // A null Key means FirstOrDefault found nothing.
                return kv.Key != null ? (Color?)kv.Value : null;
            }
        }

        public static void Remove(Character c)
        {
            if (c != null) lock (others) others.Remove(c);
        }

        // #Playing: whether this is you or one of your party.
        public static bool Contains(Character c)
        {
            if (c == null) return false;
            // The player always counts, even if it was never added.
            if (c.IsPlayer) return true;
            lock (others) return others.ContainsKey(c);
        }

        // #Recruiting,#Continuing: a rule about being together, made before anyone's together.
        public static void NeedTogether(WorksMod mod, PartyNeed need, string key, float distance = 8f)
        {
            lock (rules)
            {
                // Replaces an entry with the same mod, need and key, so calling again only changes
                // the distance. Ids are compared exactly here.
                rules.RemoveAll(r => r.Mod == mod.Id && r.Need == need && r.Key == key);
                rules.Add(new Rule { Mod = mod.Id, Need = need, Key = key, Distance = distance });
            }
        }
        public static void DontNeedTogether(WorksMod mod, PartyNeed need, string key)
        {
            lock (rules) rules.RemoveAll(r => r.Mod == mod.Id && r.Need == need && r.Key == key);
        }

        // #Recruiting,#Continuing: who you're playing apart from, for a rule to say.
        public static IList<Character> Missing(Character who, float distance)
        {
            if (who == null) return new List<Character>();
            var at = who.Position;
            // Only X and Y count. For example, with who at (0,0) and a member at (6,8), the
            // distance is 10, so that member is missing for 8 but not for 12.
            return Members.Where(c => c != who && Vector2.Distance(new Vector2(c.Position.X, c.Position.Y), new Vector2(at.X, at.Y)) > distance).ToList();
        }

        // #Recruiting,#Continuing: held up on a rule's account if there is one and someone's out of reach. With no members, there's nothing to wait for.
        internal static bool Allows(PartyNeed need, string key, Character who)
        {
            // A player alone gives a count of 1, so there is never anyone to wait for.
            if (who == null || !Contains(who) || Members.Count < 2) return true;
            Rule rule;
            // A rule with a null Key matches any key. Of the matches, the smallest distance wins:
            // with rules of 8 and 5, members must be within 5.
            lock (rules) rule = rules.Where(r => r.Need == need && (r.Key == null || string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase))).OrderBy(r => r.Distance).FirstOrDefault();
            if (rule == null) return true;
            var gone = Missing(who, rule.Distance);
            if (gone.Count == 0) return true;
            // Lists the missing names in Members order.
            Combat.Float(who, "Everyone needs to be here (" + string.Join(", ", gone.Select(c => c.Name).ToArray()) + " isn't)", new Color?(Color.Orange));
            return false;
        }
        internal static void ForgetMembers() { lock (others) others.Clear(); }
        internal static void Forget(string mod)
        {
            // The mod id must match exactly here, whereas ForgetColors ignores case.
            lock (rules) rules.RemoveAll(r => r.Mod == mod);
            lock (others)
                foreach (var c in others.Where(kv => kv.Value == mod).Select(kv => kv.Key).ToList()) others.Remove(c);
        }

        static readonly List<Rule> rules = new List<Rule>();

        // #Party: one rule a mod keeps about who has to be here before an arrangement starts.
        sealed class Rule { public string Mod; public PartyNeed Need; public string Key; public float Distance; }
    }

    // #World: paths this game is told never to go down, shared with every mod.
    public static class Exits
    {
        /// <summary>
        /// Disabling the same key again hands ownership to the newer mod.
        /// </summary>
        public static void Disable(WorksMod mod, string zone, string area, int x, int y) { if (mod == null) throw new ArgumentNullException("mod"); lock (off) off[Key(zone, area, x, y)] = mod.Id; }
        public static void Enable(string zone, string area, int x, int y)
        {
            lock (off)
            {
                // With an area, only that exact entry goes, and a zone-wide entry stays. With a
                // null area, every entry on that tile in the zone goes, whatever its area.
                if (area != null) { off.Remove(Key(zone, area, x, y)); return; }
                foreach (var k in off.Keys.Where(k => SameTile(k, zone, x, y)).ToList()) off.Remove(k);
            }
        }
        public static bool IsEnabled(string zone, string area, int x, int y)
        {
            lock (off)
            {
                if (off.Count == 0) return true;
                // An entry stored with no area blocks that tile in every area of the zone.
                if (area != null) return !(off.ContainsKey(Key(zone, null, x, y)) || off.ContainsKey(Key(zone, area, x, y)));
                // A null area asks whether the tile is off in any area of the zone.
                return !off.Keys.Any(k => SameTile(k, zone, x, y));
            }
        }
        internal static void Forget(string mod) { lock (off) foreach (var k in off.Where(kv => kv.Value == mod).Select(kv => kv.Key).ToList()) off.Remove(k); }

        // #World,#Teleporting: ways this game is told not to take, keyed by zone, area and the exact tile.
        static readonly Dictionary<string, string> off = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// For example, Key("Z", null, 3, 4) gives "Z||3|4"; null and empty names give the same
        /// key.
        /// </summary>
        static string Key(string zone, string area, int x, int y) { return (zone ?? string.Empty) + "|" + (area ?? string.Empty) + "|" + x + "|" + y; }
        static bool SameTile(string key, string zone, int x, int y)
        {
            var parts = key.Split('|');
            // Ignores the area part, compares the zone case-insensitively like the dictionary, and
            // compares x and y as decimal text.
            return parts.Length == 4 && string.Equals(parts[0], zone ?? string.Empty, StringComparison.OrdinalIgnoreCase) && parts[2] == x.ToString() && parts[3] == y.ToString();
        }
    }
}
