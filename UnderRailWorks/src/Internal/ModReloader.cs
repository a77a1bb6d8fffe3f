/*
 * Unloads a mod's loaded code and loads it again from disk during play, and switches mods on or
 * off from the main menu while keeping requirements, incompatibilities and load order. Requests
 * may come from any thread; they are queued and then drained once a frame by Tick, which also
 * polls file dates when hot reload is on. Reload, SwitchOff and SwitchOn share one teardown,
 * Forget, which drops every registration tagged with the mod id and every Harmony patch the mod
 * made. They also share one load sequence: LoadCode, then content packs, then the texture pack,
 * then PostLoad. After a mod's code is replaced, the loaded mods that call into it directly are
 * reloaded in turn, and a shared set stops cycles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnderRailWorks.Internal
{
    /// <summary>
    /// Loading, and loading again, the code of a mod, while the game is running.
    ///
    /// What a mod registered is removed the same way it is removed from the main menu: the windows
    /// it opened, what its content packs and its code added to the menus and to new games, its triggers,
    /// its commands, its handles on the mod api, its patches and the assets it registered.
    /// </summary>
    internal static class ModReloader
    {
        /// <summary>
        /// Mod ids waiting for the next Tick. Every access locks the list itself, so Request and
        /// Tick can run on different threads.
        /// </summary>
        private static readonly List<string> pending = new List<string>();
        /// <summary>
        /// The newest file date seen for a change that hasn't been acted on yet, per mod id and
        /// ignoring case. An entry lives from the first poll that sees a newer date until a second
        /// poll sees the same date.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.DateTime> seen =
            new System.Collections.Generic.Dictionary<string, System.DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ids of mods whose users ReloadUsers is reloading right now. A nested reload that reaches
        /// one of them again stops there instead of looping.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> chain = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Mods on the current SwitchOn call path, in call order. Finding a mod here a second time
        /// means its requirements lead back to it.
        /// </summary>
        private static readonly List<ModInfo> switchingOn = new List<ModInfo>();
        /// <summary>
        /// Frame time added up since the last file poll. It is set back to zero each time it
        /// reaches one second.
        /// </summary>
        private static double since;

        /// <summary>Asks for a mod to be reloaded after the frame in progress has run its handlers.</summary>
        internal static void Request(string id)
        {
            lock (pending)
            {
                // Ids are compared ignoring case, so "ModA" and "moda" queue a single reload.
                if (!pending.Contains(id, StringComparer.OrdinalIgnoreCase))
                    pending.Add(id);
            }
        }

        /// <summary>Called once a frame, after the game's own Update.</summary>
        internal static void Tick(double seconds)
        {
            List<string> due;
            lock (pending)
            {
                // The batch is copied and the list cleared under the lock, so the reloads below
                // run without holding it. Any id requested meanwhile waits for the next Tick.
                due = pending.ToList();
                pending.Clear();
            }
            foreach (string id in due)
            {
                // Each result goes both to the log and to the console.
                string result = Reload(id);
                Log.Always("reload: " + result);
                Commands.Print("works.reload: " + result);
            }

            // With hot reload off, only explicit requests are served. The file poll below runs at
            // most once per second of added frame time: at 60 frames of 1/60 s each, since reaches
            // 1 on the sixtieth Tick.
            if (!FixSettings.HotReload)
                return;
            since += seconds;
            if (since < 1d)
                return;
            since = 0;
            foreach (ModInfo mod in ModLoader.Mods.Where(Reloadable))
            {
                // A mod is skipped unless a stamp was recorded at its last load and the stamp on
                // disk is later than that one.
                DateTime now = ModCode.Stamp(mod);
                if (!ModCode.Stamps.TryGetValue(mod.Id, out DateTime known) || now <= known)
                    continue;
                // A writer copies a mod over the files in several pieces: reloading after every one of them
                // would fail each time, because the assembly would be half written. Wait until two checks
                // in a row see the same date.
                if (!seen.TryGetValue(mod.Id, out DateTime waiting) || waiting != now)
                {
                    // First poll to see this date, or the date moved again since the last poll.
                    // For example, the first poll sees T1 and stores it, and a second poll seeing
                    // T1 again queues the reload. If the second poll sees T2 instead, T2 is stored
                    // and the wait starts over.
                    seen[mod.Id] = now;
                    continue;
                }
                // The entry is dropped before the request, so a later change starts a fresh
                // two-poll wait.
                seen.Remove(mod.Id);
                Request(mod.Id);
            }
        }

        /// <summary>Asks for every loaded mod whose files on disk are newer than the code it runs.</summary>
        internal static int RequestChanged()
        {
            int count = 0;
            foreach (ModInfo mod in ModLoader.Mods.Where(Reloadable))
            {
                // Unlike Tick, this queues right away without waiting for the date to settle, and
                // it ignores the hot reload setting. It returns how many mods it queued.
                if (!ModCode.Stamps.TryGetValue(mod.Id, out DateTime known) || ModCode.Stamp(mod) <= known)
                    continue;
                Request(mod.Id);
                count++;
            }
            return count;
        }

        /// <summary>A mod whose code was thrown out with the files left unchanged: <see cref="ModCode.Stamp"/>
        /// didn't move, so the watcher won't try it again, and an explicit reload has to.</summary>
        private static bool FailedInCode(ModInfo m) =>
            m.Instance == null && m.Enabled && !m.Loaded && m.Error != null
            && ModCode.Stamps.ContainsKey(m.Id)
            && (m.Error.StartsWith("failed") || m.Error.StartsWith("PostLoad failed") || m.Error.StartsWith("no WorksMod"));

        /// <summary>Mods whose loaded code can be thrown out and replaced while the game is running.</summary>
        private static bool Reloadable(ModInfo m) => (m.Loaded || FailedInCode(m)) && m.Entry == null && m.Foreign == null;

        /// <summary>Throws a mod's loaded code out and loads its assemblies from disk again, for mods that are
        /// still being written. Patches, content packs, windows, commands and whatever else the code registered
        /// are removed the same way they are removed from the main menu before, and added again after.</summary>
        internal static string Reload(string id)
        {
            // The checks run in this order so the message names the exact reason. Entry-started
            // and foreign mods can never be unloaded, and a mod that is neither loaded nor failed
            // in its code has nothing to replace.
            ModInfo mod = ModLoader.Find(id);
            if (mod == null)
                return "no mod " + id;
            if (mod.Entry != null)
                return mod.Id + " starts from its mod.json entry and has no Unload: restart the game to load it again";
            if (mod.Foreign != null)
                return mod.Id + " is a " + mod.Foreign.Kind + " and can't be unloaded: restart the game to load it again";
            if (!Reloadable(mod))
                return mod.Id + " isn't loaded" + (mod.Error != null ? " (" + mod.Error + ")" : string.Empty);
            // Every refusal returns before any teardown, so a refused mod keeps running as it was.
            if (!ModCode.CanReload)
                return "this runtime can't load code again";
            // Only the top level of the mod folder is searched. A folder with no dll leaves the
            // mod untouched.
            string[] files = Directory.GetFiles(mod.Folder, "*.dll");
            if (files.Length == 0)
                return mod.Id + " has no code";

            // Number of interface elements Forget removed, reported in the result text.
            int ui = 0;
            // The attribution in force on entry is restored after each stretch run as the mod, and
            // again in finally. Otherwise what the caller registers afterwards would be tagged
            // with this mod.
            string attributed = ModScope.Current;
            try
            {
                // Unload runs tagged as the mod. If it throws, the exception is logged and
                // teardown goes on, because the old code is discarded either way.
                ModScope.Current = mod.Id;
                if (mod.Instance != null)
                {
                    try { mod.Instance.Unload(); }
                    catch (Exception ex) { Log.Warn("reload: " + mod.Id + ": its Unload failed: " + ex); }
                }
                ModScope.Current = attributed;

                // Registrations and patches are removed before ModCode.Release, while the old
                // assemblies are still listed. Forget finds the mod's own Harmony patches through
                // ModCode.Assemblies.
                ui = Forget(mod);
                if (mod.Foreign == null)
                    ClearNotes(mod);
                WorksPatches.Check("its Unload, reloading it", mod);

                List<System.Reflection.Assembly> released = ModCode.Release(mod);
                // Config bound to the released assemblies is dropped along with them.
                ModConfig.Forget(released);
                // Resetting this state makes LoadCode start as for a fresh mod. Clearing Error
                // means any failure message comes only from this attempt.
                mod.Instance = null;
                mod.Loaded = false;
                mod.Error = null;

                // Marks this id as reloading for LoadCode and everything after it; finally clears
                // the mark.
                ModScope.Reloading = mod.Id;
                // LoadCode sets Loaded, Instance and Error. Each step after it checks Loaded
                // again, because an earlier step may have failed.
                ModLoader.LoadCode(mod, true);

                // Content packs and assets are read again for the new code before PostLoad runs.
                if (mod.Loaded)
                {
                    ModScope.Current = mod.Id;
                    try { ContentPacks.Load(mod); }
                    catch (Exception ex) { Log.Warn("content: " + mod.Id + ": " + ex.Message); }
                    ModScope.Current = attributed;
                }
                if (mod.Loaded)
                {
                    try { AssetStore.ScanTexturePack(mod); }
                    catch (Exception ex) { Log.Warn("assets: " + mod.Id + ": " + ex.Message); }
                }
                if (mod.Loaded && mod.Instance != null)
                {
                    ModScope.Current = mod.Id;
                    // A PostLoad failure removes what the new code had registered so far and
                    // leaves the mod failed. The "PostLoad failed" prefix is one FailedInCode
                    // accepts, so an explicit reload can try again.
                    try { mod.Instance.PostLoad(); }
                    catch (Exception ex)
                    {
                        mod.Error = "PostLoad failed: " + ex.Message;
                        mod.Loaded = false;
                        Log.Write("mods: " + mod.Id + " PostLoad failed: " + ex);
                        Forget(mod);
                        mod.Instance = null;
                    }
                    ModScope.Current = attributed;
                }
            }
            finally
            {
                ModScope.Reloading = null;
                ModScope.Current = attributed;
            }

            WorksPatches.Check("loading it again", mod);
            // On failure, the data overlay for the mod's folder is dropped, loaded mods that
            // require it are unloaded, and ModProblems is told.
            if (!mod.Loaded)
            {
                try { DataOverlayFiles.ForgetFolder(mod.Id); }
                catch (Exception ex) { Log.Warn("data: " + ex.Message); }
                StopDependents(mod);
                ModProblems.Changed();
                return mod.Id + " failed to load again: " + mod.Error;
            }

            // A negative index means the mod has no place in the load order, so it goes after the
            // highest one. For example, indexes 0 to 4 give it 5; its own -1 doesn't affect the
            // Max.
            if (mod.LoadIndex < 0)
                mod.LoadIndex = ModLoader.Mods.Max(m => m.LoadIndex) + 1;
            // The new code starts with an empty SwitchedOff list.
            lock (mod.SwitchedOff)
                mod.SwitchedOff.Clear();
            ModProblems.Changed();
            // The overlap check runs here only when no HUD exists.
            if (!Hud.Exists)
                PatchOverlap.Check();
            // The new code missed the callbacks that already ran in this session: run them again for this mod only.
            CatchUp(mod.Id);
            // SwitchedOn false lets the Reloaded handlers tell a reload apart from a switch on.
            ReloadedMod reloaded = new ReloadedMod { Id = mod.Id, SwitchedOn = false };
            if (Mods.Reloaded.Any)
                Mods.Reloaded.Run(h => h(reloaded));
            // Users are reloaded last, so they load against the new assemblies.
            string also = ReloadUsers(mod);
            return "reloaded " + mod.Id + " " + mod.VersionText
                + (ui > 0 ? " (" + ui + " interface element(s) of the old code removed)" : string.Empty) + also;
        }

        /// <summary>Loaded mods that call a class of this one directly: reloading its code doesn't replace what is
        /// in their own code, so they are loaded again too (see ModCode.UsersOf).</summary>
        private static string ReloadUsers(ModInfo mod, List<string> names = null)
        {
            // The assembly names default to the mod's current ones. SwitchOff passes names it took
            // before the code was released.
            List<ModInfo> users = ModCode.UsersOf(mod, names ?? ModCode.NamesOf(mod));
            List<string> also = new List<string>();
            // If this mod is already on the chain, nothing is done. Trace with A and B calling
            // each other: reloading A adds A and reloads B. B adds itself, skips A because A is on
            // the chain, and returns. A then removes itself.
            if (!chain.Add(mod.Id))
                return string.Empty;
            try
            {
                foreach (ModInfo user in users)
                {
                    // A user already being handled higher up the chain is skipped, so no mod is
                    // reloaded twice in one pass.
                    if (chain.Contains(user.Id))
                        continue;
                    // The code they call was just unloaded: a mod that can't be reloaded would keep calling
                    // the old assembly.
                    if (!Reloadable(user))
                    {
                        Log.Warn("reload: " + user.Id + " uses " + mod.Id + "'s code directly but can't be loaded again ("
                            + (user.Entry != null ? "mod.json entry" : "not loaded") + "): restart the game");
                        continue;
                    }
                    // Reload calls ReloadUsers for this user too, so users of users follow.
                    string line = Reload(user.Id);
                    Log.Always("reload: " + line + " (it uses " + mod.Id + "'s code directly)");
                    also.Add(user.Id);
                }
            }
            finally
            {
                // Removing the id in finally means the set is empty again once the outermost call
                // returns, even after an exception.
                chain.Remove(mod.Id);
            }
            return also.Count > 0 ? " (also reloaded, as they use its code directly: " + string.Join(", ", also.ToArray()) + ")" : string.Empty;
        }

        /// <summary>Switches a mod off from the main menu, after the mods that require it.</summary>
        internal static string SwitchOff(ModInfo mod, List<ModInfo> alsoOff = null)
        {
            // Refused whenever a HUD exists.
            if (Hud.Exists)
                return "mods are switched on and off from the main menu";
            // Dependents are switched off first, depth first, so no loaded mod is left requiring
            // one that is gone. The first refusal stops the whole switch off and is returned, and
            // each dependent is added to alsoOff only after it has gone off.
            foreach (ModInfo dependent in Dependents(mod))
            {
                string needs = SwitchOff(dependent, alsoOff);
                if (needs != null)
                    return needs;
                alsoOff?.Add(dependent);
            }

            // Both the saved setting and the in-memory flag are switched off.
            ModLoader.SetEnabled(mod.Id, false);
            mod.Enabled = false;
            // A mod that can only stop with the game is just marked for the next start, and
            // nothing of it is unloaded.
            if (mod.NeedsRestart && mod.Loaded)
            {
                // What has started can't be stopped within a session: a mod that patches the game has patched
                // what the game reads without going through any of this, and a compiled entry has no Unload.
                mod.RestartPending = true;
                Log.Always("mods: switched off " + mod.Id + " for the next start (it starts and stops only with the game: "
                    + (mod.Foreign != null ? mod.Foreign.Kind : mod.Entry != null ? "entry" : "patcher") + ")");
                return null;
            }
            // A mod that isn't loaded only has its load error cleared. A ReadError stays, since
            // switching off doesn't fix it.
            if (!mod.Loaded)
            {
                if (mod.ReadError == null)
                    mod.Error = null;
                mod.RestartPending = false;
                return null;
            }

            // The assembly names are taken before the code is released.
            List<string> names = StopCode(mod, "its Unload, switched off");
            // The error is cleared so the switched-off mod shows no stale failure.
            mod.Error = null;
            // Mods that call this one's code directly are loaded again.
            ReloadUsers(mod, names);

            // Patch overlaps are checked again now that this mod's patches are gone.
            PatchOverlap.Check();
            // What of this mod keeps running until the game is restarted is told to the user.
            string[] frozen = ModScope.LeftBy(mod.Id);
            // Called with no id, the same as after SwitchOn.
            Translations.Forget();
            Log.Always("mods: switched off " + mod.Id + (frozen.Length > 0 ? " (" + string.Join(", ", frozen) + " stay until a restart)" : string.Empty));
            return null;
        }

        /// <summary>Unloads a mod's code and takes off everything it registered through the works: windows, triggers, commands, patches. Returns its assemblies' names.</summary>
        private static List<string> StopCode(ModInfo mod, string why)
        {
            // The names are taken first, while the assemblies are still loaded.
            List<string> names = ModCode.NamesOf(mod);
            string attributed = ModScope.Current;
            try
            {
                ModScope.Current = mod.Id;
                if (mod.Instance != null)
                {
                    try { mod.Instance.Unload(); }
                    catch (Exception ex) { Log.Warn("mods: " + mod.Id + ": its Unload failed: " + ex); }
                }
                ModScope.Current = attributed;
                // As in Reload, registrations and patches go before the assemblies are released.
                Forget(mod);
                WorksPatches.Check(why, mod);
                ModConfig.Forget(ModCode.Release(mod));
            }
            finally { ModScope.Current = attributed; }
            mod.Instance = null;
            mod.Loaded = false;
            // -1 takes the mod out of the load order; switching it on again gives it a new place
            // at the end.
            mod.LoadIndex = -1;
            return names;
        }

        /// <summary>Unloads the loaded mods that require <paramref name="failed"/>, which failed to load again.</summary>
        private static void StopDependents(ModInfo failed)
        {
            // Only loaded dependents are handled. Each one's own dependents are stopped before it,
            // so the deepest go first.
            foreach (ModInfo dependent in Dependents(failed).Where(m => m.Loaded))
            {
                if (dependent.NeedsRestart)
                {
                    // A mod that starts only with the game can't be unloaded: it is only warned about.
                    Log.Warn("mods: " + dependent.Id + " requires " + failed.Id
                        + ", which failed to load again, but starts only with the game: it keeps running until a restart");
                    continue;
                }
                StopDependents(dependent);
                StopCode(dependent, "its Unload, its requirement failed");
                // Error is set after StopCode. This message starts with none of the prefixes
                // FailedInCode checks, so the dependent isn't Reloadable until it is switched on
                // again.
                dependent.Error = "needs " + failed.Name + " (it failed to load)";
                Log.Write("mods: " + dependent.Id + " unloaded: " + dependent.Error);
            }
        }

        /// <summary>Loaded mods that declared a requirement on this one.</summary>
        internal static List<ModInfo> Dependents(ModInfo mod)
        {
            // Mods switched on for the next start count too.
            return ModLoader.Mods.Where(m =>
                ((m.Loaded || (m.Enabled && m.RestartPending)) && m != mod
                    && m.Requires.Any(d => d.Id.Equals(mod.Id, StringComparison.OrdinalIgnoreCase)))).ToList();
        }

        /// <summary>Switches a mod on from the main menu, after switching on the ones it requires. Null on success,
        /// otherwise why it can't be switched on (a requirement is missing or older, or the runtime is 32-bit).</summary>
        internal static string SwitchOn(ModInfo mod, List<ModInfo> alsoOn = null)
        {
            // Trace: switching on A, which requires B, which requires A. switchingOn holds [A, B]
            // when A comes up again, and the names after A give "load order loop with B".
            if (switchingOn.Contains(mod))
                return "load order loop with " + string.Join(", ", switchingOn.SkipWhile(m => m != mod).Skip(1).Select(m => m.Name).ToArray()) + " (they require each other)";
            // finally takes the mod off the path, so the list is empty again after the outermost
            // call.
            switchingOn.Add(mod);
            try { return SwitchOnOnce(mod, alsoOn); }
            finally { switchingOn.Remove(mod); }
        }

        /// <summary>
        /// The checks run in this order: main menu only, already on, read error, incompatibility
        /// both ways against loaded mods, requirements recursively, 64-bit, then the start-only
        /// cases, and last the actual load.
        /// </summary>
        private static string SwitchOnOnce(ModInfo mod, List<ModInfo> alsoOn)
        {
            if (Hud.Exists)
                return "mods are switched on and off from the main menu";
            // A mod that is already loaded and enabled counts as success with nothing to do.
            if (mod.Loaded && mod.Enabled)
                return null;
            if (mod.ReadError != null)
                return mod.ReadError;
            foreach (ModInfo other in ModLoader.Mods.Where(m => m.Loaded))
            {
                // Incompatibility is checked from both sides, and counts only where AtLeast holds
                // for the declared entry.
                if (mod.Incompatible.Any(d => d.Id.Equals(other.Id, StringComparison.OrdinalIgnoreCase) && other.AtLeast(d))
                    || other.Incompatible.Any(d => d.Id.Equals(mod.Id, StringComparison.OrdinalIgnoreCase) && mod.AtLeast(d)))
                    return "incompatible with " + other.Name + " (switch one off)";
            }
            // Each requirement must be installed and pass AtLeast before it is switched on in
            // turn. A failure deep down comes back wrapped, as in "needs B: needs C (not
            // installed)".
            foreach (ModDependency need in mod.Requires)
            {
                ModInfo required = ModLoader.Find(need.Id);
                if (required == null)
                    return "needs " + need.Id + " (not installed)";
                if (!required.AtLeast(need))
                    return "needs " + required.Name + " " + need.MinText + "+ (" + (required.Version == null ? "?" : required.VersionText) + " installed)";
                if (required.Loaded && required.Enabled)
                    continue;
                string whyNot = SwitchOn(required, alsoOn);
                if (whyNot != null)
                    return "needs " + required.Name + ": " + whyNot;
                // alsoOn receives each requirement this call switched on, in the order they came
                // on.
                alsoOn?.Add(required);
            }

            // IntPtr.Size is 8 only in a 64-bit process. This is checked after the requirements,
            // which may already be on by now.
            if (IntPtr.Size != 8)
                return "needs the 64-bit mode";
            // A requirement that starts only with the game makes this mod wait for the next start too.
            ModInfo blocking = mod.Requires.Select(d => ModLoader.Find(d.Id)).FirstOrDefault(d => d != null && d.RestartPending && !d.Loaded);
            // A requirement that is waiting for the next start and isn't loaded yet means this mod
            // is only saved as on and marked to wait as well.
            if (blocking != null && !mod.Loaded)
            {
                ModLoader.SetEnabled(mod.Id, true);
                mod.Enabled = true;
                mod.Error = null;
                mod.RestartPending = true;
                Log.Always("mods: switched on " + mod.Id + " for the next start (it needs " + blocking.Id + ", which starts only with the game)");
                return null;
            }
            if (mod.NeedsRestart)
            {
                ModLoader.SetEnabled(mod.Id, true);
                mod.Enabled = true;
                mod.Error = null;
                // A start-only mod that is already running needs no restart flag.
                mod.RestartPending = !mod.Loaded;
                Log.Always("mods: switched on " + mod.Id + (mod.Loaded ? " (still running)" :
                    " for the next start (it starts only with the game: " + (mod.Foreign != null ? mod.Foreign.Kind : mod.Entry != null ? "entry" : "patcher") + ")"));
                return null;
            }

            // Setting, flag and error are reset before loading, and Instance is cleared so a
            // failed load leaves none behind.
            ModLoader.SetEnabled(mod.Id, true);
            mod.Enabled = true;
            mod.Error = null;
            mod.Instance = null;
            string attributed = ModScope.Current;
            try
            {
                // Notes from an earlier load are cleared only for mods that aren't foreign.
                if (mod.Foreign == null)
                    ClearNotes(mod);
                ModLoader.LoadCode(mod, true);
                // Content packs before PostLoad, like at startup: what PostLoad does can depend on what the
                // data folder adds.
                if (mod.Loaded)
                {
                    ModScope.Current = mod.Id;
                    try { ContentPacks.Load(mod); }
                    catch (Exception ex) { Log.Warn("content: " + mod.Id + ": " + ex.Message); }
                    ModScope.Current = attributed;
                }
                if (mod.Loaded)
                {
                    try { AssetStore.ScanTexturePack(mod); }
                    catch (Exception ex) { Log.Warn("assets: " + mod.Id + ": " + ex.Message); }
                }
                if (mod.Loaded && mod.Instance != null)
                {
                    ModScope.Current = mod.Id;
                    try { mod.Instance.PostLoad(); }
                    catch (Exception ex)
                    {
                        mod.Error = "PostLoad failed: " + ex.Message;
                        mod.Loaded = false;
                        Log.Write("mods: " + mod.Id + " PostLoad failed: " + ex);
                        Forget(mod);
                        mod.Instance = null;
                    }
                    ModScope.Current = attributed;
                }
            }
            finally { ModScope.Current = attributed; }
            // Runs whether the load succeeded or not.
            WorksPatches.Check("its Load, switched on", mod);
            if (!mod.Loaded)
            {
                // A load that failed without saying why still gets a message, so a null return
                // always means success.
                if (mod.Error == null)
                    mod.Error = "failed to load";
                mod.LoadIndex = -1;
                return mod.Error;
            }
            // The mod goes after the highest index in use.
            mod.LoadIndex = ModLoader.Mods.Max(m => m.LoadIndex) + 1;
            Translations.Forget();
            Log.Always("mods: switched on " + mod.Id + " " + mod.VersionText);
            PatchOverlap.Check();
            // The other loaded mods are told that this one was switched on.
            ReloadedMod switchedOn = new ReloadedMod { Id = mod.Id, SwitchedOn = true };
            // Handlers run only if some are registered; SwitchedOn true marks this as a switch on.
            if (Mods.Reloaded.Any)
                Mods.Reloaded.Run(h => h(switchedOn));
            // Loaded mods that use this one's code directly are loaded again: same chain as when one of them
            // is reloaded.
            ReloadUsers(mod);
            // Null tells the caller the mod is on.
            return null;
        }

        /// <summary>Gets back the callbacks a reloaded mod missed, for markers that have already fired once in
        /// this session: GameStarted, ZoneLoaded for the zone already loaded, and the interface build if it is
        /// open. Events that fire over and over are skipped: their new listener gets the next one.</summary>
        private static void CatchUp(string id)
        {
            // With no player there is no game in progress, so no callback was missed.
            if (World.Player == null)
                return;
            // IsNew is true when no save was loaded.
            var started = new GameStart { IsNew = Saves.LoadedFrom == null, Save = Saves.LoadedFrom };
            // RunFor reaches only this mod's handlers; other mods don't hear the event twice.
            GameEvents.GameStarted.RunFor(id, h => h(started));
            string zone = World.ZoneId;
            if (zone != null)
            {
                // FirstVisit is false because the zone was entered before the reload.
                var loaded = new ZoneLoad { Zone = zone, FirstVisit = false };
                GameEvents.ZoneLoaded.RunFor(id, h => h(loaded));
            }
            UiElement root = Hud.Root;
            if (root != null)
            {
                var built = new HudBuilt { Root = root };
                // Only while a HUD root exists, i.e. while the interface is built.
                Hud.Created.RunFor(id, h => h(built));
            }
        }

        /// <summary>Clears the notes a mod's previous load left: what was left out and what couldn't run.</summary>
        internal static void ClearNotes(ModInfo mod)
        {
            // Each list is locked on its own.
            lock (mod.LeftOut)
                mod.LeftOut.Clear();
            lock (mod.CantRun)
                mod.CantRun.Clear();
        }

        /// <summary>Removes what a mod registered and removes its Harmony patches.
        /// Returns the number of interface elements of the old code that were removed.</summary>
        internal static int Forget(ModInfo mod)
        {
            string id = mod.Id;
            // Content errors and warnings from the last load are cleared, so the next load reports
            // only its own.
            lock (mod.ContentErrors)
                mod.ContentErrors.Clear();
            lock (mod.ContentWarnings)
                mod.ContentWarnings.Clear();
            // Every shared table first: each drops what it tagged with this mod.
            List<IModOwned> hooks;
            // The hook list is copied under its lock, and RemoveOwner is called outside it.
            lock (ModScope.Hooks)
                hooks = ModScope.Hooks.ToList();
            foreach (IModOwned hook in hooks)
                hook.RemoveOwner(id);
            // Harmony's UnpatchAll with an id removes only patches owned by that id, here the one
            // ModLoader gives this mod. The id of the instance making the call doesn't matter.
            try { new HarmonyLib.Harmony("UnderRailWorks.reloader").UnpatchAll(ModLoader.HarmonyId(id)); }
            catch (Exception ex) { Log.Warn("reload: " + id + ": unpatching: " + ex.Message); }
            // Patches made with the mod's own Harmony instances: every patch whose method lives in one of its
            // assemblies is removed through the instance that owns it.
            try
            {
                // Only mods whose assemblies are still listed; Release hasn't run yet at this
                // point.
                if (ModCode.Assemblies.TryGetValue(id, out List<System.Reflection.Assembly> mine) && mine.Count > 0)
                {
                    int removed = 0;
                    // The patched-method list is copied first, because unpatching changes it.
                    foreach (System.Reflection.MethodBase method in HarmonyLib.Harmony.GetAllPatchedMethods().ToList())
                    {
                        HarmonyLib.Patches patches = HarmonyLib.Harmony.GetPatchInfo(method);
                        if (patches == null)
                            continue;
                        // All four patch kinds are checked. A patch is this mod's when its
                        // method's declaring type lives in one of the mod's assemblies.
                        foreach (HarmonyLib.Patch patch in patches.Prefixes.Concat(patches.Postfixes).Concat(patches.Transpilers).Concat(patches.Finalizers)
                            .Where(p => p.PatchMethod != null && mine.Contains(p.PatchMethod.DeclaringType.Assembly)).ToList())
                        {
                            // An instance with the patch's owner id removes that one patch from
                            // that method, leaving the same owner's other patches in place.
                            new HarmonyLib.Harmony(patch.owner).Unpatch(method, patch.PatchMethod);
                            removed++;
                        }
                    }
                    if (removed > 0)
                        Log.Write("reload: " + id + ": removed " + removed + " patches it made with its own Harmony instance");
                }
            }
            catch (Exception ex) { Log.Warn("reload: " + id + ": unpatching its own Harmony patches: " + ex.Message); }

            // One attempt per thing removed, so that a failure in one of them doesn't keep the ones after it
            // from being removed.
            Action<string, Action> forget = (what, removeIt) =>
            {
                // Each removal is caught on its own, so one that throws doesn't stop the ones
                // listed after it.
                try { removeIt(); }
                catch (Exception ex) { Log.Warn("reload: " + id + ": " + what + ": " + ex.Message); }
            };
            // Set only by the interface removal below, and stays 0 if that removal throws.
            int ui = 0;
            forget("windows", () =>
            {
                // ToArray copies the matches before any window closes, so the loop doesn't walk
                // UiWindows.Open while it changes.
                foreach (UiWindow window in UiWindows.Open.Where(w => w.Mod != null && w.Mod.Id == id).ToArray())
                    window.Close();
            });
            forget("HUD parts", () => Hud.Forget(id));
            forget("Escape menu actions", () => EscapeMenu.Forget(id));
            forget("interface", () => ui = ModScope.RemoveUi(id));
            forget("commands", () => Commands.Forget(id));
            forget("named scripts", () => ScriptTable.Forget(id));
            forget("triggers", () =>
            {
                // Triggers.All is changed under its own lock.
                lock (Triggers.All)
                    Triggers.All.RemoveAll(t => t.Mod == id);
                Zones.ForgetEdgeExits(id);
            });
            forget("loot", () => LootHooks.Rules.RemoveAll(r => r.Mod == id));
            forget("stores", () => StoreHooks.Forget(id));
            // Built-up dialogs travel with the mod that built them and leave with it: the next load builds
            // them again, instead of the old tree still answering.
            forget("dialogs", () => { Dialogs.Forget(id); Dialogs.ForgetDefined(id); });
            forget("texts", () => Text.Forget(id));
            forget("quest short ids", () => Quests.Forget(id));
            forget("character rules", () => CharacterRules.Forget(id));
            forget("sound remaps", () => Sound.Forget(id));
            forget("item edits", () => ItemHooks.Forget(id));
            forget("api", () => Mods.Forget(id));
            forget("pictures", () => AssetStore.Forget(id));
            forget("data files", () => DataOverlayFiles.Forget(id));
            forget("translations", () => Translations.Forget(id));
            forget("new game options", () => NewGameOptions.Forget(id));
            forget("main menu buttons", () => MainMenu.Forget(id));
            forget("party rules", () =>
            {
                Party.Forget(id);
                Exits.Forget(id);
                WorldMap.Forget(id);
            });
            forget("switches", () => ModSwitches.Forget(id));
            forget("keybinds", () => Keybinds.Forget(id));
            forget("placements", () => World.ForgetPlacements(id));
            forget("zones", () => Zones.Forget(id));
            forget("skill rules", () => Skills.Forget(id));
            forget("feat edits", () => Feats.Forget(id));
            forget("settings page", () => ModOptions.Forget(id));
            forget("abilities", () =>
            {
                // AbilityBars is marked dirty after abilities are removed.
                Abilities.All.RemoveAll(a => a.Owner != null && a.Owner.Id == id);
                AbilityBars.Dirty = true;
            });
            forget("skills", () =>
            {
                CustomStats.AbilityList.RemoveAll(a => a.Owner != null && a.Owner.Id == id);
                CustomStats.SkillList.RemoveAll(s => s.Owner != null && s.Owner.Id == id);
            });
            forget("recipes", () => Crafting.Recipes.RemoveAll(r => r.Owner != null && r.Owner.Id == id));

            // Returns the count of interface elements removed.
            return ui;
        }
    }
}
