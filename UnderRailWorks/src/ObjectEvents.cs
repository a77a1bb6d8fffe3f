/*
 * A Harmony postfix on bim's four-parameter `a` turns each successful use into an ObjectUse and
 * runs World.ObjectUsed. The kind is chosen by type: cnb gives Door, c7j gives Container, and
 * anything else is Machine when its owner has an axh aspect and Fixture otherwise. Nothing is
 * built when the use failed, there are no listeners, or the object has no owner.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>A door, container or other object that was used, for `World.ObjectUsed`.</summary>
    public sealed class ObjectUse
    {
        /// <summary>
        /// The constructor is internal, so only the hook creates these.
        /// </summary>
        internal ObjectUse() { }

        /// <summary>The character who used it, or `null` for a use
        /// without one</summary>
        public Character Character { get; internal set; }
        /// <summary>The object itself, whatever it is</summary>
        public WorldObject Object { get; internal set; }
        public ObjectKind Kind { get; internal set; }
        /// <summary>Set when it is a door</summary>
        public Door Door { get; internal set; }
        /// <summary>Set when it is a container</summary>
        public Container Container { get; internal set; }
    }
}

namespace UnderRailWorks.Internal
{
    /// <summary>
    /// Tells `World.ObjectUsed` when the game's use of an object succeeds,
    /// with what kind of object it was.
    /// </summary>
    static class ObjectEventHooks
    {
        // The public instance method `a` with four parameters, the character first.
        internal static void Install(Harmony harmony)
        {
            // First throws when no method matches, so Install fails rather than patching nothing.
            var method = typeof(bim).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .First(m => m.Name == "a" && m.GetParameters().Length == 4
                            && m.GetParameters()[0].ParameterType == typeof(c5x));
            harmony.Patch(method,
                postfix: new HarmonyMethod(typeof(ObjectEventHooks)
                    .GetMethod("Used", BindingFlags.Static | BindingFlags.NonPublic)));
        }

        /// <summary>
        /// Harmony fills these parameters by name: the instance, the first argument, the fourth
        /// argument and the return value.
        /// </summary>
        static void Used(bim __instance, c5x __0, bool __3, bool __result)
        {
            try
            {
                // A failed use, or no listeners, ends the call before anything is allocated.
                if (!__result || !World.ObjectUsed.Any)
                    return;
                // A character's use without the flag is skipped while `p` is above zero.
                if (!__3 && __0 != null && __instance.p > 0)
                    return;
                // Without an owner there is no WorldObject to report, so the event is skipped.
                var owner = __instance.a8();
                if (owner == null)
                    return;
                var use = new ObjectUse
                {
                    Character = __0 == null ? null : Character.Of(__0),
                    Object = new WorldObject(owner),
                };
                var door = __instance as cnb;
                var container = __instance as c7j;
                if (door != null)
                { use.Kind = ObjectKind.Door; use.Door = new Door(owner, door); }
                else if (container != null)
                { use.Kind = ObjectKind.Container; use.Container = new Container(container); }
                else
                    use.Kind = owner.GetAspect<axh>() != null
                        ? ObjectKind.Machine : ObjectKind.Fixture;
                // Listeners run inside the try, so an exception from one is reported through
                // PatchGuard as well.
                World.ObjectUsed.Run(h => h(use));
            }
            catch (Exception ex) { PatchGuard.Failed("ObjectEventHooks.Used", ex); }
        }
    }
}
