/*
 * Registers mod slots in ModSlots.Types, from which every character's gear draws, and lists them,
 * always under a lock on that same dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
	/// <summary>The equipment slots the mods add.</summary>
	public static class EquipmentSlots
	{
		/// <summary>Adds a slot; <paramref name="accepts"/> decides what fits in it, and without it
		/// everything does.</summary>
		public static ModSlot Add(WorksMod mod, string id, string name, Func<Item, bool> accepts = null)
		{
			if (mod == null) throw new ArgumentException("a mod and an id");
			ModIds.CheckContentId("equipment slot", id);
			ModScope.Leaves(mod.Id, "equipment slots");
			// Name falls back to id. Adding the same mod and id again replaces the earlier ModSlot
			// under its key.
			var slot = new ModSlot { Mod = mod.Id, Id = id, Name = name ?? id, Accepts = accepts };
			lock (ModSlots.Types)
			{
				ModSlots.Types[slot.Key] = slot;
			}
			return slot;
		}

		/// <summary>Every slot added so far.</summary>
		public static IList<ModSlot> All
		{
			get
			{
				lock (ModSlots.Types)
				{
					return ModSlots.Types.Values.ToList();
				}
			}
		}
	}
}
