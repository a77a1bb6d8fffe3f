/*
 * Reads b0b entity state through reflection handles and aspect lookups, and sorts entities for
 * drawing: flat or not, character or not, what they make their tile, and how they stand toward the
 * player. Character is the gate for most of it, since only a c5x with an amc aspect counts.
 * AttitudeOf, IsHostile and OutlineColor all pass through it before asking the amc holder for its
 * review of the player taken from the session service. Lookups that touch the session are wrapped,
 * so a fault yields a neutral or not-hostile answer instead of an exception.
 */
using System;
using System.Collections;
using System.Reflection;
using Microsoft.Xna.Framework;

namespace UnderRailWorks {
    /// <summary>
    /// An entity, <c>b0b</c>. A character is an entity of type <c>c5x</c>
    /// with an <c>amc</c> aspect.
    /// </summary>
    internal static class Entities {
        static readonly FieldInfo FloorField = typeof(b0b).GetField("f");
        static readonly FieldInfo GroundField = typeof(b0b).GetField("g");
        static readonly FieldInfo MapField = typeof(b0b).GetField("d");
        static readonly FieldInfo ScaleXField = typeof(b0b).GetField("ac");
        static readonly FieldInfo ScaleYField = typeof(b0b).GetField("ad");
        /// <summary>
        /// This field is declared on cae, so Name's entity must be a cae or derive from it, or
        /// GetValue throws.
        /// </summary>
        static readonly FieldInfo NameField = typeof(cae).GetField("b", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>The outline colours by attitude, <c>adi.ae</c>.</summary>
        static readonly FieldInfo OutlineColours = typeof(adi).GetField("ae", BindingFlags.Public | BindingFlags.Static);

        /// <summary>Whether an entity is a floor.</summary>
        public static bool IsFloor(b0b e) => (bool)FloorField.GetValue(e);

        /// <summary>Whether an entity is the ground.</summary>
        public static bool IsGround(b0b e) => (bool)GroundField.GetValue(e);

        /// <summary>An entity's position.</summary>
        public static Vector3 MapPosition(b0b e) => (Vector3)MapField.GetValue(e);

        /// <summary>An entity's scale factors (x, y), never below zero.</summary>
        public static Vector2 Scale(b0b e) => new Vector2(
            Math.Max(0f, (float)ScaleXField.GetValue(e)),
            Math.Max(0f, (float)ScaleYField.GetValue(e)));

        /// <summary>The entity as a character, or <c>null</c>.</summary>
        public static c5x Character(b0b e) => e is c5x ch && ch.GetAspect<amc>() != null ? ch : null;

        /// <summary>Whether the entity is the player character.</summary>
        public static bool IsPlayer(b0b e) { var ch = Character(e); return ch != null && ch.o(); }

        /// <summary>The entity's name, or an empty string.</summary>
        public static string Name(b0b e) => e != null ? NameField.GetValue(e) as string ?? string.Empty : string.Empty;

        /// <summary>
        /// No entity, no area: null in, null out.
        /// </summary>
        public static aud AreaOf(b0b e) => e == null ? null : e.ag();

        /// <summary>What kind of thing an entity makes its tile: a door, nothing,
        ///   or a solid one, unnamed or named. Characters aren't solids.</summary>
        public static TileKind Solid(b0b e) {
            // Anything not a c5x is nothing, and so is a c5x that passes Character, which keeps
            // characters out of the solids.
            if (!(e is c5x ch) || Character(e) != null) return TileKind.Nothing;
            // A cnb aspect makes a door before the later checks, so a door that also has cd0 still
            // counts as a door.
            if (ch.GetAspect<cnb>() != null) return TileKind.Door;
            // A solid needs cd0 and must lack dha.
            if (ch.GetAspect<cd0>() == null || ch.GetAspect<dha>() != null) return TileKind.Nothing;
            // A solid with a null or empty name is a Wall; one with a name is a Prop.
            return string.IsNullOrEmpty(Name(e)) ? TileKind.Wall : TileKind.Prop;
        }

        /// <summary>A character's attitude to the player. <c>None</c> for an
        ///   entity that is no character, <c>Neutral</c> when it can't be
        ///   judged.</summary>
        public static Attitude AttitudeOf(b0b e) {
            // Any exception from the aspect or session lookups lands in the catch and reads as
            // Neutral.
            try {
                var ch = Character(e);
                if (ch == null) return Attitude.None;
                // Character has already shown the amc aspect exists, so only aa() can be null
                // here.
                var holder = ch.GetAspect<amc>().aa();
                var session = bpo.GetService<cnk>();
                var player = session?.aqu();
                // Without either the holder or the player there is nothing to compare, so the
                // answer is Neutral.
                if (holder == null || player == null) return Attitude.Neutral;
                var review = holder.a(player.ac(), asp.a);
                // Reviews map one to one: h.a Hostile, h.b Unfriendly, h.d Friendly, h.e Ally;
                // anything else, h.c among them, is Neutral.
                return review == h.a ? Attitude.Hostile :
                    review == h.b ? Attitude.Unfriendly :
                    review == h.d ? Attitude.Friendly :
                    review == h.e ? Attitude.Ally : Attitude.Neutral;
            } catch {
                return Attitude.Neutral;
            }
        }

        /// <summary>An entity's outline colour: gold for the player character
        ///   and for a character whose holder is an <c>e3q</c>, sandy brown for
        ///   one whose holder's <c>bb()</c> holds, otherwise the game's colour
        ///   for its attitude to the player, gray when there is none.</summary>
        public static Color OutlineColor(b0b e) {
            var ch = Character(e);
            if (ch != null) {
                // The gold check comes first, so the player or an e3q holder is gold even when
                // bb() holds.
                if (ch.o() || ch.GetAspect<amc>().aa() is e3q) return Color.Gold;
            }
            if (ch != null && ch.GetAspect<amc>().aa() != null && ch.GetAspect<amc>().aa().bb()) return Color.SandyBrown;
            // The palette is read anew on every call as a non-generic IDictionary keyed by h
            // values.
            var palette = OutlineColours.GetValue(null) as IDictionary;
            Attitude attitude = AttitudeOf(e);
            // Attitudes map back to review keys; None and Neutral both fall to h.c, so a
            // non-character looks up the same colour as a neutral character.
            var key = attitude == Attitude.Hostile ? (object)h.a :
                attitude == Attitude.Unfriendly ? (object)h.b :
                attitude == Attitude.Friendly ? (object)h.d :
                attitude == Attitude.Ally ? (object)h.e : h.c;
            // No palette, or a key it lacks, gives gray.
            return palette != null && palette.Contains(key) ? (Color)palette[key] : Color.Gray;
        }

        /// <summary>Whether an entity has been seen by the observer.</summary>
        public static bool Discovered(b0b e, long observer) => e.b(observer);

        /// <summary>Whether an entity is seen by the observer now.</summary>
        public static bool SeenNow(b0b e, long observer) => e.c(observer);

        /// <summary>Whether a character is hostile or unfriendly to the player.
        ///   Any fault in reading it counts as not hostile.</summary>
        public static bool IsHostile(b0b e) {
            // A non-character gets false through the null holder, and a holder whose bb() holds is
            // also not hostile, unlike in AttitudeOf.
            try {
                var ch = Character(e);
                var holder = ch?.GetAspect<amc>().aa();
                var session = bpo.GetService<cnk>();
                var player = session?.aqu();
                if (holder == null || player == null || holder.bb()) return false;
                var review = holder.a(player.ac(), asp.a);
                // Only h.a and h.b count; h.c, h.d and h.e do not.
                return review == h.a || review == h.b;
            } catch {
                return false;
            }
        }

    }
}
