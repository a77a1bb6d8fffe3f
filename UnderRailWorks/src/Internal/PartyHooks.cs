/*
 * Harmony prefixes and finalizers that widen game checks from the player alone to every party
 * member. Install finds each game method by name and exact parameter types, patches it, and logs
 * what it can't find. The trigger, trap-scan and disarm prefixes mark a member as the player and
 * hand an AsPlayerState to TriggerDone, which undoes the marking even when the original throws.
 * Armor checks and NPC AI conditions are asked again once per member by swapping a sheet's
 * contents, which finally blocks put back. Thread-static flags stop those repeated asks from
 * re-entering their own prefix, and counters and weak tables feed the two reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Microsoft.Xna.Framework;

namespace UnderRailWorks.Internal
{
	/// <summary>The things the game narrows to one character, so that they count every party member.</summary>
	internal static class PartyHooks
	{
		/// <summary>
		/// Only members declared on the looked-up type itself, public or not, are matched, so a
		/// method defined only on a base type is not found this way.
		/// </summary>
		private const BindingFlags AnyInst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
		// An area exit that is disabled refuses, and says so over the character who asked
		private static bool ToExit(ale __instance, ak1 __0)
		{
			// Returning true lets the game's exit run, and any error also falls back to true, so a
			// failing lookup never blocks travel.
			try
			{
				c5x owner = __instance.a8();
				var area = owner == null ? null : UnderRailWorks.Character.Of(owner).Area;
				// With no second argument the exit always proceeds; otherwise the zone, the
				// owner's area name (null when unknown) and the X and Y of __0.n() decide.
				if (__0 == null || Exits.IsEnabled(World.ZoneId, area == null ? null : area.Name, __0.n().X, __0.n().Y)) return true;
				if (owner != null) Combat.Float(UnderRailWorks.Character.Of(owner), "That way is closed.", Color.Orange);
				// Returning false skips the original, so the exit does not happen.
				return false;
			}
			catch (Exception ex) { Log.Warn("exits: " + ex.Message); return true; }
		}

		// Ending combat is refused while a hostile nearby has noticed a party member other than the player;
		// said so over that member unless the game asks quietly
		private static bool MayEnd(bool __0, ref bool __result)
		{
			try
			{
				// Only members other than the player that are alive and placed in an area are
				// checked; with none of them, the original decides alone.
				var members = Party.Members.Where(c => !c.IsPlayer && !c.IsDead && c.Area != null).ToList();
				if (members.Count == 0) return true;
				foreach (var m in members)
				{
					// A hostile within 200 units that is not passive and has noticed this member
					// blocks the end; the first member found that way decides.
					var seen = World.CharactersNear(m.Position, 200f).FirstOrDefault(
						e => e != m && !e.Passive && e.AttitudeTo(m) == Attitude.Hostile && e.HasNoticed(m));
					if (seen == null) continue;
					// With __0 true the refusal still stands but no text floats.
					if (!__0) Combat.Float(m, "Cannot end combat at this time.", Color.Orange);
					// Setting the result to false and skipping the original reports that combat
					// can't end.
					__result = false;
					return false;
				}
			}
			catch (Exception ex) { Log.Warn("party: " + ex.Message); }
			// Reached when no member was noticed or after an error: the original decides.
			return true;
		}

		/// <summary>
		/// Set while ArmorCheck asks the check once per member, so the nested jh calls run the
		/// game's own logic instead of re-entering the prefix.
		/// </summary>
		[ThreadStatic]
		private static bool inArmor;
		/// <summary>
		/// Set while ReactionCondition asks a condition per member, so any nested step evaluation
		/// on this thread runs unpatched.
		/// </summary>
		[ThreadStatic]
		private static bool inReaction;
		/// <summary>
		/// Totals shown by ReactionReport: how many member asks were made, and how many times a
		/// member got a yes.
		/// </summary>
		private static long asked;
		private static long passedMembers;
		/// <summary>
		/// Triggers already logged, held weakly so a trigger object can still be collected; each is
		/// logged at most once.
		/// </summary>
		private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ya, object> logged =
			new System.Runtime.CompilerServices.ConditionalWeakTable<ya, object>();
		/// <summary>
		/// What marking a member as the player changed, carried from a prefix to TriggerDone;
		/// WasPlayer is always false here, so the restore clears the player flag.
		/// </summary>
		private sealed class AsPlayerState
		{
			public c5x Body; public amc Aspect; public bool WasPlayer; public bool WasAspect;
		}

		/// <summary>The player is the one flag the game reads: every member counts as the player around a trigger
		/// of theirs.</summary>
		private static bool TriggerStarting(ya __instance, b0b __0, out AsPlayerState __state)
		{
			__state = null;
			// In a mirror simulation that isn't applying, the trigger is refused and skipped
			// before any member handling.
			if (Simulation.IsMirror && !Simulation.Applying) { Simulation.Refuses("a map trigger"); return false; }
			try
			{
				var body = __0 as c5x;
				// Only c5x bodies whose o() is false go on, and only while the rule is on.
				if (!Party.TriggersCountMembers || body == null || body.o()) return true;
				var member = Character.Of(body);
				if (member == null || !Party.Contains(member)) return true;
				var aspect = __0.GetAspect<amc>();
				// The aspect's earlier @as() value is kept so TriggerDone can put it back.
				__state = new AsPlayerState { Body = body, Aspect = aspect,
					WasPlayer = false, WasAspect = aspect != null && aspect.@as() };
				World.SetPlayerFlag(body, true);
				if (aspect != null) aspect.h(true);
				Party.TriggeringCharacter = member;
				object seen;
				// Only the first member seen for each trigger object is logged.
				if (!logged.TryGetValue(__instance, out seen))
				{
					logged.Add(__instance, member);
					Log.Write("party: " + member.Name + " counts as the player for a trigger (" + __instance.GetType().Name + ")");
				}
			}
			catch (Exception ex) { Log.Warn("party: trigger: " + ex.Message); }
			// The trigger always runs, also after an error; if the error came before __state was
			// filled, nothing is restored.
			return true;
		}

		/// <summary>
		/// Finalizer shared by the trigger, trap-scan and disarm patches: it runs whether or not
		/// the original threw, undoes the marking, and returns the exception unchanged so the game
		/// still sees it.
		/// </summary>
		private static Exception TriggerDone(Exception __exception, AsPlayerState __state)
		{
			if (__state != null)
			{
				// Cleared outside the try, so a failing restore can't leave it set.
				Party.TriggeringCharacter = null;
				try
				{
					World.SetPlayerFlag(__state.Body, __state.WasPlayer);
					if (__state.Aspect != null) __state.Aspect.h(__state.WasAspect);
				}
				catch (Exception ex) { Log.Warn("party: trigger restore: " + ex.Message); }
			}
			return __exception;
		}

		/// <summary>A faction's armor check counts the armor of every member: it is asked once per member
		/// (with that member's sheet in the package while it is asked) and any member's yes counts; for the
		/// "not Gray Army" check every member must answer yes. The player's sheet is put back afterwards.</summary>
		private static bool ArmorCheck(object __instance, object __0, ref bool __result)
		{
			// Nested calls from the loop below, and calls with the rule off, run the original as
			// is.
			if (inArmor || !Party.FactionArmorCountsAnyMember) return true;
			try
			{
				var svc = bpo.GetService<cnk>();
				var package = svc == null ? null : svc.aqu();
				var player = package == null ? null : package.v();
				// Without a package or a player sheet there is nothing to swap.
				if (player == null) return true;
				var members = new List<au2>();
				foreach (var m in Party.Members)
				{
					var body = m.Entity as c5x;
					var aspect = body == null ? null : body.GetAspect<amc>();
					var sheet = aspect == null ? null : aspect.aa() as au2;
					// Sheets come from the members' c5x bodies through amc.aa(), with no
					// duplicates.
					if (sheet != null && !members.Contains(sheet)) members.Add(sheet);
				}
				// The player's sheet always comes first and is asked first.
				if (!members.Contains(player)) members.Insert(0, player);
				// With only the player's sheet there is nothing to widen.
				if (members.Count < 2) return true;
				// For e7c every answer must be yes (start true, AND); for the others any yes
				// counts (start false, OR). With answers yes then no, e7c gives false and cb2
				// gives true.
				bool shared = !(__instance is e7c), answer = !shared;
				inArmor = true;
				try
				{
					foreach (var sheet in members)
					{
						package.a(sheet);
						// With inArmor set, this reaches the original check, which now sees the
						// swapped-in sheet.
						bool yes = ((dth)__instance).jh(__0);
						answer = shared ? (answer || yes) : (answer && yes);
					}
				}
				finally { package.a(player); inArmor = false; }
				__result = answer;
				// Skips the original; the combined answer stands.
				return false;
			}
			catch (Exception ex) { Log.Warn("party: armor check: " + ex.Message); inArmor = false; return true; }
		}
		// Each armor check's answer as it stands and with the player alone, and whether the party rule is on
		internal static string ArmorReport()
		{
			// Asks a check twice with a null argument, once as it stands and once with
			// Party.armorAlone set, restoring the earlier value even if the check throws.
			Func<dth, string> check = d =>
			{
				// This call goes through the patch, so it gives the party answer while the rule is
				// on.
				var grouped = d.jh(null);
				var saved = Party.armorAlone; Party.armorAlone = true;
				bool aloneGgave; try { aloneGgave = d.jh(null); } finally { Party.armorAlone = saved; }
				return grouped + " (player alone " + aloneGgave + ")";
			};
			var r = "armor: CAU " + check(new cb2()) + ", Tchortist " + check(new enj())
				+ ", not Gray Army " + check(new e7c()) + "; party rule " + (Party.FactionArmorCountsAnyMember ? "on" : "off");
			Log.Write(r);
			return r;
		}

		/// <summary>Whether NPC reactions count the members, how many AI steps read the player, how often a
		/// member was asked about and how often an NPC reacted to one.</summary>
		internal static string ReactionReport()
		{
			int mine;
			// Counts the methods found to read the player, under the same lock ReadsPlayer uses.
			lock (readsPlayer) mine = readsPlayer.Count(kv => kv.Value);
			var r = "reactions: " + (Party.ReactionsCountMembers ? "on" : "off") + ", AI steps reading the player " + mine
				+ ", asked for members " + asked + ", passed for a member " + passedMembers;
			Log.Write(r);
			return r;
		}
		// An AI step's condition, the field of a sheet that holds its body, and the package's getter of the player's sheet
		private static readonly FieldInfo Condition = typeof(b64).GetField("a", AnyInst);
		/// <summary>
		/// The first field of au2 whose type is b0b.
		/// </summary>
		private static readonly FieldInfo SheetBody = typeof(au2).GetFields(AnyInst).FirstOrDefault(f => f.FieldType == typeof(b0b));
		/// <summary>
		/// The parameterless v() on cyt.
		/// </summary>
		private static readonly MethodInfo PlayerSheet = typeof(cyt).GetMethod("v", AnyInst, null, Type.EmptyTypes, null);
		// Whether a method calls the getter of the player's sheet: found once per method
		private static readonly Dictionary<System.Reflection.MethodBase, bool> readsPlayer = new Dictionary<System.Reflection.MethodBase, bool>();
		/// <summary>
		/// Scans a method's IL once for a call or callvirt to PlayerSheet and caches the answer; a
		/// body that can't be read counts as not reading it.
		/// </summary>
		private static bool ReadsPlayer(System.Reflection.MethodBase m)
		{
			if (m == null || PlayerSheet == null) return false;
			bool r;
			// The lock covers only the lookup and the store, not the scan, so two threads may scan
			// the same method and store the same answer.
			lock (readsPlayer) { if (readsPlayer.TryGetValue(m, out r)) return r; }
			try
			{
				r = HarmonyLib.PatchProcessor.ReadMethodBody(m).Any(
					kv => (kv.Key == System.Reflection.Emit.OpCodes.Call || kv.Key == System.Reflection.Emit.OpCodes.Callvirt)
						&& Equals(kv.Value, PlayerSheet));
			}
			catch { r = false; }
			lock (readsPlayer) readsPlayer[m] = r;
			return r;
		}
		// Which member an AI step passed for: while it acts, the host's sheet holds that member's body
		private static readonly ConditionalWeakTable<b64, b0b> passedFor = new ConditionalWeakTable<b64, b0b>();
		/// <summary>
		/// Condition and member pairs already logged.
		/// </summary>
		private static readonly HashSet<string> loggedPass = new HashSet<string>();
		private sealed class ReactionState { public au2 Sheet; public b0b Own; }

		/// <summary>
		/// The same lookup ArmorCheck does inline: null if the service or its package is missing.
		/// </summary>
		private static au2 HostSheet()
		{
			var svc = bpo.GetService<cnk>();
			var package = svc == null ? null : svc.aqu();
			return package == null ? null : package.v();
		}

		// An NPC's AI step that reads the player is asked for the player first, then for every other living member
		// with that member's body in the host's sheet; the first yes stands and remembers whom it was for
		private static bool ReactionCondition(b64 __instance, TimeSpan __0, double __1, ref bool __result)
		{
			// Passes through while one is already running on this thread, when the rule is off, or
			// when a reflected field wasn't found.
			if (inReaction || !Party.ReactionsCountMembers || Condition == null || SheetBody == null) return true;
			try
			{
				// Only steps whose condition field holds a Func<TimeSpan, double, bool> whose
				// method calls the player's sheet getter are widened.
				var condition = Condition.GetValue(__instance) as Func<TimeSpan, double, bool>;
				if (condition == null || !ReadsPlayer(condition.Method)) return true;
				// An earlier member is forgotten first, so a yes for the player or a no leaves the
				// act as the game has it.
				passedFor.Remove(__instance);
				var sheet = HostSheet();
				var own = sheet == null ? null : SheetBody.GetValue(sheet) as b0b;
				if (own == null) return true;
				inReaction = true;
				try
				{
					// The player is asked first, with the sheet untouched; a yes there needs no
					// swap.
					if (condition(__0, __1)) { __result = true; return false; }
					foreach (var m in Party.Members)
					{
						var body = m.Entity;
						// Skips members with no body, dead members, and the body the sheet already
						// holds.
						if (body == null || (object)body == own || m.IsDead) continue;
						// The sheet holds the member's body for this one call only, and gets its
						// own body back even if the condition throws.
						SheetBody.SetValue(sheet, body);
						asked++;
						bool yes;
						try { yes = condition(__0, __1); }
						finally { SheetBody.SetValue(sheet, own); }
						if (!yes) continue;
						// Remembered for ReactionActing, which puts this body in the sheet while
						// the step acts.
						passedFor.Add(__instance, body);
						__result = true;
						passedMembers++;
						// Each pair of condition method and member name is logged once.
						var key = condition.Method.DeclaringType + "." + condition.Method.Name + "/" + m.Name;
						lock (loggedPass)
						{
							if (loggedPass.Add(key))
								Log.Write("party: an NPC's AI step (" + (condition.Method.DeclaringType == null ? "?" : condition.Method.DeclaringType.Name) + ") reacts to " + m.Name);
						}
						return false;
					}
				}
				finally { inReaction = false; }
				// Nobody passed: the original isn't run again, and the step reports false.
				__result = false;
				return false;
			}
			catch (Exception ex) { Log.Warn("party: reaction: " + ex.Message); inReaction = false; return true; }
		}

		/// <summary>
		/// Prefix on aci: when the step last passed for a member, the host's sheet holds that
		/// member's body while the step acts, and the sheet's own body goes into __state for
		/// ReactionActed.
		/// </summary>
		private static void ReactionActing(b64 __instance, out ReactionState __state)
		{
			__state = null;
			b0b member;
			if (!Party.ReactionsCountMembers || SheetBody == null || !passedFor.TryGetValue(__instance, out member)) return;
			var sheet = HostSheet();
			var own = sheet == null ? null : SheetBody.GetValue(sheet) as b0b;
			if (own == null || member == null) return;
			SheetBody.SetValue(sheet, member);
			__state = new ReactionState { Sheet = sheet, Own = own };
		}

		/// <summary>
		/// Finalizer: puts the sheet's own body back whether or not aci threw, ignores any error in
		/// that restore, and passes the original exception on.
		/// </summary>
		private static Exception ReactionActed(Exception __exception, ReactionState __state)
		{
			if (__state != null)
			{
				try { SheetBody.SetValue(__state.Sheet, __state.Own); }
				catch { }
			}
			return __exception;
		}

		/// <summary>
		/// True for a non-null body whose o() is false and whose character is in the party.
		/// </summary>
		private static bool IsMember(c5x body)
		{
			if (body == null || body.o()) return false;
			var member = Character.Of(body);
			return member != null && Party.Contains(member);
		}
		/// <summary>
		/// The same marking TriggerStarting does, without the trigger log or TriggeringCharacter;
		/// the returned state goes to TriggerDone.
		/// </summary>
		private static AsPlayerState AsPlayer(c5x body)
		{
			var aspect = body.GetAspect<amc>();
			var s = new AsPlayerState { Body = body, Aspect = aspect, WasPlayer = false, WasAspect = aspect != null && aspect.@as() };
			World.SetPlayerFlag(body, true);
			if (aspect != null) aspect.h(true);
			return s;
		}
		private static void ScanStarting(amc __instance, out AsPlayerState __state)
		{
			__state = null;
			// If this fails, __state stays null, so the scan runs unmarked and TriggerDone
			// restores nothing.
			try { var body = __instance.a8(); if (Party.TrapsCountMembers && IsMember(body)) __state = AsPlayer(body); }
			catch (Exception ex) { Log.Warn("party: trap scan: " + ex.Message); }
		}
		private static void DisarmStarting(ds __instance, out AsPlayerState __state)
		{
			__state = null;
			// The acting body comes from vg().q(); when vg() is null, nothing is marked.
			try { var body = __instance.vg() == null ? null : __instance.vg().q(); if (Party.TrapsCountMembers && IsMember(body)) __state = AsPlayer(body); }
			catch (Exception ex) { Log.Warn("party: disarm: " + ex.Message); }
		}
		/// <summary>A scripted death command kills a named character, with nothing of a fight in it: the party member carries on</summary>
		private static bool ScriptDeath(amc __instance, cwt __0)
		{
			try
			{
				// Only calls whose first argument is null are stopped, and only while Safeguards
				// is on.
				if (__0 != null || !Party.Safeguards) return true;
				var body = __instance.a8();
				if (!IsMember(body)) return true;
				Log.Write("party: a script would have killed " + Character.Of(body).Name + " (a party member): spared");
				// Skipping the original leaves the member alive.
				return false;
			}
			catch (Exception ex) { Log.Warn("party: script death: " + ex.Message); return true; }
		}
		/// <summary>A party member can't pickpocket: refused and said so.</summary>
		private static bool Pickpocket(b0b __0)
		{
			var body = __0 as c5x;
			// Any body that isn't a party member goes on to the game as usual.
			if (!Party.Safeguards || !IsMember(body)) return true;
			Log.Write("party: " + Character.Of(body).Name + " can't pickpocket (a party member: the window is the player's)");
			Combat.Float(UnderRailWorks.Character.Of(body), "Pickpocketing isn't available in co-op yet.", Color.Orange);
			return false;
		}

		/// <summary>
		/// Each patch is tied to a game method found by name and exact parameter types; most
		/// methods that aren't found are logged and left unpatched.
		/// </summary>
		internal static void Install(Harmony harmony)
		{
			// The trap scan and the disarm action count a party member as the player while they run
			Func<string, HarmonyMethod> hook = n => new HarmonyMethod(typeof(PartyHooks).GetMethod(n, BindingFlags.Static | BindingFlags.NonPublic));

			// The a overload that takes List<ak1>; its finalizer TriggerDone undoes what
			// ScanStarting marked.
			MethodInfo need = typeof(amc).GetMethod("a", AnyInst, null, new[] { typeof(List<ak1>) }, null);
			if (need != null) harmony.Patch(need, prefix: hook("ScanStarting"), finalizer: hook("TriggerDone"));
			else Log.Write("party: the trap scan wasn't found");

			MethodInfo work = typeof(ds).GetMethod("fr", AnyInst, null, new[] { typeof(TimeSpan), typeof(TimeSpan) }, null);
			if (work != null) harmony.Patch(work, prefix: hook("DisarmStarting"), finalizer: hook("TriggerDone"));
			else Log.Write("party: the disarm action wasn't found");

			// A script's death blow: game commands that kill a named character, bypassing combat
			MethodInfo kill = typeof(amc).GetMethod("a", AnyInst, null, new[] { typeof(cwt), typeof(bool) }, null);
			if (kill != null) harmony.Patch(kill, prefix: hook("ScriptDeath"));

			// A party member can't pickpocket yet
			MethodInfo steal = typeof(dka).GetMethod("am8", AnyInst, null, new[] { typeof(b0b), typeof(object), typeof(csy) }, null);
			if (steal != null) harmony.Patch(steal, prefix: hook("Pickpocket"));

			// An NPC's AI step that reads the player is asked about every member too
			if (Condition != null && SheetBody != null && PlayerSheet != null)
			{
				// acj is matched among public members only, inherited ones included.
				MethodInfo step = typeof(b64).GetMethod("acj", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(TimeSpan), typeof(double) }, null);
				if (step != null) harmony.Patch(step, prefix: new HarmonyMethod(typeof(PartyHooks).GetMethod("ReactionCondition", BindingFlags.Static | BindingFlags.NonPublic)));
				// The act, for anyone who passed for a member: whose body the host's sheet holds, for that one step
				foreach (var stepType in new[] { typeof(b64), typeof(byh) })
				{
					// aci is patched on both b64 and byh with the same prefix and finalizer.
					var acting = stepType.GetMethod("aci", AnyInst, null, new[] { typeof(TimeSpan), typeof(double) }, null);
					if (acting != null) harmony.Patch(acting, prefix: new HarmonyMethod(typeof(PartyHooks).GetMethod("ReactionActing", BindingFlags.Static | BindingFlags.NonPublic)),
						finalizer: new HarmonyMethod(typeof(PartyHooks).GetMethod("ReactionActed", BindingFlags.Static | BindingFlags.NonPublic)));
				}
			}
			else Log.Write("party: the AI step pieces weren't found: NPCs react to the player only");

			// Each faction's armor check counts every member's armor
			foreach (var type in new[] { typeof(cb2), typeof(enj), typeof(e7c) })
			{
				MethodInfo jh = type.GetMethod("jh", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(object) }, null);
				// ArmorCheck serves all three types and tells e7c apart at run time.
				if (jh != null) harmony.Patch(jh, prefix: new HarmonyMethod(typeof(PartyHooks).GetMethod("ArmorCheck", BindingFlags.Static | BindingFlags.NonPublic)));
				else Log.Write("party: " + type.Name + ".jh not found: its armor check counts only the player");
			}

			// Walking into a trigger counts a member as the player
			foreach (string name in new[] { "e", "f", "g", "h" })
			{
				// Every public one-argument b0b overload named e to h gets the same prefix and
				// finalizer.
				MethodInfo run = typeof(ya).GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(b0b) }, null);
				if (run != null) harmony.Patch(run,
					prefix: new HarmonyMethod(typeof(PartyHooks).GetMethod("TriggerStarting", BindingFlags.Static | BindingFlags.NonPublic)),
					finalizer: new HarmonyMethod(typeof(PartyHooks).GetMethod("TriggerDone", BindingFlags.Static | BindingFlags.NonPublic)));
			}

			// Ending combat is refused while a hostile has noticed a member
			MethodInfo end = typeof(crp).GetMethod("ahs", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(bool), typeof(bool) }, null);
			if (end != null) harmony.Patch(end, prefix: new HarmonyMethod(typeof(PartyHooks).GetMethod("MayEnd", BindingFlags.Static | BindingFlags.NonPublic)));

			// Leaving an area through a disabled exit is refused
			MethodInfo goTo = typeof(ale).GetMethod("a", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(ak1), typeof(ya) }, null);
			if (goTo != null) harmony.Patch(goTo, prefix: new HarmonyMethod(typeof(PartyHooks).GetMethod("ToExit", BindingFlags.Static | BindingFlags.NonPublic)));
			else Log.Write("party: the area exit wasn't found");
			Log.Write("party: hooks in place");
		}
	}
}
