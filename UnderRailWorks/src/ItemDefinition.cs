/*
 * Wraps game item records for mods. ItemDefinition reads and writes the wrapped record directly,
 * so every change applies to the game data at once. Weapon members act only when the record is a
 * bke, and armor members only when it is an eya; otherwise they return 0 or empty and ignore sets.
 * Damage type names pass through DamageTypeOf before anything is written. ItemTooltip edits the
 * line list held in an ecs object through reflection and builds its lines with cq4.a.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnderRailWorks.Internal;

namespace UnderRailWorks {

    public struct DamageRange {
        public string Type { get; set; }
        public int Min { get; set; }
        public int Max { get; set; }
    }

    public sealed class ItemDefinition {
        // Identity is the held game data instance.
        internal readonly bk3 Game;
        internal ItemDefinition(bk3 d) { Game = d; }
        /// <summary>
        /// Two wrappers are equal when they hold the same record. The hash uses the record's
        /// identity, so it agrees with Equals whatever the record type overrides.
        /// </summary>
        public override bool Equals(object obj) { return obj is ItemDefinition d && ReferenceEquals(d.Game, Game); }
        public override int GetHashCode() { return Game == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Game); }
        public static bool operator ==(ItemDefinition a, ItemDefinition b) { return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b)); }
        public static bool operator !=(ItemDefinition a, ItemDefinition b) { return !(a == b); }

        public string Code { get { return Game.a5(); } set { Game.k(value); } }
        public string Name { get { return Game.az(); } set { Game.g(value); } }
        public string Description { get { return Game.a0(); } set { Game.i(value); } }
        public string Icon { get { return Game.a3(); } set { Game.f(value); } }
        public double? Value { get { return Game.bf(); } set { Game.b(value); } }
        public double Weight { get { return Game.a4(); } set { Game.h(value); } }
        public int MaxStack { get { return Game.be(); } set { Game.f(value); } }

        public bool IsWeapon { get { return Game is bke; } }
        public bool IsArmor { get { return Game is eya; } }

        public IList<DamageRange> Damage {
            get {
                var w = Game as bke;
                // Returns a new list on each call; edits to it change nothing until the list is
                // assigned back through the setter.
                return w == null ? new List<DamageRange>() : w.l().Select(d => new DamageRange { Type = d.c().ToString(), Min = d.a(), Max = d.b() }).ToList();
            }
            set {
                var w = Game as bke;
                if (w == null || value == null) return;
                // ToList converts every range before the held list is cleared, so an unknown type
                // name throws and leaves the old damage intact. A null value is ignored.
                var damage = value.Select(r => { var d = new a1q(); d.a(DamageTypeOf(r.Type)); d.b(r.Min); d.a(r.Max); return d; }).ToList();
                var target = w.l();   // fill the held list in place
                target.Clear(); target.AddRange(damage);
            }
        }
        internal static TimelapseVertigo.Rules.Combat.DamageType DamageTypeOf(string name) {
            // A number is not a type: only defined names are accepted.
            TimelapseVertigo.Rules.Combat.DamageType t;
            // Names are trimmed and matched without regard to case. Text starting with a digit is
            // rejected, since Enum.TryParse would accept numbers, and a parsed value must also be
            // a defined member. The exception lists every valid name.
            if (string.IsNullOrEmpty(name) || char.IsDigit(name.Trim()[0]) || !Enum.TryParse(name.Trim(), true, out t) || !Enum.IsDefined(typeof(TimelapseVertigo.Rules.Combat.DamageType), t))
                throw new ArgumentException("unknown damage type \"" + name + "\" (" + string.Join(", ", Enum.GetNames(typeof(TimelapseVertigo.Rules.Combat.DamageType))) + ")");
            return t;
        }

        // These read the live record rather than a captured copy.
        public int ActionPoints { get { var w = Game as bke; return w == null ? 0 : w.v(); } set { var w = Game as bke; if (w != null) w.a(value); } }
        public double CritChance { get { var w = Game as bke; return w == null ? 0 : w.ai(); } set { var w = Game as bke; if (w != null) w.f(value); } }
        public double CritDamage { get { var w = Game as bke; return w == null ? 0 : w.y(); } set { var w = Game as bke; if (w != null) w.c(value); } }
        public int MinStrength { get { var w = Game as bke; return w == null ? 0 : w.i(); } set { var w = Game as bke; if (w != null) w.b(value); } }

        public IDictionary<string, Resistance> Resistances {
            get {
                var a = Game as eya;
                var r = new Dictionary<string, Resistance>();
                // Each call builds a new dictionary keyed by enum name, turning the fraction into
                // a rounded percent, so 0.25 becomes 25. Use SetResistance to change values.
                if (a != null) foreach (var x in a.i()) r[x.b().ToString()] = new Resistance { Threshold = x.a(), Percent = (int)Math.Round(x.c() * 100) };
                return r;
            }
        }
        public void SetResistance(string type, int threshold, int percent) {
            var a = Game as eya;
            if (a == null) return;
            var t = DamageTypeOf(type);
            var list = a.i();
            var existing = list.FindIndex(r => r.b() == t);
            var res = existing >= 0 ? list[existing] : default(du2);
            res.a(t);
            ResistanceThreshold.Invoke(res, threshold, out res);
            res.a(percent / 100.0);
            // The entry for that type is updated and stored back at its index, or appended when
            // missing. A non-armor item returns before the name is checked, and percent is stored
            // as a fraction, so 30 becomes 0.3.
            if (existing >= 0) list[existing] = res; else list.Add(res);
        }
        /// <summary>
        /// Stored as a fraction and exposed as a percent: 0.15 reads as 15, and setting 20 stores
        /// 0.2.
        /// </summary>
        public double ArmorPenalty { get { var a = Game as eya; return a == null ? 0 : a.h() * 100; } set { var a = Game as eya; if (a != null) a.b(value / 100.0); } }
    }

    public sealed class ItemTooltip {
        private static readonly FieldInfo LinesField = typeof(ecs).GetField("a");
        internal ecs Game;

        internal ItemTooltip() { }
        public Item Item { get; internal set; }
        public bool InTrade { get; internal set; }

        /// <summary>
        /// This is the tooltip's own list, so every edit below shows in the tooltip; Game must be
        /// set first.
        /// </summary>
        private List<dl6> Lines
        {
            get { return (List<dl6>)LinesField.GetValue(Game); }
        }

        public int LineCount { get { return Lines.Count; } }

        public string Line(int index)
        {
            // A line's text is the b values of its sections joined together. A line whose section
            // field is not a sequence reads as empty, and an index outside the list throws.
            var sections = SectionsField.GetValue(Lines[index]) as System.Collections.IEnumerable;
            if (sections == null) return string.Empty;
            return string.Concat(sections.Cast<bph>().Select(x => x.b));
        }
        private static readonly System.Reflection.FieldInfo SectionsField = typeof(dl6).GetField("a");
        public void AddLine(string text) { AddLine(text, Microsoft.Xna.Framework.Color.LightGray); }
        public void InsertLine(int index, string text) { InsertLine(index, text, Microsoft.Xna.Framework.Color.LightGray); }

        public void AddLine(string text, Microsoft.Xna.Framework.Color color)
        {
            Lines.Add(cq4.a(text, color, (string)null));
        }
        public void InsertLine(int index, string text, Microsoft.Xna.Framework.Color color)
        {
            // The index is clamped: -5 inserts at the top, and 9 on a four-line tooltip appends.
            var lines = Lines; lines.Insert(Math.Max(0, Math.Min(index, lines.Count)), cq4.a(text, color, (string)null));
        }
        // Label and value on one line
        public void AddValue(string label, string value)
        {
            // The label gets ": " and LightGray and the value gets White, so ("Weight", "2") shows
            // as "Weight: 2".
            Lines.Add(cq4.a(label + ": ", Microsoft.Xna.Framework.Color.LightGray, value, Microsoft.Xna.Framework.Color.White, (string)null, (string)null));
        }
        public void AddSeparator()
        {
            Lines.Add(new dl6());
        }
        public void RemoveLine(int index)
        {
            // Indexes outside the list are ignored.
            var lines = Lines; if (index >= 0 && index < lines.Count) lines.RemoveAt(index);
        }
        public int Find(string text)
        {
            // Returns the first line whose text contains the given text, ignoring case, or -1 if
            // none does.
            for (int i = 0; i < Lines.Count; i++) if (Line(i).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0) return i; return -1;
        }
    }
}
