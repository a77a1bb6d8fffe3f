/*
 * Resolves two public instance methods of t1, a and b, each taking an object and a b25, and
 * invokes one of them on the dialog that UiHooks.CurrentOptions returns.
 */
using System;
using System.Reflection;
using UnderRailWorks.Internal;

namespace UnderRailWorks {
    /// <summary>
    /// The options dialog.
    /// </summary>
    public static class OptionsScreen {
        private static readonly MethodInfo Accept = typeof(t1).GetMethod("a",
            BindingFlags.Public | BindingFlags.Instance,
            null, new[] { typeof(object), typeof(b25) }, null);
        private static readonly MethodInfo Cancel = typeof(t1).GetMethod("b",
            BindingFlags.Public | BindingFlags.Instance,
            null, new[] { typeof(object), typeof(b25) }, null);

        public static readonly Hook<Action<OptionsScreenBuilt>> Created = new Hook<Action<OptionsScreenBuilt>>("OptionsScreen.Created");

        /// <summary>Accepts or cancels the open options dialog; false when none is open.</summary>
        public static bool Close(bool save = true) {
            t1 options = UiHooks.CurrentOptions;
            // False when there is no dialog or its ag() is null. Otherwise save picks a and !save
            // picks b, invoked with both arguments null.
            if (options == null || options.ag() == null) {
                return false;
            }
            (save ? Accept : Cancel).Invoke(options, new object[2]);
            return true;
        }
    }
}
