/*
 * Describes the combat events given to mods: damage about to land and its outcome, a hit chance
 * before the roll, turn points, combat start and end, a character's turn, and the end of a round.
 * Constructors are internal and most setters are internal too, so only the toolkit builds and
 * fills these objects. Mods can change DamagePart.Amount (also through IncomingDamage.Scale),
 * HitChance.Chance and a turn's action and movement points. IncomingDamage derives from
 * Cancellable; AttackOutcome only reports results after the roll.
 */
using System;
using System.Collections.Generic;

namespace UnderRailWorks {
    /// <summary>One piece of an attack's damage: its type and its amount.</summary>
    public sealed class DamagePart {
        /// <summary>The damage type's name.</summary>
        public string Type { get; internal set; }
        /// <summary>The number of this type to be dealt.</summary>
        public int Amount { get; set; }

        internal int Index = -1;
        internal DamagePart() { }
        /// <summary>
        /// Prints the amount, then a space, then the type name; an amount of 12 prints as "12 "
        /// followed by the type.
        /// </summary>
        public override string ToString() => Amount + " " + Type;
    }

    /// <summary>An attack about to land.</summary>
    public sealed class IncomingDamage : Cancellable {
        /// <summary>
        /// Parts holds one live DamagePart per damage type, so an edit through Amount or Scale is
        /// seen by anyone who reads the same list afterwards.
        /// </summary>
        internal IncomingDamage() { }

        /// <summary>Who is being hit.</summary>
        public Character Target { get; internal set; }
        /// <summary>Whose attack it is.</summary>
        public Character Attacker { get; internal set; }
        /// <summary>The item that delivers the attack.</summary>
        public Item Weapon { get; internal set; }
        /// <summary>The ammo the attack uses.</summary>
        public string Ammo { get; internal set; }
        /// <summary>The attacker's name, for log lines.</summary>
        public string AttackerName { get; internal set; }
        /// <summary>The player's own attack.</summary>
        public bool ByPlayer { get; internal set; }
        /// <summary>Whether the attack connected.</summary>
        public bool Hit { get; internal set; }
        /// <summary>Whether the roll critted.</summary>
        public bool Critical { get; internal set; }
        /// <summary>The damage about to land, one entry per type the attack deals; editable (change <see cref="DamagePart.Amount"/>).</summary>
        public IList<DamagePart> Parts { get; internal set; }

        /// <summary>Multiplies every part (each rounded, floored at 0) in place.</summary>
        public void Scale(float factor) {
            // Each part is rounded separately with Math.Round's default to-even rule: two parts of
            // 5 scaled by 0.5 are 2.5 each, which rounds to 2, for 4 in all. A negative factor
            // brings every amount to 0, never below.
            foreach (var part in Parts)
                part.Amount = Math.Max(0, (int)Math.Round(part.Amount * factor));
        }
    }

    /// <summary>An attack after the roll: whether it connected, what was dealt, whether it killed.</summary>
    public sealed class AttackOutcome {
        /// <summary>
        /// Has the same attacker, weapon and roll fields as IncomingDamage, plus Killed and
        /// HealthLost. Every setter is internal, so mods can only read it.
        /// </summary>
        internal AttackOutcome() { }

        /// <summary>Who was hit.</summary>
        public Character Target { get; internal set; }
        /// <summary>Whose attack it is.</summary>
        public Character Attacker { get; internal set; }
        /// <summary>The item that delivered the attack.</summary>
        public Item Weapon { get; internal set; }
        /// <summary>The ammo the attack used.</summary>
        public string Ammo { get; internal set; }
        /// <summary>The attacker's name, for log lines.</summary>
        public string AttackerName { get; internal set; }
        /// <summary>The player's own attack.</summary>
        public bool ByPlayer { get; internal set; }
        /// <summary>Whether the attack connected.</summary>
        public bool Hit { get; internal set; }
        /// <summary>Whether the roll critted.</summary>
        public bool Critical { get; internal set; }
        /// <summary>Whether the attack killed the target.</summary>
        public bool Killed { get; internal set; }
        /// <summary>Health the target lost across all parts of this attack.</summary>
        public int HealthLost { get; internal set; }
        /// <summary>The damage dealt, one entry per type.</summary>
        public IList<DamagePart> Parts { get; internal set; }
    }

    /// <summary>A chance to hit about to be rolled.</summary>
    /// <remarks>Set <see cref="Chance"/> to change the figure.</remarks>
    public sealed class HitChance {
        /// <summary>
        /// Chance is the only property with a public setter. Nothing here clamps it, so the code
        /// that sets it must keep the value within 0 to 1.
        /// </summary>
        internal HitChance() { }

        /// <summary>Who is attacking.</summary>
        public Character Attacker { get; internal set; }
        /// <summary>Who is being attacked.</summary>
        public Character Target { get; internal set; }
        /// <summary>Ranged attack or melee attack.</summary>
        public AttackKind Kind { get; internal set; }
        /// <summary>The probability (0 to 1) that will be used.</summary>
        public double Chance { get; set; }
    }

    /// <summary>A character's turn points.</summary>
    public sealed class TurnPoints {
        /// <summary>
        /// Only ActionPoints and MovementPoints have public setters; Character is fixed by the
        /// toolkit.
        /// </summary>
        internal TurnPoints() { }

        /// <summary>Whose turn it is.</summary>
        public Character Character { get; internal set; }
        /// <summary>Action points the turn comes with.</summary>
        public int ActionPoints { get; set; }
        /// <summary>Movement points the turn comes with.</summary>
        public int MovementPoints { get; set; }
    }

    /// <summary>A combat that just started.</summary>
    public sealed class CombatStart {
        /// <summary>
        /// Carries no data; the event itself is the whole message.
        /// </summary>
        internal CombatStart() { }
    }

    /// <summary>A combat that just ended.</summary>
    public sealed class CombatEnd {
        /// <summary>
        /// Unlike CombatStart, this event carries the number of rounds the combat ran.
        /// </summary>
        internal CombatEnd() { }

        /// <summary>How many rounds the combat ran.</summary>
        public int Round { get; internal set; }
    }

    /// <summary>A character's turn in a combat.</summary>
    public sealed class CombatTurn {
        /// <summary>
        /// Character is the only value and it cannot be changed by mods.
        /// </summary>
        internal CombatTurn() { }

        /// <summary>Whose turn it is.</summary>
        public Character Character { get; internal set; }
    }

    /// <summary>A round that is over.</summary>
    public sealed class RoundEnd {
        internal RoundEnd() { }

        /// <summary>The round that just ended.</summary>
        public int Round { get; internal set; }
    }
}
