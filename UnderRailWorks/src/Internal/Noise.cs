/*
 * Finds an NPC's behaviour tree and reports whether any node in it is named
 * FulfillNoiseBackupRequest; Ai takes a non-null result to mean the NPC can be sent to
 * investigate.
 */
using System.Linq;
using System.Reflection;

namespace UnderRailWorks.Internal
{
	internal static class Noise
	{
		private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

		/// <summary>
		/// Chosen by type: the first el7 field on bm6, looked up once. If there is none, Behaviour
		/// always returns null.
		/// </summary>
		private static readonly FieldInfo BehaviourField = typeof(bm6).GetFields(Any)
				.FirstOrDefault(delegate(FieldInfo f) { return f.FieldType == typeof(el7); });

		internal const string Branch = "FulfillNoiseBackupRequest";

		internal static el7 Behaviour(Character npc)
		{
			c5x entity = npc == null ? null : npc.Entity as c5x;

			if (entity == null || npc.IsPlayer || npc.IsDead || !npc.HasStats)
				return null;

			bm6 behaviour = entity.GetAspect<bm6>();
			el7 tree = behaviour == null || BehaviourField == null ? null : BehaviourField.GetValue(behaviour) as el7;

			return tree != null && Has(tree as c96) ? tree : null;
		}

		/// <summary>
		/// Searches depth-first and stops at the first match; only pd nodes are descended into.
		/// </summary>
		private static bool Has(c96 node)
		{
			if (node == null)
				return false;

			if (node.j() == Noise.Branch)
				return true;

			pd group = node as pd;

			if (group == null || group.g() == null)
				return false;

			foreach (c96 child in group.g())
				if (Has(child))
					return true;

			return false;
		}
	}
}
