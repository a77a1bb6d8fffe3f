/*
 * Wraps a door object on a loaded map together with its door aspect, so mods can read its id,
 * position and lock and open, close or toggle it; also describes a pending player order that a
 * handler may cancel.
 */
using HarmonyLib;
using Microsoft.Xna.Framework;
using GameEntity = c5x;
using GameDoorAspect = cnb;
using GameToggleAspect = b0e;
using GameMapEntity = cae;
using GameAspectHolder = b0b;
using GameLockAspect = d2b;

namespace UnderRailWorks
{
    using Internal;
    /// <summary>One door in the world: a door object on a loaded map with its door aspect -- its entity id, its
    /// position, whether it's open, and its lock.</summary>
    public sealed class Door
    {
        internal readonly GameEntity Entity;
        internal readonly GameDoorAspect Aspect;

        /// <summary>
        /// Both are kept as given; the entity supplies id, position and lock, the aspect the open
        /// state.
        /// </summary>
        internal Door(GameEntity e, GameDoorAspect a) { Entity = e; Aspect = a; }

        /// <summary>The door object's map entity id.</summary>
        public string EntityId { get { return ((GameMapEntity)Entity).qe().ToString(); } }

        /// <summary>The door's position on the map.</summary>
        public Vector3 Position { get { return Entities.MapPosition(Entity); } }

        /// <summary>Whether the door is open, settable directly.</summary>
        public bool IsOpen
        {
            get { return ((GameToggleAspect)Aspect).q(); }
            // The aspect is called only when the state differs, so setting a door to the state it
            // already has does nothing.
            set { if (((GameToggleAspect)Aspect).q() != value) ((GameToggleAspect)Aspect).d(value); }
        }

        /// <summary>Toggles it.</summary>
        public void Toggle() { ((GameToggleAspect)Aspect).b(!((GameToggleAspect)Aspect).q()); }

        // the game's own "is this door locked" -- its lock aspect's answer; false on a door without one
        public bool IsLocked
        {
            get
            {
                // The lock aspect is fetched on every read rather than held, as in Lock below.
                GameLockAspect lockAspect = ((GameAspectHolder)Entity).GetAspect<GameLockAspect>();
                return lockAspect != null && lockAspect.n();
            }
        }

        // the door's lock -- null on a door without a lock aspect
        public ObjectLock Lock
        {
            get
            {
                GameLockAspect lockAspect = ((GameAspectHolder)Entity).GetAspect<GameLockAspect>();
                // Each read returns a new ObjectLock wrapper.
                return lockAspect == null ? null : new ObjectLock(lockAspect);
            }
        }
    }

    /// <summary>A pending player order -- cancel it to stop it.</summary>
    public sealed class PlayerOrder : Cancellable
    {
        /// <summary>
        /// Public, unlike the other event types' constructors, so any code can create an order.
        /// </summary>
        public PlayerOrder() { }

        /// <summary>What kind of order it is.</summary>
        public PlayerOrderKind Kind { get; internal set; }

        /// <summary>The target tile's X.</summary>
        public int X { get; internal set; }

        /// <summary>The target tile's Y.</summary>
        public int Y { get; internal set; }

        /// <summary>The character targeted, if any.</summary>
        public Character Target { get; internal set; }

        /// <summary>The map entity id of the target, if any.</summary>
        public string TargetEntityId { get; internal set; }

        /// <summary>The ability used, if any.</summary>
        public string AbilityId { get; internal set; }

        /// <summary>The item used, if any.</summary>
        public string ItemId { get; internal set; }

        /// <summary>Whether the order targets a tile.</summary>
        public bool TargetsTile { get; internal set; }

        /// <summary>Whether the order targets the one giving it.</summary>
        public bool TargetsSelf { get; internal set; }
    }
}
