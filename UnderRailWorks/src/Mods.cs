/*
 * Keeps a per-mod registry of API objects that other mods fetch by type, possibly through an
 * interface proxy, or call into by method name through reflection, alongside a cache of named
 * events created on first use. Provide fills the registry and Forget empties an entry; Api and
 * Call read it at the moment of the call, so a mod that has not provided yet, or was forgotten,
 * yields null. The second half compares "id@version" lists and drives ModLoader to switch shared
 * mods off and on to match a host. Before switching, it saves the current set as a profile that
 * RestoreProfile later reapplies and deletes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    // Cross-mod surface: other mods' APIs, arbitrary calls into a mod's own
    // methods, and named events.
    public static class Mods
    {
        // One object per mod: an instance exposed as an interface, or one of
        // its own types exposed as itself.
        static readonly Dictionary<string, object> apis =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal static bool IsLoaded(string id)
        {
            return ModLoader.IsLoaded(id);
        }

        // Expose this mod to others: `Mods.Provide(this, impl)`.
        public static void Provide(WorksMod mod, object api)
        {
            // The last call for an id wins, and ids compare case-insensitively. A null api is
            // stored but then treated by Api and Call as never provided.
            apis[mod.Id] = api;
        }

        internal static void Forget(string mod)
        {
            // Removing an id that was never provided does nothing.
            apis.Remove(mod);
        }

        // A mod's API, or null if it never provided one. With TApi an
        // interface that the provider doesn't implement, this is a proxy
        // from ApiProxy:
        //     var api = Mods.Api<IOtherApi>("other");
        public static T Api<T>(string modId) where T : class
        {
            object api;
            // The null check comes first because TryGetValue throws on a null key.
            if (modId == null || !apis.TryGetValue(modId, out api) || api == null) return null;
            T typed = api as T;
            // A direct cast wins. The proxy is only tried when T is an interface, so a class T the
            // object isn't gives null.
            if (typed != null || !typeof(T).IsInterface) return typed;
            return Internal.ApiProxy.For<T>(api, modId);
        }

        // Call a public method on a mod by name:
        // `var n = Mods.Call("other", "Count", 3)`. Resolved with reflection at
        // call time, so a renamed or removed method is a log line and null.
        public static object Call(string modId, string method, params object[] args)
        {
            object api;
            if (modId == null || method == null ||
                !apis.TryGetValue(modId, out api) || api == null)
                return null;

            // `Call(id, name, null)` passes a null array, which is normalized here so
            // parameterless methods still match by count.
            args = args ?? new object[0];
            // GetMethods with no flags returns public methods only. Generic definitions are
            // skipped because they cannot be invoked without type arguments.
            var matches = api.GetType().GetMethods()
                .Where(x => x.Name == method && !x.IsGenericMethodDefinition
                                             && x.GetParameters().Length == args.Length)
                .ToList();
            // Prefer an overload the arguments match exactly; only then the
            // looser numeric conversions (3 -> float, 3 -> an enum).
            MethodInfo m = matches.FirstOrDefault(x => x.GetParameters().Select((p, i) =>
                args[i] == null ? (!p.ParameterType.IsValueType || Nullable.GetUnderlyingType(p.ParameterType) != null)
                                : p.ParameterType.IsInstanceOfType(args[i])).All(ok => ok))
                 ?? matches.FirstOrDefault(x => x.GetParameters().Select((p, i) =>
                args[i] == null ? !p.ParameterType.IsValueType
                                : p.ParameterType.IsInstanceOfType(args[i])
                                  || (Numeric(args[i]) && (Numeric(p.ParameterType) || p.ParameterType.IsEnum))).All(ok => ok));
            // For example, `Call("other", "Scale", 3)` against Scale(int) and Scale(float) picks
            // Scale(int) in the first pass. With only Scale(float), the first pass finds nothing
            // and the second accepts because int and float are both numeric. A null argument fits
            // a reference or Nullable parameter in the first pass, but only a reference type in
            // the second.
            if (m != null)
            {
                // ChangeType rejects an enum outright; 3 is a 3 either way.
                var ps = m.GetParameters();
                // Conversions write into a copy, because a caller can pass its own array as the
                // params argument.
                args = (object[])args.Clone();
                // Arguments that already fit stay untouched. With a float parameter, 3 becomes 3f.
                // With an enum parameter, 3 goes through Int64 into the enum value 3, whether or
                // not it is a named member.
                for (int i = 0; i < args.Length; i++)
                    if (args[i] != null && !ps[i].ParameterType.IsInstanceOfType(args[i]))
                        args[i] = ps[i].ParameterType.IsEnum
                            ? Enum.ToObject(ps[i].ParameterType, Convert.ToInt64(args[i], System.Globalization.CultureInfo.InvariantCulture))
                            : Convert.ChangeType(args[i], ps[i].ParameterType, System.Globalization.CultureInfo.InvariantCulture);
            }
            if (m == null)
            {
                // Null arguments show as "null" and others by type name, e.g. "mods: other has no
                // Count taking (Int32, null)".
                Log.Write("mods: " + modId + " has no " + method + " taking (" + string.Join(", ",
                    args.Select(a => a == null ? "null" : a.GetType().Name).ToArray()) + ")");
                return null;
            }
            // Static methods are found too; Invoke ignores the api instance for them.
            try { return m.Invoke(api, args); }
            catch (Exception e)
            {
                // Reflection wraps the target's own exception in TargetInvocationException, so the
                // inner one is logged. Failures raised by Invoke itself are logged as they are.
                Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Log.Write("mods: " + modId + "." + method + " failed: " + inner);
                return null;
            }
        }

        static bool Numeric(object v)
        {
            // An enum value counts as numeric, so in the second pass it can reach an int parameter
            // or another enum's parameter.
            return v != null && (Numeric(v.GetType()) || v.GetType().IsEnum);
        }

        static bool Numeric(Type t)
        {
            // sbyte, ushort, ulong and char are not in this list, so arguments of those types only
            // match parameters they are instances of.
            return t == typeof(int) || t == typeof(long) || t == typeof(float) || t == typeof(double)
                || t == typeof(short) || t == typeof(byte) || t == typeof(uint) || t == typeof(decimal);
        }

        // Named events, looked up by case-insensitive name.
        static readonly Dictionary<string, Hook<Action<object>>> events =
            new Dictionary<string, Hook<Action<object>>>(StringComparer.OrdinalIgnoreCase);

        public static readonly Hook<Action<ReloadedMod>> Reloaded = new Hook<Action<ReloadedMod>>("Mods.Reloaded");

        // A named event, created on first use and cached: listen with
        // `Mods.Event("Saved").Add(data => ...)`, announce with
        // `Mods.Raise("Saved")`. Mods define their own names freely; two mods
        // using the same name share the event, which is the point of it.
        public static Hook<Action<object>> Event(string name)
        {
            Hook<Action<object>> h;
            // Lookup is case-insensitive, so "Saved" and "saved" share one hook, labelled with the
            // spelling used first. A null name throws from TryGetValue.
            if (!events.TryGetValue(name, out h))
                events[name] = h = new Hook<Action<object>>("event " + name);
            return h;
        }

        public static void Raise(string name, object data = null)
        {
            Hook<Action<object>> h = Event(name);
            // Raise goes through Event, so raising a name nobody listens to still creates and
            // caches its hook. Every listener is handed the same data object.
            if (h.Any) h.Run(x => x(data));
        }

        // What this client is running, in load order, as "id@version".
        // `shared` leaves out the client-only mods.
        public static string[] Running(bool shared = false)
        {
            return ModLoader.Mods.Where(m => m.Loaded && (!shared || !m.ClientOnly))
                .OrderBy(m => m.LoadIndex).Select(m => m.Id + "@" + m.VersionText).ToArray();
        }

        // "id@version" mod lists on each side, as one line per difference for
        // a rejection reason: what theirs have that yours don't, what yours
        // have that theirs don't, and what both have in other versions.
        public static string[] Differences(IEnumerable<string> theirs, IEnumerable<string> mine,
                                           string theirName = "they have", string myName = "you have")
        {
            Func<IEnumerable<string>, Dictionary<string, string>> parse = l =>
                (l ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)).Select(x =>
                {
                    int at = x.LastIndexOf('@');
                    return at < 0 ? new[] { x, string.Empty } : new[] { x.Substring(0, at), x.Substring(at + 1) };
                }).GroupBy(p => p[0], StringComparer.OrdinalIgnoreCase)
                  .ToDictionary(g => g.Key, g => g.First()[1], StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> a = parse(theirs), b = parse(mine);
            // A locally known id is shown by its mod name, and an unknown id by the id itself.
            Func<string, string> name = id => { ModInfo m = ModLoader.Find(id); return m == null ? id : m.Name; };

            var lines = new List<string>();
            var only = a.Keys.Where(k => !b.ContainsKey(k)).OrderBy(k => k).ToList();
            var back = b.Keys.Where(k => !a.ContainsKey(k)).OrderBy(k => k).ToList();
            // For example, theirs {"a@1", "b@2"} against mine {"b@3", "c@1"} gives "only they
            // have: a 1", "only you have: c 1" and "other versions: b 2 / 3", each list sorted by
            // id. Versions count as equal when LoadWarning.SameVersion says so, and an empty
            // result means the lists agree.
            var diff = a.Keys.Where(k => b.ContainsKey(k) && !LoadWarning.SameVersion(a[k], b[k])).OrderBy(k => k).ToList();
            if (only.Count > 0) lines.Add("only " + theirName + ": " + string.Join(", ",
                only.Select(k => name(k) + " " + a[k]).ToArray()));
            if (back.Count > 0) lines.Add("only " + myName + ": " + string.Join(", ",
                back.Select(k => name(k) + " " + b[k]).ToArray()));
            if (diff.Count > 0) lines.Add("other versions: " + string.Join(", ",
                diff.Select(k => name(k) + " " + a[k] + " / " + b[k]).ToArray()));
            return lines.ToArray();
        }

        // Become the mod set a host expects: "id@version" pairs, the
        // client-only mods left alone. Shared mods the host doesn't list are
        // switched off, listed ones that aren't running are switched on, and
        // ones not found in the wanted version are reported missing. Refused
        // outright while in game. The current set is saved aside as
        // backupProfile first, unless that profile already exists.
        public static ModMatch Match(IEnumerable<string> theirs, string backupProfile)
        {
            var m = new ModMatch();
            // The single failed entry makes Matched false, and nothing is switched or saved.
            if (Hud.Exists) { m.failed.Add("mods are switched on and off from the main menu"); return m; }

            var want = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in theirs ?? new string[0])
            {
                if (string.IsNullOrEmpty(raw)) continue;
                int at = raw.LastIndexOf('@');
                // Unlike Differences, a repeated id keeps the last version given, so "x@2" then
                // "X@3" wants x at 3.
                want[at < 0 ? raw : raw.Substring(0, at)] = at < 0 ? string.Empty : raw.Substring(at + 1);
            }
            // Set aside first: switching off disables anything depending on
            // what no longer runs, so this profile would miss exactly that.
            if (backupProfile != null && !ModLoader.HasProfile(backupProfile)) ModLoader.SaveProfileAside(backupProfile);
            // The candidate list is snapshotted because switching one mod off can change other
            // mods' Loaded state during the loop.
            foreach (ModInfo mod in ModLoader.Mods.Where(x => x.Loaded && !x.ClientOnly && !want.ContainsKey(x.Id)).ToList())
            {
                if (!mod.Loaded) continue; // gone already: switching off one switched another
                var extra = new List<string>();
                // SwitchOff returns null on success, otherwise a reason. Mods it switched off
                // along the way are reported as off even when the named one failed.
                string why = ModLoader.SwitchOff(mod.Id, extra);
                if (why != null) m.failed.Add(mod.Name + ": " + why);
                else m.off.Add(mod.Name);
                foreach (string id in extra) m.off.Add(ModLoader.Find(id).Name);
            }
            foreach (var kv in want)
            {
                ModInfo mod = ModLoader.Find(kv.Key);
                if (mod == null || (kv.Value.Length > 0 && !LoadWarning.SameVersion(mod.VersionText, kv.Value))) { m.missing.Add(kv.Key + "@" + kv.Value); continue; }
                if (mod.Loaded) continue;
                // Switching one on can switch others on with it; all named,
                // because none were asked for.
                var extra = new List<string>();
                string why = ModLoader.SwitchOn(mod.Id, extra);
                // Mods switched on along the way are listed ahead of the mod asked for.
                foreach (string id in extra) m.on.Add(ModLoader.Find(id).Name);
                if (why != null) m.failed.Add(mod.Name + ": " + why);
                else m.on.Add(mod.Name);
            }
            Log.Write("mods: matched another player's mods: on " + string.Join(", ", m.on.ToArray())
                + "; off " + string.Join(", ", m.off.ToArray())
                + "; missing " + string.Join(", ", m.missing.ToArray())
                + (m.failed.Count > 0 ? "; failed " + string.Join("; ", m.failed.ToArray()) : string.Empty));
            return m;
        }

        // Switch to a profile set aside by Match, deleting it once every mod
        // could switch. Refused while in game and when there's no such
        // profile.
        public static bool RestoreProfile(string name)
        {
            // Returns false without touching anything when refused.
            if (Hud.Exists || !ModLoader.HasProfile(name)) return false;
            string why = ModLoader.ApplyProfile(name);
            // When some mod could not switch, the profile is kept, so RestoreProfile can retry it.
            // Because HasProfile stays true, a later Match will not overwrite it.
            if (why == null) ModLoader.DeleteProfile(name);
            Log.Write("mods: profile " + name + " restored" + (why == null ? string.Empty : " (some mods couldn't switch)"));
            return why == null;
        }
    }

    // Match's account: what it switched, and what it couldn't let stay.
    // A failed or missing entry is one the host's mod set could not be met
    // for.
    public sealed class ModMatch
    {
        /// <summary>
        /// Only Match fills these lists; callers see them through the read-only wrappers below.
        /// </summary>
        internal readonly List<string> on = new List<string>(), off = new List<string>(),
                                       missing = new List<string>(), failed = new List<string>();
        internal ModMatch() { }
        public IList<string> SwitchedOn { get { return on.AsReadOnly(); } }
        public IList<string> SwitchedOff { get { return off.AsReadOnly(); } }
        public IList<string> Missing { get { return missing.AsReadOnly(); } }
        public IList<string> Failed { get { return failed.AsReadOnly(); } }
        /// <summary>
        /// On and off entries don't count here, so a match that switched many mods is still
        /// Matched.
        /// </summary>
        public bool Matched { get { return missing.Count == 0 && failed.Count == 0; } }
    }
}
