/*
 * Keeps the mod-added slots for each gear object and ties them into the gear screen, the worn list
 * and saves. For makes a WorksItemSlot on demand and hooks it to Changed, which raises equip
 * events unless quiet is set. WorksItemSlot and WorksSlotControl both defer to Fits, so the
 * Accepts rule governs every way in. Strip empties the live slots and PutBack refills them on the
 * same thread. Record writes slot, item and owner ids into SaveFiles.Current, and Restore reads
 * them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using TimelapseVertigo.Rules.Items;
using TimelapseVertigo.UI.Controls;
using UnderRailWorks;

namespace UnderRailWorks.Internal
{
	/// <summary>A slot one of the mods gave to a character's gear.</summary>
	internal sealed class WorksItemSlot : ItemSlot<coh>
	{
		internal ModSlot Type;
		internal efk Owner;

		public override bool c(coh A_0)
		{
			// An empty slot is always allowed; an item only when the slot's rule takes it.
			return A_0 == null || ModSlots.Fits(Type, A_0);
		}
	}

	/// <summary>The game's own gear slot control, limited to what a mod's slot takes.</summary>
	internal sealed class WorksSlotControl : PlayerGearItemSlotControl<coh>
	{
		readonly WorksItemSlot slot;

		public WorksSlotControl(WorksItemSlot A_0, string A_1) : base(A_0, A_1)
		{
			slot = A_0;
		}

		public WorksSlotControl(WorksItemSlot A_0, string A_1, esj A_2, esj A_3) : base(A_0, A_1, A_2, A_3)
		{
			slot = A_0;
		}

		/// <summary>
		/// The base check must pass first; then A_0.c() must give a coh that Fits, so a null A_0 or
		/// any other type is refused.
		/// </summary>
		public override bool iq(e08 A_0)
		{
			if (!base.iq(A_0)) return false;
			var i = A_0 == null ? null : A_0.c() as coh;
			return i != null && ModSlots.Fits(slot.Type, i);
		}

		protected override bool aek(coh A_0)
		{
			return ModSlots.Fits(slot.Type, A_0);
		}

		/// <summary>Moves the item in the slot back into the bag on a left button event; with
		/// <paramref name="needsCtrl"/> only while Control is held.</summary>
		internal void ToBag(object sender, b25 e, bool needsCtrl)
		{
			try
			{
				// Returns early on a null event, any other e.b() value or an empty slot; Control
				// is read from the keyboard when the event arrives.
				if (e == null || e.b() != (eoo)1 || slot.a() == null) return;
				if (needsCtrl)
				{
					var k = Keyboard.GetState();
					if (!k.IsKeyDown(Keys.LeftControl) && !k.IsKeyDown(Keys.RightControl)) return;
				}
				var who = Combat.OfData(slot.Owner);
				if (who != null && slot.Type.Take(who) != null) e4z.c();
			}
			catch (Exception ex) { Log.Warn("slots: " + ex.Message); }
		}
	}

	/// <summary>
	/// <para>Where the mod slots are kept, one set per character's gear. Their items are added to
	/// the game's list of worn items, taken out and put back around saving, and recorded in the
	/// save so they come back at load.</para>
	/// </summary>
	internal static class ModSlots
	{
		/// <summary>
		/// Per thread. While it is true, Changed returns at once, so Strip, PutBack and Restore
		/// move items without equip events; each sets it inside try and clears it in finally.
		/// </summary>
		[ThreadStatic]
		static bool quiet;

		const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		/// <summary>
		/// What Strip took, kept until PutBack. Being per thread, PutBack must run on the thread
		/// that called Strip; a second Strip replaces the first list.
		/// </summary>
		[ThreadStatic]
		static List<KeyValuePair<WorksItemSlot, coh>> stripped;

		const string Entry = "UnderRailWorks.slots";

		/// <summary>
		/// Keyed by the gear object without keeping it alive, so its slots go when the gear does;
		/// inside, slots are keyed by ModSlot.Key.
		/// </summary>
		static readonly ConditionalWeakTable<acd, Dictionary<string, WorksItemSlot>> slots
			= new ConditionalWeakTable<acd, Dictionary<string, WorksItemSlot>>();

		/// <summary>Every slot type the mods added, by key.</summary>
		internal static readonly Dictionary<string, ModSlot> Types = new Dictionary<string, ModSlot>(StringComparer.Ordinal);

		/// <summary>
		/// A null type or coh gives false and no rule gives true; a rule that throws is logged and
		/// counts as no fit. Each call wraps the coh in a new Item.
		/// </summary>
		internal static bool Fits(ModSlot t, coh item)
		{
			if (t == null || item == null) return false;
			if (t.Accepts == null) return true;
			try { return t.Accepts(new Item(item)); }
			catch (Exception e) { Log.Warn("slots: " + t.Key + ": its rule failed: " + e.Message); return false; }
		}

		internal static WorksItemSlot For(Character who, ModSlot t, bool create)
		{
			var owner = who == null ? null : who.GameData;
			return owner == null || t == null ? null : For(owner, t, create);
		}

		static WorksItemSlot For(efk owner, ModSlot t, bool create)
		{
			var gear = owner.w();
			if (gear == null) return null;
			var made = slots.GetValue(gear, _ => new Dictionary<string, WorksItemSlot>(StringComparer.Ordinal));
			WorksItemSlot s;
			// Without create, a missing slot stays missing and null is returned; with it, the new
			// slot gets a handler through pm that passes it to Changed.
			if (!made.TryGetValue(t.Key, out s) && create)
			{
				s = new WorksItemSlot { Type = t, Owner = owner };
				s.pm(delegate(object sender, c1 e) { Changed(s, e); });
				made[t.Key] = s;
			}
			return s;
		}

		static void Changed(WorksItemSlot s, c1 e)
		{
			if (quiet) return;
			try
			{
				var who = Combat.OfData(s.Owner);
				var before = e.b() as coh;
				var after = e.a() as coh;
				// Called before the character lookup, so it runs even when Combat.OfData finds no
				// one.
				s.Owner.bl();
				if (who == null) return;
				// Swapping X for Y raises Unequipped for X before Equipped for Y, each only when
				// handlers exist.
				if (before != null && Equipment.Unequipped.Any)
				{
					var change = new EquipChange { Character = who, Item = new Item(before) };
					Equipment.Unequipped.Run(h => h(change));
				}
				if (after != null && Equipment.Equipped.Any)
				{
					var change = new EquipChange { Character = who, Item = new Item(after) };
					Equipment.Equipped.Run(h => h(change));
				}
			}
			catch (Exception ex) { Log.Warn("slots: " + ex.Message); }
		}

		static IEnumerable<WorksItemSlot> Of(acd gear)
		{
			Dictionary<string, WorksItemSlot> made;
			return gear != null && slots.TryGetValue(gear, out made) ? made.Values.ToList() : Enumerable.Empty<WorksItemSlot>();
		}

		/// <summary>The game's list of worn items.</summary>
		internal static List<coh> WornList(acd gear)
		{
			return gear.i();
		}

		/// <summary>Adds the items in the mods' slots to the worn list the game gets.</summary>
		static void WornPostfix(acd __instance, List<coh> __result)
		{
			try
			{
				if (__result == null) return;
				// Skips empty slots and anything already listed, so a coh is never added twice;
				// errors go to PatchGuard.Failed, not to the game.
				foreach (var s in Of(__instance)) if (s.a() != null && !__result.Contains(s.a())) __result.Add(s.a());
			}
			catch (Exception e) { PatchGuard.Failed("ModSlots.Worn", e); }
		}

		/// <summary>Puts <see cref="WornPostfix"/> on the game's worn list.</summary>
		internal static void Install(HarmonyLib.Harmony harmony)
		{
			// The target is acd's public parameterless instance i(); WornPostfix is found by name
			// and must stay private static.
			var target = typeof(acd).GetMethod("i", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
			harmony.Patch(target, postfix: new HarmonyLib.HarmonyMethod(typeof(ModSlots).GetMethod("WornPostfix", BindingFlags.Static | BindingFlags.NonPublic)));
		}

		static void Set(object o, Type t, string name, object value)
		{
			// Only the field declared on t itself: the same short name is used again along the
			// hierarchy.
			t.GetField(name, BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);
		}

		static object Get(object o, string name)
		{
			return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(o);
		}

		/// <summary>
		/// <para>A control for the slot, set up from the game's current gear style the way the
		/// game sets up its own gear slots.</para>
		/// </summary>
		internal static euz Control(WorksItemSlot s)
		{
			var style = wj.a();
			WorksSlotControl c;
			// When the style's d equals 1, the short constructor is used with no further setup;
			// otherwise style fields are copied into the control's base-class fields one by one.
			if ((int)Get(style, "d") == 1)
			{
				c = new WorksSlotControl(s, s.Type.Name);
			}
			else
			{
				c = new WorksSlotControl(s, s.Type.Name, (esj)Get(style, "cs"), (esj)Get(style, "o"));
				Set(c, typeof(cqy), "d", Get(style, "f"));
				Set(c, typeof(cqy), "e", Get(style, "cr"));
				Set(c, typeof(cqy), "h", Get(style, "w"));
				Set(c, typeof(cqy), "i", Get(style, "x"));
				((cqy)c).a(Color.Black);
				var size = Get(style, "cp");
				var origin = (Point)Get(style, "co");
				int w = (int)Get(size, "c");
				int h = (int)Get(size, "d");
				// With origin (10, 20) and a size of 30 by 40, the rectangles are (10, 20, 30, 40)
				// and (70, 20, 30, 40): the second sits two widths to the right.
				Set(c, typeof(FreeItemSlotControl<coh>), "b", new Rectangle(origin.X, origin.Y, w, h));
				Set(c, typeof(FreeItemSlotControl<coh>), "c", new Rectangle(origin.X + 2 * w, origin.Y, w, h));
				Set(c, typeof(cqy), "u", true);
				Set(c, typeof(PlayerGearItemSlotControl<coh>), "b", -1);
				Set(c, typeof(cqy), "r", Get(style, "s"));
			}
			c.l(new Color(0, 74, 37));
			c.f("CharacterGearSlot");
			((cqy)c).x9("PlayerGear");
			c.a(PickedInBag);
			// Both events send the item back to the bag; the first only while Control is held.
			var me = c;
			c.p(delegate(object o, b25 e) { me.ToBag(o, e, true); });
			c.i(delegate(object o, b25 e) { me.ToBag(o, e, false); });
			return c;
		}

		static coh PickedInBag()
		{
			var t = bpo.GetService<d1a>();
			var d = t == null ? null : t.aa8() as dkk;
			return d == null ? null : d.x6();
		}

		/// <summary>Every filled mod slot of the player and the characters in the world.</summary>
		static IEnumerable<WorksItemSlot> Live()
		{
			var people = new List<Character>();
			// The player counts only with HasStats; a failure reading World.Characters is
			// swallowed so the player is still walked.
			if (World.Player != null && World.Player.HasStats) people.Add(World.Player);
			try { people.AddRange(World.Characters); }
			catch { }
			var seen = new HashSet<acd>();
			foreach (var c in people)
			{
				var gear = c.GameData == null ? null : c.GameData.w();
				// Gear reached through two characters yields its slots only once.
				if (gear == null || !seen.Add(gear)) continue;
				foreach (var s in Of(gear))
					if (s.a() != null) yield return s;
			}
		}

		/// <summary>Takes every item out of the mods' slots and gives it to its owner, quietly;
		/// <see cref="PutBack"/> undoes it.</summary>
		internal static void Strip()
		{
			var taken = new List<KeyValuePair<WorksItemSlot, coh>>();
			quiet = true;
			Saves.QuietItems = true;
			try
			{
				foreach (var s in Live().ToList())
				{
					var item = s.a();
					// Each item is handed to its owner through m().z3 and paired with its slot, so
					// PutBack knows where it came from.
					s.a(null, true);
					s.Owner.m().z3(item, false);
					taken.Add(new KeyValuePair<WorksItemSlot, coh>(s, item));
				}
			}
			finally
			{
				quiet = false;
				Saves.QuietItems = false;
			}
			stripped = taken;
		}

		/// <summary>Puts back what <see cref="Strip"/> took, where the owner still has it.</summary>
		internal static void PutBack()
		{
			var taken = stripped;
			stripped = null;
			if (taken == null) return;
			quiet = true;
			Saves.QuietItems = true;
			try
			{
				foreach (var pair in taken)
					if (pair.Key.Owner.m().z5(pair.Value)) pair.Key.a(pair.Value, true);
			}
			finally
			{
				quiet = false;
				Saves.QuietItems = false;
			}
		}

		/// <summary>Writes what is in the mods' slots into the save. Entries for slots whose mod
		/// is not loaded are kept as they were.</summary>
		internal static void Record()
		{
			var list = new List<object>();
			object old;
			// Old entries whose slot key is not in Types are kept unchanged; entries for known
			// slots are rebuilt from live state, so an emptied slot drops out of the save.
			if (SaveFiles.Current.TryGetValue(Entry, out old) && old is Dictionary<string, object> && ((Dictionary<string, object>)old).ContainsKey("list"))
			{
				foreach (var o in ((Dictionary<string, object>)old)["list"] as List<object> ?? new List<object>())
				{
					var entry = o as Dictionary<string, object>;
					lock (Types)
					{
						object slot;
						if (entry != null && entry.TryGetValue("slot", out slot) && slot is string && !Types.ContainsKey((string)slot))
							list.Add(entry);
					}
				}
			}
			foreach (var s in Live())
			{
				var who = Combat.OfData(s.Owner);
				if (who == null) continue;
				// The item is the text of the coh's qe(), and the owner is "player" or the text of
				// GameData.be().
				list.Add(new Dictionary<string, object>
				{
					{ "slot", s.Type.Key },
					{ "item", s.a().qe().ToString() },
					{ "owner", who.IsPlayer ? "player" : who.GameData.be().ToString() },
				});
			}
			if (list.Count > 0)
				SaveFiles.Current[Entry] = new Dictionary<string, object> { { "list", list } };
			else
				SaveFiles.Current.Remove(Entry);
		}

		/// <summary>Puts the items the save recorded back into the mods' slots, when the owner
		/// still carries them and the slot is empty.</summary>
		internal static void Restore()
		{
			object saved;
			if (!SaveFiles.Current.TryGetValue(Entry, out saved) || !(saved is Dictionary<string, object>)) return;
			var list = ((Dictionary<string, object>)saved)["list"] as List<object>;
			if (list == null) return;
			var back = 0;
			foreach (var e in list.OfType<Dictionary<string, object>>())
			{
				object slot, item, owner;
				// Entries missing any field, or naming a slot type not registered now, are
				// skipped.
				if (!e.TryGetValue("slot", out slot) || !e.TryGetValue("item", out item) || !e.TryGetValue("owner", out owner)) continue;
				ModSlot type;
				lock (Types)
				{
					if (!Types.TryGetValue(slot as string ?? string.Empty, out type)) continue;
				}
				var who = (owner as string) == "player"
					? World.Player
					: World.Characters.FirstOrDefault(c => c.GameData != null && c.GameData.be().ToString() == (string)owner);
				if (who == null || who.GameData == null) continue;
				// Matched by the same qe() text Record wrote, among what the owner's m().z2()
				// gives.
				var thing = who.GameData.m().z2().FirstOrDefault(i => i.qe().ToString() == (string)item);
				if (thing == null) continue;
				var s = For(who.GameData, type, true);
				if (s.a() != null) continue;
				quiet = true;
				Saves.QuietItems = true;
				try
				{
					// The slot is filled only when z5 accepts the item, and back counts only
					// those.
					if (who.GameData.m().z5(thing))
					{
						s.a(thing, true);
						back++;
					}
				}
				finally
				{
					quiet = false;
					Saves.QuietItems = false;
				}
				who.GameData.bl();
			}
			if (back > 0) Log.Write("slots: " + back + " item(s) back in mods' slots");
		}
	}
}
