/*
 * Small public values over the game's world: an Area wraps one aud, one wrapper per aud so that
 * areas compare by reference; KindAt reads a tile from what stands on it. Exit, Resistance and
 * WorldObject carry what Areas, the resistance tables and the object lists fill in.
 */
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;

namespace UnderRailWorks
{
    /// <summary>A part of the room being played: its size, its name and its tiles.</summary>
    public sealed class Area
    {
        internal readonly aud Game;

        Area(aud area)
        {
            Game = area;
        }

        /// <summary>
        /// Weakly keyed on the game's area, so the same aud always gives the same Area while it
        /// lives; a null aud gives null.
        /// </summary>
        static readonly ConditionalWeakTable<aud, Area> Handles = new ConditionalWeakTable<aud, Area>();

        internal static Area Of(aud area)
        {
            return area == null ? null : Handles.GetValue(area, a => new Area(a));
        }

        public int Width { get { return Areas.Width(Game); } }
        public int Height { get { return Areas.Height(Game); } }
        public string Name { get { return Game.Name; } }

        /// <summary>
        /// What a tile is: Nothing off the map or where nothing is, else the first solid that
        /// stands on it (a door, a wall or a prop), else Floor where it has a floor or ground. With
        /// doorsAsFloor a door reads as Floor.
        /// </summary>
        public TileKind KindAt(int x, int y, bool doorsAsFloor)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height) return TileKind.Nothing;
            var tile = Areas.Tile(Game, x, y);
            if (tile == null) return TileKind.Nothing;
            bool floor = false;
            foreach (b0b e in Areas.On(tile))
            {
                var solid = Entities.Solid(e);
                if (solid == TileKind.Door && doorsAsFloor) solid = TileKind.Floor;
                if (solid != TileKind.Nothing) return solid;
                floor |= Entities.IsFloor(e) || Entities.IsGround(e);
            }
            return floor ? TileKind.Floor : TileKind.Nothing;
        }
    }

    /// <summary>A way out of an area: to another zone or to another area of the same one, over these tiles.</summary>
    public sealed class Exit
    {
        internal Exit() { }
        public bool ToOtherZone { get; internal set; }
        public Rectangle Tiles { get; internal set; }
    }

    /// <summary>Protection against one kind of damage: the threshold taken off each hit, then the percent taken off the rest.</summary>
    public sealed class Resistance
    {
        internal Resistance() { }
        public int Threshold { get; internal set; }
        public int Percent { get; internal set; }
    }

    /// <summary>A thing in the world that isn't a character: a machine, a door, a container, a monitor.</summary>
    public sealed class WorldObject
    {
        internal readonly c5x Entity;

        internal WorldObject(c5x entity)
        {
            Entity = entity;
        }
    }
}
