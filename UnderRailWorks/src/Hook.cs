/*
 * Keeps, for each named hook, the handlers that mods have added, held in parallel arrays ordered
 * by HookOrder and then by mod load rank, and runs them on behalf of the mod that made the hook.
 * Add, Remove and RemoveOwner never edit the arrays in place: they build new ones and publish them
 * through Set, so a run that is already going keeps the array it began with. During each handler
 * call, ModScope.Current names the handler's owner and is put back afterwards. Thrown exceptions
 * are counted in a row and in total, logged in full and then in batches, and after ten in a row
 * the handler is removed, unless an OnFailure callback takes the failure instead. When the
 * profiler is on, every call's time is passed to it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>A named list of handlers, each owned by a mod, run in order of <see cref="HookOrder"/> and then load order.</summary>
    public abstract class HookBase<T> : IModOwned, HookOwner where T : class
    {
        /// <summary>
        /// Used only in log text, error reports and profiler keys; two hooks may share a name.
        /// </summary>
        readonly string name;
        // Handlers, their orders and the mod that added each one, as parallel arrays sorted by (order, rank of the handler's mod).
        // A run works on the array it started with, so an Add or Remove during a run doesn't change what's running.
        internal T[] handlers = new T[0];
        string[] owners = new string[0];
        int[] orders = new int[0];
        // Handler → number of exceptions in a row (reset on a call that didn't throw)
        readonly Dictionary<T, int> failures = new Dictionary<T, int>();
        // handler array → the owners that went with it, so a run of an older array still finds the right mod
        readonly ConditionalWeakTable<T[], string[]> ownersOf = new ConditionalWeakTable<T[], string[]>();
        // Handler → number of exceptions in total (the first few are logged in full)
        readonly Dictionary<T, int> totals = new Dictionary<T, int>();
        readonly HashSet<string> refused = new HashSet<string>(); // mods that have tried to run this hook: reported once, then nothing — not on every run
        // Failures beyond the first <see cref="LoggedInFull"/> are counted and logged together at most once a minute, and when the handler is switched off.
        int quiet;
        DateTime quietSince;
        string quietMod;
        string quietLast;
        /// <summary>
        /// Ten failures in a row switch a handler off; only the first three of its total failures
        /// are logged with the full exception.
        /// </summary>
        const int MaxFailures = 10;
        const int LoggedInFull = 3;

        readonly string maker; // who gets to run it
        /// <summary>
        /// When set, a failure is logged and passed here with the owner's id, and nothing is
        /// counted towards switching the handler off.
        /// </summary>
        internal Action<string> OnFailure;

        internal HookBase(string name) : this(name, null)
        {

        }

        internal HookBase(string name, string maker) : this(name, maker, true)
        {

        }
        /// <summary>
        /// With register false the hook stays out of ModScope.Hooks, the list that the constructors
        /// otherwise join under its lock.
        /// </summary>
        internal HookBase(string name, string maker, bool register)
        {
            this.name = name;
            this.maker = maker;
            if (register) lock (ModScope.Hooks) ModScope.Hooks.Add(this);
        }

        void HookOwner.SetOnFailure(Action<string> onFailure)
        {
            OnFailure = onFailure;
        }

        /// <summary>
        /// ConditionalWeakTable.Add throws on a key it already has, so the key is removed first.
        /// The owners are filed before handlers is replaced, so a run that picks up the new array
        /// can always find them.
        /// </summary>
        void Set(T[] h, string[] o, int[] r)
        {
            if (h.Length > 0) { ownersOf.Remove(h); ownersOf.Add(h, o); } // remember who owns each handler of this array
            owners = o; orders = r; handlers = h;
        }

        static string IdOf(WorksMod mod)
        {
            if (mod == null) throw new ArgumentNullException("mod", "Add(this, handler): the mod adding the handler");

            return mod.Id;
        }

        internal static string MakerId(WorksMod mod)
        {
            if (mod == null) throw new ArgumentNullException("mod", "a mod's hook needs its mod: new Hook<T>(this, name)");

            return mod.Id;
        }

        /// <summary>
        /// True only when the caller's id matches the maker's, ignoring case; a hook with no maker
        /// refuses every mod. Each refused id is logged once per hook.
        /// </summary>
        internal bool RunBy(WorksMod mod)
        {
            string id = mod == null ? null : mod.Id;
            if (maker != null && id != null && string.Equals(id, maker, StringComparison.OrdinalIgnoreCase)) return true;
            lock (refused)
            {
                if (refused.Add(id ?? "?"))
                    Log.Write("mods: " + (id ?? "?") + " can't run the hook " + name + ": only " + (maker ?? "UnderRailWorks") + ", which made it, runs it");
            }

            return false;
        }

        void IModOwned.RemoveOwner(string mod)
        {
            // When the mod that made the hook leaves, the hook is emptied and unregistered, not
            // merely filtered.
            if (maker != null && string.Equals(maker, mod, StringComparison.OrdinalIgnoreCase)) // the maker's own hook: drop all its handlers and the hook itself
            {
                failures.Clear(); totals.Clear(); Set(new T[0], new string[0], new int[0]);
                lock (ModScope.Hooks) ModScope.Hooks.Remove(this);

                return;
            }
            // Owner ids are compared here with ordinal case, unlike the maker check above.
            List<int> keep = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(0, handlers.Length), i => owners[i] != mod));
            if (keep.Count == handlers.Length) return;
            // Failure counts are dropped with their handlers, so a handler that is added again
            // starts from zero.
            foreach (int i in System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(0, handlers.Length), i => owners[i] == mod)) { failures.Remove(handlers[i]); totals.Remove(handlers[i]); }
            T[] h = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(keep, i => handlers[i]));
            string[] o = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(keep, i => owners[i]));
            int[] r = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(keep, i => orders[i]));
            Set(h, o, r);
        }
        /// <summary>Run only the hook's handlers added by <paramref name="mod"/>.</summary>
        internal void RunFor(string mod, Action<T> call)
        {
            T[] list = handlers; string[] who = owners; // the arrays this run starts from
            for (int i = 0; i < list.Length && i < who.Length; i++)
            {
                // Other mods' handlers are skipped, but each one that matches runs in array order
                // with the usual failure handling.
                if (who[i] != mod) continue;
                string before = ModScope.Current;
                ModScope.Current = mod; // whatever a handler of the target mod does
                try
                {
                    call(list[i]);
                    Succeeded(list, i);
                }
                catch (Exception ex)
                {
                    Failed(list, i, ex);
                }
                finally
                {
                    ModScope.Current = before;
                }
            }
        }

        /// <summary>
        /// Reads the owners filed for that exact array, so a run started before an Add or Remove
        /// still names the right mod. Null when the array is unknown or the index is past its
        /// owners.
        /// </summary>
        internal string OwnerAt(T[] list, int i) { string[] who; return list != null && ownersOf.TryGetValue(list, out who) && i < who.Length ? who[i] : null; }

        public bool Any => handlers.Length > 0;

        internal bool HasOwner(string mod) => System.Linq.Enumerable.Any(owners, o => string.Equals(o, mod, StringComparison.OrdinalIgnoreCase));

        /// <summary>Add at order <see cref="HookOrder.Normal"/>.</summary>
        public void Add(WorksMod mod, T handler) => Add(IdOf(mod), handler, HookOrder.Normal);
        public void Add(WorksMod mod, T handler, HookOrder order) => Add(IdOf(mod), handler, order);
        /// <summary>By mod id.</summary>
        internal void Add(string mod, T handler) => Add(mod, handler, HookOrder.Normal);
        /// <summary>
        /// Example: with B (load index 5) at Normal, adding A (load index 2) at Normal stops at B,
        /// because 5 &gt; 2, so A is placed in front. A second handler of equal rank goes after the
        /// existing one, because of the &lt;=.
        /// </summary>
        internal void Add(string mod, T handler, HookOrder order)
        {
            int i = 0; int rank = Rank(mod);
            while (i < orders.Length && (orders[i] < (int)order || orders[i] == (int)order && Rank(owners[i]) <= rank)) i++; // at the same order, the later-loading mod's handler runs later
            List<T> list = new List<T>(handlers); list.Insert(i, handler);
            List<string> own = new List<string>(owners); own.Insert(i, mod);
            List<int> ord = new List<int>(orders); ord.Insert(i, (int)order);
            Set(list.ToArray(), own.ToArray(), ord.ToArray());
        }
        // Load order rank: no mod or an unknown one first (-1), then mods by load index, a mod without a load index last.
        static int Rank(string mod)
        {
            ModInfo info = mod == null ? null : ModLoader.Find(mod);

            return info == null ? -1 : info.LoadIndex < 0 ? int.MaxValue : info.LoadIndex;
        }

        /// <summary>
        /// Removes only the first occurrence; a handler added twice stays in once.
        /// </summary>
        public void Remove(T handler)
        {
            int i = System.Array.IndexOf(handlers, handler);
            if (i < 0) return;
            List<T> list = new List<T>(handlers); list.RemoveAt(i);
            List<string> own = new List<string>(owners); own.RemoveAt(i);
            List<int> ord = new List<int>(orders); ord.RemoveAt(i);
            Set(list.ToArray(), own.ToArray(), ord.ToArray());
        }

        /// <summary>Run the handlers from the last to the first and stop at the first that returns true; false if none did.</summary>
        internal bool Each(Func<T, bool> call)
        {
            T[] list = handlers; // the array this run starts from
            // Goes backwards, so the highest order and the latest-loading mod get the first chance
            // to return true.
            for (int i = list.Length - 1; i >= 0; i--)
            {
                // A timestamp of 0 means no timing for this call, including when the profiler is
                // switched on mid-run.
                long t = Profiler.On ? Stopwatch.GetTimestamp() : 0L;
                string before = ModScope.Current;
                ModScope.Current = OwnerAt(list, i);
                try
                {
                    bool answer = call(list[i]);
                    Succeeded(list, i);

                    if (answer) return true;
                }
                catch (Exception ex)
                {
                    Failed(list, i, ex);
                }
                finally
                {
                    ModScope.Current = before;
                    if (t != 0L) Profiled(list, i, t);
                }
            }

            return false;
        }

        // The current handler array.
        internal T[] Snapshot => handlers;

        /// <summary>Start timing one handler run, for the profiler.</summary>
        internal long Starting() => Profiler.On ? Stopwatch.GetTimestamp() : 0L;
        internal void Done(T[] list, int i, long started)
        {
            if (started != 0L) Profiled(list, i, started);
        }
        // The owner filed with the run's own array, so an Add or Remove during the run doesn't shift it.
        void Profiled(T[] list, int i, long started)
        {
            Profiler.Add(OwnerAt(list, i) ?? "?", name, Stopwatch.GetTimestamp() - started);
        }

        internal void Succeeded(T[] list, int i)
        {
            // When nothing is failing, the dictionary lookup is skipped.
            if (failures.Count > 0) failures.Remove(list[i]);
        }

        internal void Failed(T[] list, int i, Exception ex)
        {
            // When the run's array has no filed owners, this falls back to searching the current
            // array, and then to "?".
            string owner = OwnerAt(list, i) ?? OwnerOf(list[i]);
            T handler = list[i];
            // totals keeps counting through successes; failures (below) resets on each success.
            int total; totals.TryGetValue(handler, out total); totals[handler] = ++total;
            bool full = total <= LoggedInFull; // the first few failures, in full; the rest in counts
            ModErrors.Report(owner, name, ex, full);
            if (OnFailure != null)
            {
                Log.Write("mods: " + owner + ": its " + name + " handler failed: " + ex);
                OnFailure(owner);
            }
            else
            {
                int n;
                failures.TryGetValue(handler, out n); failures[handler] = ++n;
                // Example: ten failures in a row. Failures 1 to 3 are logged in full, 4 to 9 are
                // counted quietly, and the tenth removes the handler, logs "6 more" through
                // FlushQuiet, then logs the error.
                if (n >= MaxFailures) // too many failures in a row: switch the handler off until the game restarts
                {
                    Remove(handler); failures.Remove(handler); totals.Remove(handler);
                    FlushQuiet();
                    Log.Error("mods: " + owner + ": its " + name + " handler failed " + n + " times in a row and was switched off until the game restarts (or the mod is reloaded): " + ex.GetType().Name + ": " + ex.Message);
                    ModErrors.SwitchedOff(owner, name, n, ex);
                }
                else if (full)
                    Log.Write("mods: " + owner + ": its " + name + " handler failed (" + n + " in a row): " + ex);
                else // more than the first few: count, and log the count at most once a minute
                {
                    DateTime now = DateTime.UtcNow;
                    // The batch is timed from its first quiet failure. It is written only when a
                    // later failure comes at least 60 s after that, so a batch can wait unlogged
                    // until the next one.
                    if (quiet == 0) quietSince = now;
                    // One batch per hook: when handlers of several mods fail quietly, the message
                    // names only the last of them.
                    quiet++; quietMod = owner; quietLast = ex.GetType().Name + ": " + ex.Message;
                    if ((now - quietSince).TotalSeconds >= 60.0) FlushQuiet();
                }
            }
        }
        void FlushQuiet()
        {
            // Nothing is written when no quiet failure is pending; quietSince is set again by the
            // next one.
            if (quiet == 0) return;
            Log.Write("mods: " + quietMod + ": its " + name + " handler failed " + quiet + " more time(s) since " + quietSince.ToLocalTime().ToString("HH:mm:ss") + " (last: " + quietLast + ")");
            quiet = 0;
        }

        string OwnerOf(T handler)
        {
            T[] list = handlers;
            // Compares references, so a handler whose type overrides equality still matches only
            // itself.
            for (int i = 0; i < list.Length; i++) if (list[i] == handler) return owners[i];

            return "?";
        }
    }

    /// <summary>
    /// Runs every handler in array order, first to last, and for no result.
    /// </summary>
    public sealed class Hook<T> : HookBase<T> where T : class
    {
        internal Hook(string name) : base(name)
        {

        }

        internal Hook(string name, string maker, bool register) : base(name, maker, register)
        {

        }

        /// <summary>
        /// A mod's own hook, registered with that mod as its maker, so only that mod's Run calls
        /// get through.
        /// </summary>
        public Hook(WorksMod mod, string name) : base(name, MakerId(mod))
        {

        }

        /// <summary>Run every handler, if <paramref name="mod"/> is the mod that made the hook.</summary>
        public void Run(WorksMod mod, Action<T> call)
        {
            if (RunBy(mod)) Run(call);
        }
        public bool RunUntil(WorksMod mod, Func<T, bool> call)
        {
            return RunBy(mod) && Each(call);
        }
        /// <summary>
        /// Unlike Each, this runs forward and lets every handler run even after others throw.
        /// </summary>
        internal void Run(Action<T> call)
        {
            T[] list = handlers; // the call list this run starts from: a Remove/Add/RemoveOwner during a run (a mod handler's own error switching it off, e.g.) can't change what's running
            for (int i = 0; i < list.Length; i++)
            {
                long t = Starting();
                string before = ModScope.Current;

                ModScope.Current = OwnerAt(list, i);
                try
                {
                    call(list[i]);
                    Succeeded(list, i);
                }
                catch (Exception ex)
                {
                    Failed(list, i, ex);
                }
                finally
                {
                    ModScope.Current = before;
                    Done(list, i, t);
                }
            }
        }
        internal bool RunUntil(Func<T, bool> call)
        {
            return Each(call);
        }
    }
    /// <summary>
    /// A key with a value that handlers may replace as the hook passes it along.
    /// </summary>
    public sealed class HookValue<T>
    {
        public HookValue(string key, T value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; private set; }
        public T Value { get; set; }
    }

    public sealed class CancellableHookValue<T> : Cancellable
    {
        public CancellableHookValue(string key, T value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; private set; }
        public T Value { get; set; }
    }

    /// <summary>
    /// Handlers go through Each, so the last in order runs first and the first one returning true
    /// ends the run.
    /// </summary>
    public sealed class ReplaceHook<T> : HookBase<T> where T : class
    {
        internal ReplaceHook(string name) : base(name)
        {

        }

        public ReplaceHook(WorksMod mod, string name) : base(name, MakerId(mod))
        {

        }

        /// <summary>Run the handlers until one returns true; <c>false</c> if none did.</summary>
        public bool Run(WorksMod mod, Func<T, bool> call)
        {
            return RunBy(mod) && Run(call);
        }
        internal bool Run(Func<T, bool> call)
        {
            return Each(call);
        }
    }
}
