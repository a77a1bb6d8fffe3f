/*
 * Connects game methods to the mod events for game time, item use, thrown-item landing, crafting
 * and theft, through Harmony patches that Install sets up. Each handler returns at once when its
 * hook has no subscribers. Otherwise it builds a payload from the patched method's arguments or
 * result, runs the subscribers, and writes back any cancel or change. A thrown item takes two
 * steps: the transpiled ekm.fr sends its queue call through QueueFlare, which records the flight
 * in a weak table, and Landed later reads and removes that record. Handler exceptions are caught
 * and reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Microsoft.Xna.Framework;

namespace UnderRailWorks.Internal
{
	internal static class ActivityHooks
	{
		internal static void Install(Harmony harmony)
		{
			// Finds one of this class's handlers by name, whatever its visibility or whether it is
			// static, so each patch below can name its handler as a string; the name must match a
			// method declared here.
			Func<string, HarmonyMethod> M = delegate(string n) { return new HarmonyMethod(typeof(ActivityHooks).GetMethod(n, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)); };

			//	The gameplay clock.
			harmony.Patch(
				typeof(cnk).Assembly.GetType("d6f").GetMethod("a", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null, new[] { typeof(object), typeof(c4i) }, null),
				postfix: M("Time"));

			//	A single use of an item; a cancel is honoured.
			harmony.Patch(
				typeof(cp).GetMethod("a", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(eu7), typeof(c5x), typeof(object) }, null),
				prefix: M("Using"));

			//	...and the same use once it has been done.
			harmony.Patch(
				typeof(dea).GetMethod("dt", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null, new Type[0], null),
				postfix: M("Used"));

			//	A thrown item: the queueing of its flight is redirected. See
			//	`QueueFlare`.
			harmony.Patch(
				typeof(ekm).GetMethod("fr", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(TimeSpan), typeof(TimeSpan) }, null),
				transpiler: M("FlareQueue"));

			//	...and where it lands.
			harmony.Patch(
				typeof(c7).GetMethod("a", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null),
				prefix: M("Landed"));

			//	A finished recipe.
			harmony.Patch(
				typeof(ahu).GetMethod("i", BindingFlags.Instance | BindingFlags.Public, null, new Type[0], null),
				postfix: M("Craft"));

			//	The suspicion a theft draws.
			harmony.Patch(
				typeof(b87).GetMethod("a", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(efk), typeof(efk), typeof(coh), typeof(double) }, null),
				postfix: M("Suspicion"));

			//	A theft that goes through (`Stolen`), and one that is noticed
			//	(`Caught`).
			harmony.Patch(
				typeof(rc).GetMethod("a", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(coh) }, null),
				postfix: M("Stolen"));
			harmony.Patch(
				typeof(rc).GetMethod("a", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null),
				prefix: M("Caught"));
		}

		/// <summary>
		/// Harmony fills __1 with the patched method's second argument, whose a becomes Elapsed; a
		/// null argument means no event. Failures go to PatchGuard.Failed rather than Log.Warn.
		/// </summary>
		private static void Time(c4i __1)
		{
			try
			{
				if (!GameEvents.GameTimeAdvanced.Any || __1 == null)
					return;

				GameTimeStep step = new GameTimeStep();
				step.Elapsed = __1.a;

				GameEvents.GameTimeAdvanced.Run(delegate(Action<GameTimeStep> h) { h(step); });
			}
			catch (Exception e)
			{
				PatchGuard.Failed("Activities.Time", e);
			}
		}

		private static Character Of(object entity)
		{
			return entity is c5x ? Character.Of((c5x)entity) : null;
		}

		private static Character OfData(efk data)
		{
			return Combat.OfData(data);
		}

		/// <summary>
		/// Builds the payload for Using, Used and Landed, and returns null unless the proxy's b9()
		/// is a coh, so callers treat null as nothing to report. Target is an Item for a coh, a
		/// Character for a c5x and null otherwise; Tile is set only for an ak1 target.
		/// </summary>
		private static ItemUse Use(av proxy, object user, object target)
		{
			coh item = proxy == null ? null : proxy.b9() as coh;

			if (item == null)
				return null;

			c3n action = proxy.p();

			ItemUse use = new ItemUse();

			use.Character = Of(user);
			use.Item = new Item(item);
			use.Action = action == null ? null : action.y8();
			use.Target = target is coh ? (object)new Item((coh)target) : Of(target);
			use.Tile = target is ak1 ? (Point?)((ak1)target).n() : null;

			return use;
		}

		/// <summary>
		/// Prefix: returning false skips the game's method and leaves null in __result as its
		/// return value. Any other outcome, including a subscriber throwing, lets the method run as
		/// usual.
		/// </summary>
		private static bool Using(eu7 __0, c5x __1, object __2, ref ad5 __result)
		{
			if (!Items.Using.Any)
				return true;

			try
			{
				ItemUse use = Use(__0, __1, __2);

				if (use == null)
					return true;

				Items.Using.Run(delegate(Action<ItemUse> h) { h(use); });

				if (use.Cancelled)
				{
					__result = null;
					return false;
				}
			}
			catch (Exception e)
			{
				Log.Warn("items: " + e.Message);
			}

			return true;
		}

		/// <summary>
		/// Postfix that reads the finished use back from __instance.vg(); only an a62 supplies what
		/// Use needs. Tile isn't carried into ItemUsed.
		/// </summary>
		private static void Used(dea __instance)
		{
			if (!Items.Used.Any)
				return;

			try
			{
				a62 use = __instance.vg() as a62;

				if (use == null)
					return;

				ItemUse done = Use(use.e(), use.q(), use.h());

				if (done != null)
				{
					ItemUsed message = new ItemUsed();

					message.Character = done.Character;
					message.Item = done.Item;
					message.Action = done.Action;
					message.Target = done.Target;

					Items.Used.Run(delegate(Action<ItemUsed> h) { h(message); });
				}
			}
			catch (Exception e)
			{
				Log.Warn("items: " + e.Message);
			}
		}

		//	The call in `ekm.fr` that queues a throw's sequence is redirected
		//	to `QueueFlare`, which remembers the flight for `Landed`. It's
		//	expected exactly once; anything else is logged.
		private static IEnumerable<CodeInstruction> FlareQueue(IEnumerable<CodeInstruction> code)
		{
			MethodInfo helper = typeof(ActivityHooks).GetMethod("QueueFlare", BindingFlags.Public | BindingFlags.Static);
			int redirected = 0;

			foreach (CodeInstruction i in code)
			{
				if (i.opcode == OpCodes.Callvirt || i.opcode == OpCodes.Call)
				{
					if (object.Equals(i.operand, Queue))
					{
						// This is emitted after the call's three operands are already on the
						// stack, so the static QueueFlare receives them followed by the ekm as
						// self. The opcode becomes Call because the new target is static.
						yield return new CodeInstruction(OpCodes.Ldarg_0);
						i.opcode = OpCodes.Call;
						i.operand = helper;
						redirected++;
					}
				}

				yield return i;
			}

			// With zero matches the method is left as it was and Landing never fires for throws;
			// with several, every match was redirected.
			if (redirected != 1)
				Log.Write("items: ekm.fr: the queue call found " + redirected + " times (Items.Landing)");
		}

		/// <summary>
		/// Always ends in the g9 call that the transpiler replaced, so the throw goes ahead even
		/// when recording fails. It pairs the first c7 in the qy's step list with the sequence and
		/// self.vg().
		/// </summary>
		public static void QueueFlare(cix mgr, auv action, atp p, ekm self)
		{
			if (Items.Landing.Any)
			{
				try
				{
					qy sequence = action as qy;
					c7 flight = sequence == null ? null : sequence.ad().OfType<c7>().FirstOrDefault();

					if (flight != null && self != null && self.vg() != null)
					{
						// ConditionalWeakTable.Add throws on an existing key, so a flight queued
						// again drops its older record first.
						flights.Remove(flight);
						flights.Add(flight, new Flight { Sequence = sequence, Use = self.vg() });
					}
				}
				catch (Exception e)
				{
					Log.Warn("items: " + e.Message);
				}
			}

			mgr.g9(action, p);
		}

		/// <summary>
		/// Keys are held weakly, so a flight that never lands doesn't keep its c7 or its record
		/// alive.
		/// </summary>
		private static readonly ConditionalWeakTable<c7, Flight> flights = new ConditionalWeakTable<c7, Flight>();
		private static readonly MethodInfo LandedEntity = typeof(c7).GetMethod("b", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null);
		private static readonly MethodInfo Queue = typeof(cix).GetMethod("g9", new Type[] { typeof(auv), typeof(atp) });

		private sealed class Flight
		{
			public qy Sequence;
			public ad5 Use;
		}

		private static readonly FieldInfo Blueprint = typeof(ahu).GetField("m_b", BindingFlags.NonPublic | BindingFlags.Instance) ?? typeof(ahu).GetField("b", BindingFlags.NonPublic | BindingFlags.Instance);
		private static readonly FieldInfo CraftedItems = typeof(cfe).GetField("a");

		/// <summary>
		/// Prefix, so the c7 step itself still runs after a cancel. The record is removed first, so
		/// each flight reports at most once, even when building the payload fails.
		/// </summary>
		private static void Landed(c7 __instance)
		{
			Flight flight;

			if (!Items.Landing.Any || !flights.TryGetValue(__instance, out flight))
				return;

			flights.Remove(__instance);

			try
			{
				ItemUse use = Use(flight.Use.e(), flight.Use.q(), flight.Use.h());

				b0b landed = LandedEntity.Invoke(__instance, null) as b0b;

				if (use == null)
					return;

				if (landed != null)
				{
					// Flooring rather than casting keeps negative fractions on the right tile:
					// (3.7, -0.2) gives (3, -1), where a cast would give (3, 0).
					use.Tile = new Point((int)Math.Floor(landed.acr().X), (int)Math.Floor(landed.acr().Y));
				}

				Items.Landing.Run(delegate(Action<ItemUse> h) { h(use); });

				if (!use.Cancelled)
					return;

				//	A cancelled landing cuts the rest of the sequence off.
				List<auv> steps = flight.Sequence.ad();
				// Example: with five steps and the landing at index 2, indexes 3 and 4 are
				// removed; a landing that is last, or isn't found, removes nothing.
				int landing = steps.IndexOf(__instance);

				if (landing >= 0 && landing + 1 < steps.Count)
					steps.RemoveRange(landing + 1, steps.Count - landing - 1);
			}
			catch (Exception e)
			{
				Log.Warn("items: " + e.Message);
			}
		}

		/// <summary>
		/// Postfix that reports only when the result's d is true and its a field holds a
		/// List&lt;coh&gt;. Character is always World.Player, and each made item is wrapped in a
		/// new Item.
		/// </summary>
		private static void Craft(ahu __instance, cfe __result)
		{
			if (!Crafting.Crafted.Any || __result == null || !__result.d || !(CraftedItems.GetValue(__result) is List<coh> made))
				return;

			try
			{
				Crafted message = new Crafted();

				message.Character = World.Player;
				message.Recipe = Recipe.Of(Blueprint.GetValue(__instance) as cwp);
				message.Items = made.Select(delegate(coh i) { return new Item(i); }).ToList();

				Crafting.Crafted.Run(delegate(Action<Crafted> h) { h(message); });
			}
			catch (Exception e)
			{
				Log.Warn("crafting: " + e.Message);
			}
		}

		/// <summary>
		/// Postfix: all subscribers share one TheftSuspicion, so each sees the value the previous
		/// one left, and the final value replaces the game's. A game value of 0.3 cut by 0.5 comes
		/// back as 0.
		/// </summary>
		private static void Suspicion(efk __0, efk __1, coh __2, ref double __result)
		{
			if (!Stealing.ModifySuspicion.Any)
				return;

			try
			{
				TheftSuspicion s = new TheftSuspicion();

				s.Thief = OfData(__0);
				s.Victim = OfData(__1);
				s.Item = __2 == null ? null : new Item(__2);
				s.Suspicion = __result;

				Stealing.ModifySuspicion.Run(delegate(Action<TheftSuspicion> h) { h(s); });

				//	Suspicion never goes below zero.
				__result = Math.Max(0, s.Suspicion);
			}
			catch (Exception e)
			{
				Log.Warn("stealing: " + e.Message);
			}
		}

		/// <summary>
		/// Thief comes from action.d() and victim from action.c(); either is null when that call
		/// returns null or its a8() isn't a c5x.
		/// </summary>
		private static Theft TheftOf(rc action, coh item)
		{
			Theft theft = new Theft();

			theft.Thief = action.d() == null ? null : Of(action.d().a8());
			theft.Victim = action.c() == null ? null : Of(action.c().a8());
			theft.Item = item == null ? null : new Item(item);

			return theft;
		}

		private static void Stolen(rc __instance, coh __0)
		{
			if (!Stealing.Stolen.Any)
				return;

			try
			{
				Theft theft = TheftOf(__instance, __0);

				Stealing.Stolen.Run(delegate(Action<Theft> h) { h(theft); });
			}
			catch (Exception e)
			{
				Log.Warn("stealing: " + e.Message);
			}
		}

		/// <summary>
		/// Prefix on the parameterless overload, so the Theft it reports has no item.
		/// </summary>
		private static void Caught(rc __instance)
		{
			if (!Stealing.Caught.Any)
				return;

			try
			{
				Theft theft = TheftOf(__instance, null);

				Stealing.Caught.Run(delegate(Action<Theft> h) { h(theft); });
			}
			catch (Exception e)
			{
				Log.Warn("stealing: " + e.Message);
			}
		}
	}
}
