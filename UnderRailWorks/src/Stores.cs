/*
 * Public face of store changes. Mods register shipments through Stores, which passes them to
 * StoreHooks, and each time the game reads a store the Loading hooks get a StoreLoad wrapping that
 * store's shipment book. StoreLoad and StoreShipment hold the game's own objects in their Game
 * fields and read or change them in place, so every change lands in the live book. The wrappers
 * and the lists they return are made fresh on each read. Changing such a list changes nothing in
 * the store; Add, Remove, AddItem and RemoveItem are the way to edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>
    /// Adds to what stores sell. <see cref="AddRestock"/> puts a shipment
    /// of an item in a store's shipment book, and <see cref="AddOnce"/>
    /// puts one there that is delivered once. <see cref="Loading"/> hooks
    /// can change the book as the store is read.
    /// </summary>
    public static class Stores
    {
        /// <summary>
        /// Puts a shipment of <c>count</c> of the item at <c>itemPath</c>
        /// in the shipment book of the store with the id <c>store</c>,
        /// each time that store is read. Unknown paths are skipped.
        /// </summary>
        public static void AddRestock(WorksMod mod, string store, string itemPath, int count = 1)
        {
            // The mod's Id tags the entry for naming and error reports, so it is checked before
            // anything is registered.
            if (mod == null) throw new ArgumentNullException("mod");
            StoreHooks.Add(mod.Id, store, itemPath, count, false);
        }

        /// <summary>
        /// Like <see cref="AddRestock"/>, but the shipment is marked to be
        /// delivered once (<see cref="StoreShipment.Once"/>).
        /// </summary>
        public static void AddOnce(WorksMod mod, string store, string itemPath, int count = 1)
        {
            // Same path as AddRestock with once set to true; the shipment name gets a ":once"
            // suffix, so a restock and a once-entry for the same item stay two separate shipments.
            if (mod == null) throw new ArgumentNullException("mod");
            StoreHooks.Add(mod.Id, store, itemPath, count, true);
        }

        /// <summary>
        /// When a store is read. Hooks can change the store's shipment
        /// book; the shipments added with <see cref="AddRestock"/> and
        /// <see cref="AddOnce"/> are put there first
        /// (<see cref="HookOrder.First"/>).
        /// </summary>
        public static readonly Hook<Action<StoreLoad>> Loading = new Hook<Action<StoreLoad>>("Stores.Loading");
    }

    /// <summary>
    /// A store being read: its id and its shipment book. Handed to the
    /// <see cref="Stores.Loading"/> hooks.
    /// </summary>
    public sealed class StoreLoad
    {
        /// <summary>
        /// Only StoreHooks builds these, and it sets Game and Store before any hook sees the
        /// object.
        /// </summary>
        internal StoreLoad() { }

        /// <summary>The store's id.</summary>
        public string Store { get; internal set; }

        /// <summary>
        /// The shipments in this store's shipment book: the game's, and
        /// what hooks (<see cref="Stores.AddRestock"/>, <see cref="Add"/>)
        /// put there.
        /// </summary>
        public IList<StoreShipment> Shipments
        {
            // A fresh list on each call: null entries in the book are skipped and each remaining
            // one is wrapped anew, so adding to or removing from this list leaves the book as it
            // was.
            get { return Game.b().Where(d => d != null).Select(d => new StoreShipment(d)).ToList(); }
        }

        /// <summary>
        /// The object returned by the game's store lookup; b() on it gives the list that Add
        /// appends to and Remove takes from.
        /// </summary>
        internal p9 Game;

        /// <summary>
        /// Puts a new shipment of <c>count</c> of the item at
        /// <c>itemPath</c> in this store's shipment book, marked to be
        /// delivered once if <c>once</c>. Null for an empty name or path
        /// or an unknown item.
        /// </summary>
        public StoreShipment Add(string name, string itemPath, int count = 1, bool once = false)
        {
            // An empty name or path returns null before any lookup, and so does a path that ez2.a
            // gives no item for; StoreHooks uses that null to log the missing item.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(itemPath)) return null;
            coh item = ez2.a(itemPath);
            if (item == null) return null;
            // Counts below one are raised to one: a count of 0 or -5 gives a shipment of one.
            item.agh(Math.Max(1, count));
            dcw items = new dcw();
            items.z3(item, false);
            d6w shipment = new d6w();
            shipment.a(name);
            shipment.a(items);
            shipment.a(once);
            // Appended at the end of the book, after the game's own shipments and any added
            // earlier in this read.
            Game.b().Add(shipment);
            return new StoreShipment(shipment);
        }

        /// <summary>Takes a shipment out of this store's shipment book.</summary>
        public bool Remove(StoreShipment shipment)
        {
            // Works with a StoreShipment taken from Shipments, since both wrap the same object; a
            // null shipment gives false without touching the book.
            return shipment != null && Game.b().Remove(shipment.Game);
        }
    }

    /// <summary>
    /// One shipment in a store's shipment book; shape it freely in a
    /// <see cref="Stores.Loading"/> hook.
    /// </summary>
    public sealed class StoreShipment
    {
        /// <summary>
        /// The game's shipment object; every member below reads or writes it directly, so wrappers
        /// made at different times see the same state.
        /// </summary>
        internal readonly d6w Game;

        internal StoreShipment(d6w d) { Game = d; }

        /// <summary>The shipment's name.</summary>
        public string Name { get { return Game.d(); } }

        /// <summary>
        /// The items this shipment delivers; add one with
        /// <see cref="AddItem"/>.
        /// </summary>
        public IList<Item> Items
        {
            get
            {
                // A shipment with no item collection gives an empty list, not null; like
                // Shipments, the list is a copy.
                return Game.i() == null
                    ? new List<Item>()
                    : Game.i().z2().Select(item => new Item(item)).ToList();
            }
        }

        /// <summary>
        /// True if the shipment also has a random pick of items, which
        /// isn't listed in <see cref="Items"/>; remove it with
        /// <see cref="RemoveRandomItems"/>.
        /// </summary>
        public bool HasRandomItems { get { return Game.g() != null; } }

        /// <summary>True if the shipment is delivered once.</summary>
        public bool Once
        {
            get { return Game.a(); }
            // Changes the flag in place; the shipment's name keeps whatever suffix it had.
            set { Game.a(value); }
        }

        /// <summary>True if nothing else is left in stock when the shipment is delivered.</summary>
        public bool ClearsStock { get { return Game.b(); } }

        /// <summary>True if the shipment has conditions on its delivery.</summary>
        public bool HasCondition { get { return Game.h() != null; } }

        /// <summary>
        /// Adds <c>count</c> of the item at <c>itemPath</c> to what this
        /// shipment delivers. False for an unknown item.
        /// </summary>
        public bool AddItem(string itemPath, int count = 1)
        {
            if (string.IsNullOrEmpty(itemPath)) return false;
            coh item = ez2.a(itemPath);
            if (item == null) return false;
            item.agh(Math.Max(1, count));
            // A shipment without an item collection gets one here, so AddItem also works on
            // shipments that had only a random pick.
            if (Game.i() == null) Game.a(new dcw());
            Game.i().z3(item, false);
            return true;
        }

        /// <summary>Takes an item out of this shipment.</summary>
        public bool RemoveItem(Item item)
        {
            // False for a null item, for a shipment with no items, or when z5 reports that nothing
            // was removed.
            return item != null && Game.i() != null && Game.i().z5(item.Game);
        }

        /// <summary>
        /// Removes the random pick (<see cref="HasRandomItems"/>): what's
        /// left are the fixed <see cref="Items"/>.
        /// </summary>
        public void RemoveRandomItems()
        {
            // The cast picks the overload of a that takes a c9y, since a is also called with a
            // name, an item collection and a bool.
            Game.a((c9y)null);
        }

        public override string ToString()
        {
            // Reads like "Name (once): item, item + random"; each part comes from the live
            // properties, so it reflects changes made after the wrapper was built.
            return Name + (Once ? " (once)" : string.Empty)
                 + ": " + string.Join(", ", Items.Select(i => i.ToString()).ToArray())
                 + (HasRandomItems ? " + random" : string.Empty);
        }
    }
}
