/*
 * Gives mods a view of NPC decisions through three parts: payload classes for each decision, the
 * Ai class with direct queries and hook points, and AiHooks, which patches the game so those hooks
 * run. The queries read and write an NPC's target and investigation tile in the store that its
 * bm6's y6() returns, the same store the scan handlers use. In a target scan, Hide flags ignored
 * candidates, Target may swap the pick and Unhide clears the flags. Choose may change the fleeing
 * branch, while Act and Turn can stop an action or a turn before it starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
	#region Ai

	/// <summary>
	/// Chooses an NPC's target.
	/// </summary>
	public sealed class NpcTarget
	{
		/// <summary>
		/// Constructors are internal throughout, so only the hook code creates these payloads;
		/// subscribers receive them already filled in.
		/// </summary>
		internal NpcTarget() { }

		/// <summary>The NPC doing the looking.</summary>
		public Character Npc { get; internal set; }

		/// <summary>Whoever it currently has in mind, or null.</summary>
		public Character Chosen { get; internal set; }
	}

	/// <summary>
	/// An NPC's choice, seen before it's performed. Cancel it and the action
	/// doesn't happen.
	/// </summary>
	public sealed class NpcAction : Cancellable
	{
		internal NpcAction() { }

		/// <summary>Who's doing it.</summary>
		public Character Npc { get; internal set; }

		/// <summary>
		/// What it is: the action's key.
		/// </summary>
		public string Action { get; internal set; }

		/// <summary>The item the action uses, if there is one.</summary>
		public Item Item { get; internal set; }

		/// <summary>
		/// The target: a <see cref="Character"/> or an <see cref="Item"/>,
		/// or null.
		/// </summary>
		public object Target { get; internal set; }
	}

	/// <summary>
	/// The fleeing decision.
	/// </summary>
	public sealed class NpcFlight
	{
		internal NpcFlight() { }

		/// <summary>Who's being asked.</summary>
		public Character Npc { get; internal set; }

		/// <summary>Whether the base game has them running.</summary>
		public bool Fleeing { get; internal set; }
	}

	/// <summary>
	/// One NPC taking their turn.
	/// </summary>
	public sealed class NpcTurn
	{
		internal NpcTurn() { }

		/// <summary>Whose turn it is.</summary>
		public Character Npc { get; internal set; }

		/// <summary>Set this to end the turn without acting.</summary>
		public bool EndTurn { get; set; }
	}

	/// <summary>
	/// One of the things an NPC could see and chooses not to.
	/// </summary>
	public sealed class TargetCandidate
	{
		internal TargetCandidate() { }

		/// <summary>The NPC.</summary>
		public Character Npc { get; internal set; }

		/// <summary>
		/// Whatever's standing there - an NPC or the player, both of which
		/// are a <see cref="Character"/>.
		/// </summary>
		public Character Candidate { get; internal set; }
	}

	/// <summary>
	/// What an NPC is doing, and hooks into its decisions.
	/// </summary>
	public static class Ai
	{
		/// <summary>What an NPC is after, or null.</summary>
		public static Character CurrentTarget(Character npc)
		{
			// A fresh bzv wrapper is made over the behaviour's y6() on each call. The result is
			// null unless npc.Entity is a c5x with a bm6 and that store holds a target.
			bm6 behaviour = npc == null || !(npc.Entity is c5x) ? null : ((c5x)npc.Entity).GetAspect<bm6>();
			amc target = behaviour == null ? null : new bzv(behaviour.y6()).g();

			return target == null ? null : Character.Of(target.a8());
		}

		/// <summary>
		/// Points an NPC at somebody, or clears their target when
		/// `target` is null.
		/// </summary>
		public static void SetCurrentTarget(Character npc, Character target)
		{
			bm6 behaviour = npc == null || !(npc.Entity is c5x) ? null : ((c5x)npc.Entity).GetAspect<bm6>();

			if (behaviour == null)
				return;

			// A target whose Entity isn't a c5x is handled the same as null.
			new bzv(behaviour.y6()).a(target == null || !(target.Entity is c5x) ? null : ((c5x)target.Entity).GetAspect<amc>());
		}

		/// <summary>
		/// Whether an NPC can investigate at all - i.e. whether their
		/// behaviour has the `FulfillNoiseBackupRequest` branch.
		/// </summary>
		public static bool CanInvestigate(Character npc)
		{
			return Noise.Behaviour(npc) != null;
		}

		/// <summary>
		/// Sends an NPC towards a tile, as if they'd heard something there.
		/// Returns false when they can't (no capability, or the tile's off
		/// the area).
		/// </summary>
		public static bool Investigate(Character npc, Microsoft.Xna.Framework.Point tile)
		{
			// Noise.Behaviour returns non-null only for a c5x entity, so this cast can't fail. In
			// a 40 by 30 area, (39, 29) is accepted and (40, 0) or (-1, 5) is rejected.
			bm6 b = Noise.Behaviour(npc) == null ? null : ((c5x)npc.Entity).GetAspect<bm6>();
			Area area = npc == null ? null : npc.Area;

			if (b == null || area == null || tile.X < 0 || tile.Y < 0 || tile.X >= area.Width || tile.Y >= area.Height)
				return false;

			// Overwrites any earlier entry under ddq.an, storing the area's name and the tile with
			// z set to 0.
			b.y6()[ddq.an] = new bt4(area.Name, new Microsoft.Xna.Framework.Vector3(tile.X, tile.Y, 0));

			return true;
		}

		/// <summary>The tile an NPC's investigating, or null.</summary>
		public static Microsoft.Xna.Framework.Point? InvestigatingAt(Character npc)
		{
			bm6 behaviour = npc == null || !(npc.Entity is c5x) ? null : ((c5x)npc.Entity).GetAspect<bm6>();
			// eth.g is tried first, and eth.f is asked only when eth.g gives null.
			ak1 tile = behaviour == null ? null : eth.g(behaviour) ?? eth.f(behaviour);

			return tile == null ? null : (Microsoft.Xna.Framework.Point?)tile.n();
		}

		/// <summary>
		/// Which character an NPC should go after; the first answer that
		/// isn't null is taken.
		/// </summary>
		public static readonly Hook<Func<NpcTarget, Character>> ChooseTarget = new Hook<Func<NpcTarget, Character>>("Ai.ChooseTarget");

		/// <summary>
		/// One NPC action, before it's performed. Cancel it and it's not
		/// performed.
		/// </summary>
		public static readonly Hook<Action<NpcAction>> Acting = new Hook<Action<NpcAction>>("Ai.Acting");

		/// <summary>An NPC taking their turn; setting EndTurn ends it without acting.</summary>
		public static readonly Hook<Action<NpcTurn>> TakingTurn = new Hook<Action<NpcTurn>>("Ai.TakingTurn");

		/// <summary>Whether an NPC should be running, asked after the game has answered.</summary>
		public static readonly Hook<Func<NpcFlight, bool?>> ShouldFlee = new Hook<Func<NpcFlight, bool?>>("Ai.ShouldFlee");

		/// <summary>Whether an NPC should stop looking at somebody it can see.</summary>
		public static readonly Hook<Func<TargetCandidate, bool>> IgnoresTarget = new Hook<Func<TargetCandidate, bool>>("Ai.IgnoresTarget");
	}

	#endregion
}

namespace UnderRailWorks.Internal
{
	#region The NPC surface, from the events' side

	internal static class AiHooks
	{
		internal static void Install(HarmonyLib.Harmony harmony)
		{
			// Unlike the lookup in ActivityHooks, this one searches only non-public static
			// methods, so every handler here must stay private static.
			Func<string, HarmonyLib.HarmonyMethod> M = delegate(string n) { return new HarmonyLib.HarmonyMethod(typeof(AiHooks).GetMethod(n, BindingFlags.NonPublic | BindingFlags.Static)); };

			//	The target scan: candidates a subscriber ignores are hidden
			//	for the scan and shown again afterwards, whatever happens.
			harmony.Patch(
				typeof(bq1).GetMethod("f7"),
				prefix: M("Hide"),
				postfix: M("Target"),
				finalizer: M("Unhide"));

			//	The branch choice, for fleeing.
			harmony.Patch(
				typeof(fh).GetMethod("f7"),
				postfix: M("Choose"));

			harmony.Patch(
				typeof(cp).GetMethod("b", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(eu7), typeof(c5x), typeof(object) }, null),
				prefix: M("Act"));

			harmony.Patch(
				typeof(e1k).GetMethod("avi", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
				prefix: M("Turn"));
		}

		/// <summary>
		/// DeclaredOnly limits the lookup to bq1's own b and skips any inherited field of that
		/// name; Target returns its value as the scan's result.
		/// </summary>
		private static readonly FieldInfo Found = typeof(bq1).GetField("b", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
		/// <summary>
		/// Each arr pairs a branch (a) with an optional condition (b) that takes the tree; Choose
		/// walks them in list order.
		/// </summary>
		private static readonly FieldInfo Branches = typeof(fh).GetField("a", BindingFlags.Public | BindingFlags.Instance);
		/// <summary>
		/// Choose acts only when the fh being run is the one held in j, and it treats the abg in k
		/// as the fleeing branch.
		/// </summary>
		private static readonly FieldInfo Root = typeof(@or).GetField("j", BindingFlags.NonPublic | BindingFlags.Instance);
		private static readonly FieldInfo Flee = typeof(@or).GetField("k", BindingFlags.NonPublic | BindingFlags.Instance);

		/// <summary>
		/// Prefix; Harmony hands __state on to Unhide. Each candidate that a subscriber ignores
		/// gets c(true) and is recorded. Null entries and entries whose bb() is already true are
		/// skipped and never recorded, so Unhide resets only what this call set. __state stays null
		/// when nothing is ignored.
		/// </summary>
		private static void Hide(bq1 __instance, out List<efk> __state)
		{
			__state = null;

			if (!Ai.IgnoresTarget.Any)
				return;

			try
			{
				e1k npc = ((abg)__instance).b();
				Character npcCharacter = Character.Of(npc.g().a8());

				foreach (blk c in new bzv(npc.c().y6()).a().Values)
				{
					efk data = c == null || c.e() == null ? null : c.e().aa();

					if (data == null || data.bb())
						continue;

					Character who = Character.Of(c.e().a8());
					TargetCandidate candidate = new TargetCandidate { Npc = npcCharacter, Candidate = who };

					bool ignored = Ai.IgnoresTarget.RunUntil(delegate(Func<TargetCandidate, bool> h) { return h(candidate); });

					if (!ignored)
						continue;

					data.c(true);

					(__state = __state ?? new List<efk>()).Add(data);
				}
			}
			catch (Exception e)
			{
				Log.Warn("ai: IgnoresTarget: " + e.Message);
			}
		}

		/// <summary>
		/// Finalizer, so it runs even when the scan or Target throws; returning __exception
		/// unchanged lets Harmony rethrow it instead of swallowing it.
		/// </summary>
		private static Exception Unhide(Exception __exception, List<efk> __state)
		{
			if (__state != null)
				foreach (efk data in __state)
					data.c(false);

			return __exception;
		}

		/// <summary>
		/// Postfix. Chosen is the target already in the NPC's store, and the first non-null
		/// subscriber answer is kept in pick. A pick equal to Chosen, or one without an amc aspect,
		/// changes nothing. When the checks pass, the store's target is replaced and the scan
		/// returns the abg held in Found.
		/// </summary>
		private static void Target(bq1 __instance, ref abg __result)
		{
			if (!Ai.ChooseTarget.Any)
				return;

			try
			{
				e1k npc = ((abg)__instance).b();
				amc perceived = npc.g();
				bzv veto = new bzv(npc.c().y6());
				amc chosen = veto.g();

				NpcTarget choice = new NpcTarget();

				choice.Npc = Character.Of(perceived.a8());
				choice.Chosen = chosen == null ? null : Character.Of(chosen.a8());

				Character pick = null;

				Ai.ChooseTarget.RunUntil(delegate(Func<NpcTarget, Character> h)
				{
					return (pick = h(choice)) != null;
				});

				if (pick == null || pick == choice.Chosen)
					return;

				amc target = pick.Entity is c5x ? ((c5x)pick.Entity).GetAspect<amc>() : null;

				if (target == null || !pick.IsInWorld)
					return;

				veto.a(target);

				__result = (abg)Found.GetValue(__instance);
			}
			catch (Exception e)
			{
				Log.Warn("ai: " + e.Message);
			}
		}

		/// <summary>
		/// Postfix. Fleeing reports whether the game picked the k branch; a null answer, or one
		/// that matches, leaves the choice alone.
		/// </summary>
		private static void Choose(fh __instance, ref abg __result)
		{
			if (!Ai.ShouldFlee.Any)
				return;

			try
			{
				@or tree = ((abg)__instance).b() as @or;

				if (tree == null || Root.GetValue(tree) != __instance)
					return;

				abg repel = (abg)Flee.GetValue(tree);
				amc perceived = tree.g();

				if (perceived == null || repel == null)
					return;

				NpcFlight flight = new NpcFlight();

				flight.Npc = Character.Of(perceived.a8());
				flight.Fleeing = __result == repel;

				bool? answer = null;

				Ai.ShouldFlee.RunUntil(delegate(Func<NpcFlight, bool?> h)
				{
					return (answer = h(flight)).HasValue;
				});

				if (!answer.HasValue || answer.Value == flight.Fleeing)
					return;

				if (answer.Value)
				{
					__result = repel;
				}
				else
				{
					// With a false answer, the first non-fleeing branch whose condition is absent
					// or true for the tree wins. For [flee, patrol (false), idle (no condition)]
					// that is idle. If none qualifies, the flee branch stays.
					foreach (arr branch in (List<arr>)Branches.GetValue(__instance))
					{
						if (branch.a != repel && (branch.b == null || branch.b(tree)))
						{
							__result = branch.a;
							break;
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.Warn("ai: " + e.Message);
			}
		}

		/// <summary>
		/// Prefix that never reports the player's own actions and does nothing when there is no
		/// player. Cancelling leaves null as the result and skips the game's method. Target is an
		/// Item for a coh, a Character for a c5x and null otherwise.
		/// </summary>
		private static bool Act(eu7 __0, c5x __1, object __2, ref ad5 __result)
		{
			if (!Ai.Acting.Any || __1 == null || World.Player == null || __1 == World.Player.Entity)
				return true;

			try
			{
				c3n action = __0.p();

				NpcAction a = new NpcAction();

				a.Npc = Character.Of(__1);
				a.Action = action == null ? null : action.y8();
				a.Item = __0.b9() is coh ? new Item((coh)__0.b9()) : null;
				a.Target = __2 is coh ? (object)new Item((coh)__2) : __2 is c5x ? Character.Of((c5x)__2) : null;

				Ai.Acting.Run(delegate(Action<NpcAction> h) { h(a); });

				if (a.Cancelled)
				{
					__result = null;
					return false;
				}
			}
			catch (Exception e)
			{
				Log.Warn("ai: " + e.Message);
			}

			return true;
		}

		/// <summary>
		/// Prefix: EndTurn skips avi and makes it return true. An e1k whose g() is null runs as
		/// usual, and so does one whose subscriber throws.
		/// </summary>
		private static bool Turn(e1k __instance, ref bool __result)
		{
			if (!Ai.TakingTurn.Any)
				return true;

			try
			{
				amc perceived = __instance.g();

				if (perceived == null)
					return true;

				NpcTurn turn = new NpcTurn();

				turn.Npc = Character.Of(perceived.a8());

				Ai.TakingTurn.Run(delegate(Action<NpcTurn> h) { h(turn); });

				if (turn.EndTurn)
				{
					__result = true;
					return false;
				}
			}
			catch (Exception e)
			{
				Log.Warn("ai: " + e.Message);
			}

			return true;
		}
	}

	#endregion
}
