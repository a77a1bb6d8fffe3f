/*
 * Public handle on one trap entity and its ed2 aspect, plus the static Traps entry point that
 * lists trap entities and holds the four trap hooks. A Trap only keeps references, so its
 * difficulties and known-to state are read from the aspect on every access. InZone builds new Trap
 * objects on each call, so two lists hold different objects for the same entity.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Ouroboros.Playfield.References;
using UnderRailWorks.Internal;

namespace UnderRailWorks {
    public sealed class Trap {
        internal c5x Entity;
        internal ed2 Aspect;

        internal Trap() {
        }

        public Vector3 Position {
            get {
                return Entity.acr();
            }
        }

        public int DetectDifficulty {
            get {
                return TrapHooks.Detect(Aspect);
            }
        }

        public int DisarmDifficulty {
            get {
                return TrapHooks.Get(Aspect);
            }
        }

        /// <summary>
        /// False for a null character or one with no entity; otherwise looks up the entity's qe()
        /// value in the aspect's spotted set.
        /// </summary>
        public bool KnownTo(Character c) {
            return c != null && c.Entity != null && TrapHooks.Spotted(Aspect).Contains(c.Entity.qe());
        }

        /// <summary>
        /// Refuses characters without an amc aspect. Otherwise it adds the character's qe() to the
        /// spotted set and, for the player only, also calls b4h.a when j() is false; true if either
        /// step reports a change.
        /// </summary>
        public bool Reveal(Character who) {
            c5x entity = who == null ? null : who.Entity as c5x;
            if (entity == null || entity.GetAspect<amc>() == null) {
                return false;
            }
            bool added = TrapHooks.Spotted(Aspect).Add(((cae)entity).qe());
            bool discovered = who.IsPlayer && !((b4h)Aspect).j() && ((b4h)Aspect).a((b0b)entity, false, false);
            return added || discovered;
        }

        public bool IsDiscovered {
            get {
                return ((b4h)Aspect).j();
            }
        }

        /// <summary>
        /// Needs the character's amc aspect and a bb3 from dgk. It builds an eu7 through ecf.a and
        /// passes it to cp.b with both entities, returning true only when that gives a non-null
        /// value.
        /// </summary>
        public bool Disarm(Character who) {
            c5x entity = who == null ? null : who.Entity as c5x;
            amc stealth = entity == null ? null : entity.GetAspect<amc>();
            bb3 rules = dgk.Get<bb3>();
            if (stealth == null || rules == null) {
                return false;
            }
            eu7 action = ecf.a(rules, new eru(new EntityAspectReference<amc, amc>(stealth)), null) as eu7;
            return action != null && cp.b(action, entity, Entity) != null;
        }
    }

    public sealed class TrapScore {
        internal TrapScore() {
        }

        public Character Character { get; internal set; }

        public int Score { get; set; }
    }

    public static class Traps {
        public static IList<Trap> InZone {
            get {
                // Empty, never null, when there is no current zone; each call scans every cell
                // again.
                var found = new List<Trap>();
                c1a zone = Areas.CurrentZone();
                if (zone == null) {
                    return found;
                }
                foreach (aud cell in zone.j()) {
                    foreach (b0b raw in cell.d()) {
                        c5x entity = raw as c5x;
                        ed2 trap = entity == null ? null : entity.GetAspect<b4h>() as ed2;
                        if (trap != null) {
                            found.Add(new Trap { Entity = entity, Aspect = trap });
                        }
                    }
                }
                return found;
            }
        }

        public static readonly Hook<Action<TrapDisarm>> Disarming = new Hook<Action<TrapDisarm>>("Traps.Disarming");

        public static readonly Hook<Action<TrapDisarmResult>> DisarmAttempted = new Hook<Action<TrapDisarmResult>>("Traps.DisarmAttempted");

        // fires once, on the first look
        public static readonly Hook<Action<TrapSpotted>> Spotted = new Hook<Action<TrapSpotted>>("Traps.Spotted");

        public static readonly Hook<Action<TrapScore>> ModifyDetection = new Hook<Action<TrapScore>>("Traps.ModifyDetection");
    }
}
