/*
 * Reads and changes the player's house through properties of the loaded game. Global fetches a
 * named value from the property collection reached through bpo.GetService<cnk>() and aqu().r(),
 * and returns null when any step gives null, the value has another type, or a call throws. Element
 * state is a dictionary keyed by PlayerHouseElement and exposed with string names; SetElement
 * writes through d39.a instead. Fixed tile rectangles give the floors and rooms.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Ouroboros.Common.Data;
using TimelapseVertigo.Playfield.CustomLogic.Data;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>
    /// The player's house: reads and changes its state as the game keeps it in its global properties.
    /// </summary>
    public static class PlayerHouse
    {
        /// <summary>The game's name of the house's zone.</summary>
        public const string Zone = "cc_ph";

        /// <summary>The game's name of the house's area.</summary>
        public const string Area = "cc_ph1";

        /// <summary>The game's item key for the house key.</summary>
        public const string KeyCode = "key.playerHouse";

        /// <summary>
        /// The state of each of the house's elements (<see cref="PlayerHouseElement"/> name -> state); empty when there is none.
        /// </summary>
        public static IDictionary<string, string> Elements
        {
            get
            {
                Dictionary<PlayerHouseElement, string> state = State("cc_ph_houseState");
                // A new dictionary is built on each read, so changing it leaves the game's state
                // unchanged; the keys are the enum names.
                return state == null ? new Dictionary<string, string>() : state.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value);
            }
        }

        /// <summary>
        /// The state of one of the house's elements (a <see cref="PlayerHouseElement"/> name), null when it has none or there is no such element.
        /// </summary>
        public static string Element(string name)
        {
            // The name is matched ignoring case, so "mainfloordebris" finds MainFloorDebris; a
            // null at any step gives null.
            return State("cc_ph_houseState") is Dictionary<PlayerHouseElement, string> state && Enum.TryParse(name, true, out PlayerHouseElement e) && state.TryGetValue(e, out string v) ? v : null;
        }

        /// <summary>
        /// Sets the state of one of the house's elements (null removes it; a non-empty value is also added to the used values). Returns false when there is no such element or no game is loaded.
        /// </summary>
        public static bool SetElement(string name, string value)
        {
            // Enum.TryParse also accepts numbers, so "99" parses to an undefined value, which
            // IsDefined then rejects; case is ignored.
            if (!Enum.TryParse(name, true, out PlayerHouseElement element) || !Enum.IsDefined(typeof(PlayerHouseElement), element)) return false;
            cnk loader = bpo.GetService<cnk>();
            // Nothing is written unless the service and aqu() both give a value.
            if (loader == null || loader.aqu() == null) return false;
            Dictionary<PlayerHouseElement, string> logic = d39.a(loader.aqu(), null);
            // A null value removes the element; an empty string is stored as it is.
            if (value == null) logic.Remove(element);
            else logic[element] = value;
            // An empty value is stored but not added to the used values.
            if (!string.IsNullOrEmpty(value)) d39.a(loader.aqu()).Add(value);   // used
            return true;
        }

        /// <summary>
        /// Every <see cref="PlayerHouseElement"/> name (what <see cref="SetElement"/> accepts).
        /// </summary>
        public static IList<string> ElementNames { get { return Enum.GetNames(typeof(PlayerHouseElement)); } }

        /// <summary>True when the player carries the house key, or when the house has any element state.</summary>
        public static bool Owned
        {
            get
            {
                Character player = World.Player;
                // The key is checked first; without it, the house counts as owned once it has any
                // element state.
                if (player != null && player.Inventory.Has(KeyCode, 1, true)) return true;
                // With no state dictionary the null-conditional gives null, and null > 0 is false.
                return State("cc_ph_houseState")?.Count > 0;
            }
        }

        /// <summary>
        /// True when the floor's debris element ("MainFloorDebris"/"UpperFloorDebris"/"LowerFloorDebris") is "cleared".
        /// </summary>
        public static bool Renovated(HouseFloor floor)
        {
            // The enum's default value means the main floor, Upper the upper one, and every other
            // value the lower one; Renovated(HouseFloor.Upper) reads UpperFloorDebris.
            string element = floor == default(HouseFloor) ? "MainFloorDebris" : floor == HouseFloor.Upper ? "UpperFloorDebris" : "LowerFloorDebris";
            return Element(element) == "cleared";
        }

        /// <summary>
        /// The tiles one floor takes: the main floor at (11, 12) 6x8, the upper one at (7, 0) 7x5, the lower one at (3, 0) 5x4.
        /// </summary>
        public static Microsoft.Xna.Framework.Rectangle FloorTiles(HouseFloor floor)
        {
            // Rectangles are x, y, width, height in tiles: the main floor spans x 11 to 16 and y
            // 12 to 19.
            return floor == default(HouseFloor) ? new Microsoft.Xna.Framework.Rectangle(11, 12, 6, 8)
                 : floor == HouseFloor.Upper ? new Microsoft.Xna.Framework.Rectangle(7, 0, 7, 5)
                 : new Microsoft.Xna.Framework.Rectangle(3, 0, 5, 4);
        }

        /// <summary>
        /// The tiles one room takes: the kitchen at (1, 7) 7x4, the living room at (1, 12) 10x7, any other at (12, 12) 4x6.
        /// </summary>
        public static Microsoft.Xna.Framework.Rectangle RoomTiles(HouseRoom room)
        {
            // Every room other than the kitchen and living room gets the same rectangle; the
            // living room spans x 1 to 10 and y 12 to 18.
            return room == HouseRoom.Kitchen ? new Microsoft.Xna.Framework.Rectangle(1, 7, 7, 4)
                 : room == HouseRoom.LivingRoom ? new Microsoft.Xna.Framework.Rectangle(1, 12, 10, 7)
                 : new Microsoft.Xna.Framework.Rectangle(12, 12, 4, 6);
        }

        /// <summary>
        /// The level of security the player has bought (0 when none).
        /// </summary>
        public static int SecurityLevel { get { return Variables.Global.Get<int>("loc_cc_ph_securityLevel", 0); } }

        /// <summary>True when the named item key is among the house's owned items.</summary>
        public static bool HasItem(string item)
        {
            HashSet<string> owned = Global<HashSet<string>>("cc_ph_ownedItems");
            // A null item or a missing owned set gives false.
            return owned != null && item != null && owned.Contains(item);
        }

        /// <summary>
        /// A value stored under this name with another type comes back as null.
        /// </summary>
        private static Dictionary<PlayerHouseElement, string> State(string name) { return Global<Dictionary<PlayerHouseElement, string>>(name); }

        private static T Global<T>(string name) where T : class
        {
            try
            {
                cnk loader = bpo.GetService<cnk>();
                PropertyCollection props = loader == null || loader.aqu() == null ? null : loader.aqu().r();
                // The "as T" cast gives null when the property holds another type, so callers get
                // the same null as for a missing property.
                return props == null ? null : props.GetPropertyValue(name) as T;
            }
            catch (Exception e) { Log.Write("house: " + e.Message); return null; }
        }
    }
}
