/*
 * Three helpers for Works' own failures and patches. PatchGuard and Guard count failures and log
 * them with the origin that ModErrors.Attribute gives: PatchGuard logs only each patch's first
 * failure, while Guard logs a step's first three in full and after that at most one summary line a
 * minute. PatchInventory asks Harmony for every patched method and lists only the patches whose
 * method comes from this assembly, once per run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HarmonyLib;

namespace UnderRailWorks.Internal
{
	/// <summary>
	/// Keeps a patch that throws from throwing into the game: the original behaves exactly as if the patch were not there.
	/// </summary>
	internal static class PatchGuard
	{
		// Every failure of one of Works' patches
		internal static int Count;

		/// <summary>
		/// Patch names already logged, read and written under a lock.
		/// </summary>
		private static readonly HashSet<string> logged = new HashSet<string>();

		internal static void Failed(string patch, Exception ex)
		{
			// Counted before the lock, so every failure counts even when its line isn't written
			// again.
			Interlocked.Increment(ref Count);
			var origin = ModErrors.Attribute(ex, "inside Works' patch " + patch);
			lock (logged) { if (!logged.Add(patch)) return; }
			Log.Error("UnderRailWorks: patch " + patch + " failed" + origin + " (the game carries on as if it weren't there; logged once): " + ex);
		}
	}

	/// <summary>
	/// Code that runs where the game must not be hurt: what throws is logged and ignored.
	/// </summary>
	internal static class Guard
	{
		internal static void Failed(string step, Exception ex)
		{
			// Everything sits in a try with an empty catch, so recording a failure never throws
			// back into the caller.
			try
			{
				Count count;
				lock (counts)
				{
					// A step's counter is made on its first failure; step names are compared
					// exactly.
					if (!counts.TryGetValue(step, out count)) counts[step] = count = new Count();
					count.Times++;
					var origin = ModErrors.Attribute(ex, "in Works' " + step);
					// Failures 1 to 3 are logged in full, the third with a note; from the fourth on
					// they are only counted.
					if (count.Times <= 3)
					{
						Log.Warn(step + ": failed" + origin + (count.Times == 3 ? " (3rd time: from now on counted, a line a minute)" : string.Empty) + ": " + ex);
						count.Last = DateTime.UtcNow;
					}
					else
					{
						count.Unlogged++;
						// A summary goes out once 60 s have passed since the last line: with the third
						// failure at 0 s and failures 4 to 10 following, the tenth at 61 s logs "7
						// more time(s) (10 in all".
						if ((DateTime.UtcNow - count.Last).TotalSeconds < 60) return;
						Log.Warn(step + ": failed " + count.Unlogged + " more time(s) (" + count.Times + " in all; last: " + ex.GetType().Name + ": " + ex.Message + ")" + origin);
						count.Unlogged = 0;
						count.Last = DateTime.UtcNow;
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// Keyed by step name and locked in Failed.
		/// </summary>
		private static readonly Dictionary<string, Count> counts = new Dictionary<string, Count>();
		private sealed class Count { public int Times; public int Unlogged; public DateTime Last; }
	}

	/// <summary>
	/// Lists the patches installed by Works itself, so which game function each is keeping under watch can be seen.
	/// </summary>
	internal static class PatchInventory
	{
		/// <summary>Whether the environment variable UNDERRAILWORKS_TEST_NOPATCHES is set to 1</summary>
		internal static readonly bool Off = Environment.GetEnvironmentVariable("UNDERRAILWORKS_TEST_NOPATCHES") == "1";

		/// <summary>
		/// Set before listing, so a listing that fails isn't tried again.
		/// </summary>
		private static bool logged;

		/// <summary>One line per patch: what is being patched, its kind, and which part of which type provided it</summary>
		internal static List<string> Lines()
		{
			var works = typeof(PatchInventory).Assembly;
			// Ordinal and without duplicates, so the listing always comes out in the same order.
			var lines = new SortedSet<string>(StringComparer.Ordinal);
			// A copy is taken before walking the patched methods.
			foreach (var method in Harmony.GetAllPatchedMethods().ToList())
			{
				var patches = Harmony.GetPatchInfo(method);
				if (patches == null) continue;
				Action<string, IEnumerable<Patch>> add = (kind, group) =>
				{
					// Only patch methods whose declaring type belongs to this assembly are listed.
					foreach (var p in group)
						if (p.PatchMethod != null && p.PatchMethod.DeclaringType != null && p.PatchMethod.DeclaringType.Assembly == works)
							lines.Add(kind + " " + Name(method) + " <- " + p.PatchMethod.DeclaringType.Name + "." + p.PatchMethod.Name);
				};
				add("prefix", patches.Prefixes);
				add("postfix", patches.Postfixes);
				add("transpiler", patches.Transpilers);
				add("finalizer", patches.Finalizers);
			}
			return lines.ToList();
		}

		private static string Name(System.Reflection.MethodBase m)
		{
			// Nested types show with / in place of +, e.g. Outer/Inner.M(Int32,List<String>).
			var type = m.DeclaringType == null ? "?" : m.DeclaringType.FullName.Replace('+', '/');
			return type + "." + m.Name + "(" + string.Join(",", m.GetParameters().Select(p => TypeName(p.ParameterType)).ToArray()) + ")";
		}

		private static string TypeName(Type t)
		{
			// By-ref and array types are named from their element type, so ref int[] becomes
			// Int32[]&.
			if (t.IsByRef) return TypeName(t.GetElementType()) + "&";
			if (t.IsArray) return TypeName(t.GetElementType()) + "[]";
			// A generic name loses its backtick arity, and its arguments are named the same way,
			// recursively.
			if (t.IsGenericType) return t.Name.Split('`')[0] + "<" + string.Join(",", t.GetGenericArguments().Select(TypeName).ToArray()) + ">";
			return t.Name;
		}

		/// <summary>Lists the Works patches once</summary>
		internal static void LogOnce()
		{
			if (logged) return;
			logged = true;
			try
			{
				var lines = Lines();
				// Goes to the debug log only, with the count first.
				Log.Debug("patches: " + lines.Count + " by Works");
				foreach (var line in lines) Log.Debug("patch: " + line);
			}
			catch (Exception ex) { Log.Warn("patches: listing them failed: " + ex.Message); }
		}
	}
}
