/*
 * Applies one reflected setter on du2 to a value and hands the value back through an out
 * parameter.
 */
using System.Linq;
using System.Reflection;

namespace UnderRailWorks.Internal
{
    /// <summary>
    /// Sets a resistance value's threshold through its own setter, found by reflection.
    /// </summary>
    internal static class ResistanceThreshold
    {
        /// <summary>
        /// The first public du2 method named a that takes a single int.
        /// </summary>
        private static readonly MethodInfo Setter = typeof(du2).GetMethods().FirstOrDefault(x => x.Name == "a" && x.GetParameters().Length == 1 && x.GetParameters()[0].ParameterType == typeof(int));

        internal static void Invoke(du2 v, int threshold, out du2 result)
        {
            object b = v;
            // With no setter found, result is v exactly as given.
            if (Setter != null) Setter.Invoke(b, new object[] { threshold });
            result = (du2)b;
        }
    }
}
