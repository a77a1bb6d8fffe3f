/*
 * Turns health-driven death on efk and the game-over screen on dgz into cancellable events through
 * Harmony prefixes. A cancelled death raises health to at least 1 and skips the original method.
 * The last victim is kept per thread so that the game-over prefix can report it.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TimelapseVertigo.Common.Data;

namespace UnderRailWorks.Internal {
	/// <summary>
	/// Turns damage-driven death into DeathAttempt (cancellable), and the
	/// game-over screen into GameOverAttempt (cancellable).
	/// </summary>
	internal static class DeathHooks {
		internal static readonly MethodInfo End = typeof(dka).GetMethod("y", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic, null, Type.EmptyTypes, null);

		// Set while the simulation is held frozen for the end; released by NewWorld.
		internal static bool FrozeForEnd;

		/// <summary>
		/// ThreadStatic gives each thread its own copy, so Over sees only a victim recorded on the
		/// same thread.
		/// </summary>
		[ThreadStatic]
		private static Character lastDied;

		/// <summary>
		/// Releases the freeze only when this class set it, so calling it with nothing frozen
		/// leaves the hold untouched.
		/// </summary>
		internal static void NewWorld() {
			if (FrozeForEnd) {
				FrozeForEnd = false;
				Simulation.FrozenHold.Set("UnderRailWorks", false);
			}
		}

		/// <summary>
		/// Matches the blow's source id against each character's be() value. Returns null when the
		/// blow, its source or the id is missing, or when no character matches.
		/// </summary>
		internal static Character KillerOf(cwt blow) {
			if (blow == null || blow.i == null || blow.i.d == Guid.Empty) {
				return null;
			}

			Guid uid = blow.i.d;

			return World.Characters.FirstOrDefault(x => x.GameData != null && x.GameData.be() == uid);
		}

		internal static bool Direct(amc body, cwt blow) {
			efk data = body.aa();
			if (data == null || data.p()) {
				return true;
			}

			Character victim = World.Characters.FirstOrDefault(c => c.GameData == data);
			if (victim == null) {
				return true;
			}

			// With no Dying handlers the victim is still recorded, but only when something listens
			// to GameEnding.
			if (!Combat.Dying.Any) {
				if (GameEvents.GameEnding.Any) {
					lastDied = victim;
				}
				return true;
			}

			DeathAttempt attempt = new DeathAttempt {
				Character = victim,
				Killer = KillerOf(blow),
			};

			Combat.Dying.Run(delegate(Action<DeathAttempt> h) { h(attempt); });

			if (!attempt.Cancelled) {
				lastDied = victim;

				return true;
			}

			IBoundVariable<float> vitality = data.a6().q();
			if (vitality.zo() <= 0f) {
				vitality.zp(1f);
			}

			return false;
		}

		// efk.a(cwt, cru, bool) prefix - health-driven death.
		private static bool Dies(efk __instance, cwt __0, cru __1) {
			// Returning true lets the original method run. When p() is true the death goes ahead
			// and no handler is asked.
			if (!Combat.Dying.Any || __instance.p()) {
				if (GameEvents.GameEnding.Any && !__instance.p()) {
					lastDied = World.Characters.FirstOrDefault(c => c.GameData == __instance);
				}
				return true;
			}

			try {
				Character victim = World.Characters.FirstOrDefault(c => c.GameData == __instance);
				if (victim == null) {
					return true;
				}

				DeathAttempt attempt = new DeathAttempt {
					Character = victim,
					Killer = KillerOf(__0),
				};

				Combat.Dying.Run(delegate(Action<DeathAttempt> h) { h(attempt); });

				if (!attempt.Cancelled) {
					lastDied = victim;

					return true;
				}

				// Keep the character alive with at least one point of health.
				IBoundVariable<float> vitality = __instance.a6().q();
				// For example, health -5 becomes 1, while health 3 is left as it is.
				if (vitality.zo() <= 0f) {
					vitality.zp(1f);
				}

				if (__1 != null) {
					__1.c = false;
				}

				// False makes Harmony skip the original, so the death does not happen.
				return false;
			} catch (Exception ex) {
				Log.Warn("death: " + ex.Message);

				return true;
			}
		}

		// dgz.cr(f8) prefix - the game-over screen.
		private static bool Over(f8 __0) {
			if (!GameEvents.GameEnding.Any) {
				return true;
			}

			try {
				GameOverAttempt attempt = new GameOverAttempt {
					Character = lastDied,
				};

				GameEvents.GameEnding.Run(delegate(Action<GameOverAttempt> h) { h(attempt); });

				// Any handler that cancels skips the screen. Character is null if no death was
				// recorded on this thread.
				return !attempt.Cancelled;
			} catch (Exception ex) {
				Log.Warn("game over: " + ex.Message);

				return true;
			}
		}

		internal static void Install(Harmony harmony) {
			// Looks up the prefixes by name, so renaming Dies or Over breaks patching.
			Func<string, HarmonyMethod> prefix = n => new HarmonyMethod(typeof(DeathHooks).GetMethod(n, BindingFlags.Static | BindingFlags.NonPublic));

			harmony.Patch(typeof(efk).GetMethod("a", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic, null, new Type[] { typeof(cwt), typeof(cru), typeof(bool) }, null), prefix("Dies"), null, null, null);
			harmony.Patch(typeof(dgz).GetMethod("cr", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic, null, new Type[] { typeof(f8) }, null), prefix("Over"), null, null, null);

			Log.Write("death: hooks in place (end " + (End != null) + ")");
		}
	}
}
