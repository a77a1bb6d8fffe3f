/*
 * Walks every type of this assembly once at load and reads each static read-only field whose type
 * is a reflection member, an array of them, or a delegate. Those that resolved are counted, and
 * those that came back null or threw are named. Reading a field runs its class's static
 * initializer, so a lookup failing there is caught here as an exception. The result goes into
 * WorksHealth.MissingNames and one error or info line in the log.
 */
using System;
using System.Collections.Generic;
using UnderRailWorks.Internal;

namespace UnderRailWorks {
    /// <summary>
    /// Checked at load: every static read-only reflection field (or table of
    /// them, or delegate) of this assembly must have found its game member.
    /// </summary>
    internal static class GameNames {
        internal static void Check() {
            var missing = new List<string>();
            var checked_ = 0;
            foreach (var type in typeof(GameNames).Assembly.GetTypes()) {
                // Open generic types can't have static fields read without type arguments, and
                // type names holding '<' are skipped.
                if (type.ContainsGenericParameters || type.Name.Contains("<")) continue;
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Static
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)) {
                    // An array is a table only when its element type is MemberInfo or derives from
                    // it, such as FieldInfo[].
                    var isTable = field.FieldType.IsArray &&
                        typeof(System.Reflection.MemberInfo).IsAssignableFrom(field.FieldType.GetElementType());
                    // Fields that aren't read-only, or of any other type, are skipped; consts are
                    // not init-only, so a const such as Layers.Any is never checked.
                    if (!field.IsInitOnly ||
                        field.Name.Contains("<") ||
                        (!isTable && !typeof(System.Reflection.MemberInfo).IsAssignableFrom(field.FieldType)
                            && !(typeof(Delegate).IsAssignableFrom(field.FieldType) && field.IsInitOnly))) continue;
                    object found;
                    try {
                        // The first read of a class's static field runs its static initializer; a
                        // throw there arrives as TypeInitializationException, so the inner message
                        // is the one logged.
                        found = field.GetValue(null);
                    } catch (Exception flaw) {
                        missing.Add(type.Name + "." + field.Name + " (" + (flaw.InnerException ?? flaw).Message + ")");
                        continue;
                    }
                    // Each null entry of a table is reported with its index, as in Type.Field[2];
                    // each present entry adds one to the count.
                    if (isTable && found != null) {
                        var table = (Array)found;
                        for (var i = 0; i < table.Length; i++) {
                            if (table.GetValue(i) == null)
                                missing.Add(type.Name + "." + field.Name + "[" + i + "]");
                            else
                                checked_++;
                        }
                    } else if (found == null) {
                        missing.Add(type.Name + "." + field.Name);
                    } else {
                        checked_++;
                    }
                }
            }
            // Set even when nothing is missing, so a zero here means every checked member
            // resolved.
            WorksHealth.MissingNames = missing.Count;
            if (missing.Count > 0)
                Log.Error("UnderRailWorks: game members not found in this game version: "
                    + string.Join(", ", missing.ToArray()));
            else
                Log.Write("mods: " + checked_ + " game members checked");
        }
    }
}
