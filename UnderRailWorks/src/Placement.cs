/*
 * Holds a character placement as settable data: zone, area and cell coordinates or an exact
 * position, blueprint, name, dialog, side, condition, store, and callbacks for setup and use. It
 * has no logic of its own; Friendly starts as true and Facing as -1.
 */
using System;
using Microsoft.Xna.Framework;

namespace UnderRailWorks {
    /// <summary>
    /// Where and how a script places a character.
    /// </summary>
    public sealed class Placement {
        /// <summary>
        /// These two fields are internal, so only toolkit code can mark a placement temporary or
        /// give it an exact world position.
        /// </summary>
        internal bool Temporary;
        /// <summary>An exact world position.</summary>
        internal Vector3? At;
        public bool Friendly { get; set; } = true;
        /// <summary>Which way to face; -1 unless set.</summary>
        public int Facing { get; set; } = -1;
        public Placement() { }
        public string Id { get; set; }
        /// <summary>The zone to stand in.</summary>
        public string Zone { get; set; }
        /// <summary>The area to stand in.</summary>
        public string Area { get; set; }
        /// <summary>Cell coordinates.</summary>
        public int X { get; set; }
        public int Y { get; set; }
        public string Blueprint { get; set; }
        public string Name { get; set; }
        public string Dialog { get; set; }
        /// <summary>null leaves the side as it is.</summary>
        public Side? Side { get; set; }
        public Condition When { get; set; }
        public string Store { get; set; }
        public Action<Character> Setup { get; set; }
        public Action<Character> OnUse { get; set; }
    }
}
