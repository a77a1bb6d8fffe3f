/*
 * Gives mods a public handle on one added equipment slot. Fits asks ModSlots.Fits with the slot's
 * Accepts rule, and Get, Put and Take find the character's WorksItemSlot through ModSlots.For.
 * Only Put may create that slot; Get and Take return null when the character has none.
 */
using System;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
	/// <summary>An equipment slot that a mod added for every character.</summary>
	public sealed class ModSlot
	{
		/// <summary>
		/// Null lets every item fit.
		/// </summary>
		internal Func<Item, bool> Accepts;

		internal ModSlot()
		{
		}

		/// <summary>The mod that added the slot.</summary>
		public string Mod { get; internal set; }

		public string Id { get; internal set; }

		/// <summary>What the gear screen shows for the slot.</summary>
		public string Name { get; internal set; }

		internal string Key { get { return ModIds.SlotKey(Mod, Id); } }

		/// <summary>Whether the item may go into this slot.</summary>
		public bool Fits(Item item)
		{
			return item != null && ModSlots.Fits(this, item.Game);
		}

		/// <summary>What the character has in this slot, or <c>null</c>.</summary>
		public Item Get(Character who)
		{
			var slot = ModSlots.For(who, this, false);
			return slot == null || slot.a() == null ? null : new Item(slot.a());
		}

		/// <summary>Moves the item from the character's inventory into this slot; what was in it
		/// goes to the inventory.</summary>
		public bool Put(Character who, Item item)
		{
			// All checks, Simulation.Refuses included, come before any change.
			if (who == null || item == null || !Fits(item) || Simulation.Refuses("ModSlot.Put")) return false;
			var slot = ModSlots.For(who, this, true);
			// The item must leave the inventory before it enters the slot; if Remove fails, the
			// slot's contents stay as they were.
			if (slot == null || !who.Inventory.Remove(item)) return false;
			var old = slot.a();
			slot.a(item.Game);
			if (old != null) who.Inventory.Put(new Item(old), true);
			return true;
		}

		/// <summary>Moves the item in this slot back to the inventory and returns it, or <c>null</c>
		/// when the slot is empty.</summary>
		public Item Take(Character who)
		{
			var slot = ModSlots.For(who, this, false);
			if (slot == null || slot.a() == null || Simulation.Refuses("ModSlot.Take")) return null;
			var item = slot.a();
			// The cast picks which overload of a receives the null.
			slot.a((coh)null);
			return who.Inventory.Put(new Item(item), true);
		}

		public override string ToString()
		{
			return Key;
		}
	}
}
