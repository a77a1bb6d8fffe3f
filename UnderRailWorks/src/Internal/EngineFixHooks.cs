/*
 * Applies the mod's engine patches with Harmony, one group at a time, so that each group is either
 * fully applied or fully taken off again. Install passes each group's installer to Group, which
 * creates a Harmony instance under the group's id and runs the installer. If anything throws,
 * Group unpatches that id, runs the group's off callback and reports the failure. Installers find
 * their targets through reflection helpers that throw when a member is missing. Most hooks are
 * transpilers that rewrite instruction lists, count the sites they change and throw through Expect
 * when a count differs from the expected one. Rewritten calls go to public static methods on the
 * fix classes, looked up by name through Fix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TimelapseVertigo.Common.Settings;

namespace UnderRailWorks.Internal {
    /// <summary>
    /// Registers and verifies the engine fixes. Every group is applied exclusively: a missing engine
    /// member aborts the group, and the patches it already applied are removed again.
    /// </summary>
    internal static class EngineFixHooks {
        /// <summary>
        /// Finds members whatever their visibility and whether static or instance; used for engine
        /// lookups, where the target member may be private.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// tb is looked up by name in ci3's assembly, so this is null when no such type exists; the
        /// groups that use it then throw inside Group and are taken off.
        /// </summary>
        static readonly Type TbType = typeof(ci3).Assembly.GetType("tb");
        /// <summary>
        /// GetField without flags sees only public members; InstallResolution checks both null and
        /// the field type before any resolution patch is applied.
        /// </summary>
        static readonly FieldInfo ResolutionField = typeof(cnt).GetField("a");

        /// <summary>
        /// The groups are independent: one group failing does not stop the later ones. Several
        /// groups patch the same engine method (tb.Draw, and a7m.b(cp9)). Harmony chains the
        /// transpilers of all owners on such a method, so each transpiler's site count must still
        /// hold on instructions the others have rewritten.
        /// </summary>
        internal static void Install() {
            if (PatchInventory.Off) { return; }
            Group("resolution list", "UnderRailWorks.Fixes.Resolution", InstallResolution, () => FixSettings.ResolutionHooksFailed = true);
            Group("dropdown scrolling", "UnderRailWorks.Fixes.Dropdowns", InstallDropdowns, null);
            Group("interface scale and zoom", "UnderRailWorks.Fixes.Display", InstallDisplay, () => FixSettings.DisplayHooksFailed = true);
            Group("world drawing", "UnderRailWorks.WorldDraw", InstallWorldDraw, null);
            Group("Options tab", "UnderRailWorks.Fixes.Options", InstallOptions, null);
            // The screenshot group has a single patch, so its installer is written inline; it has
            // no off callback.
            Group("save screenshots", "UnderRailWorks.Fixes.Screenshot", h => h.Patch(Method(TbType, "Draw", typeof(GameTime)), transpiler: Hook("ScreenshotDraw")), null);
        }

        /// <summary>
        /// The off callback may be null; when given, it sets a flag that the rest of the mod can
        /// read to fall back to the game's own behaviour.
        /// </summary>
        static void Group(string what, string id, Action<Harmony> install, Action off) {
            var harmony = new Harmony(id);
            try {
                // Setting WORKS_FAIL_GROUP to a group's label, for example "world drawing", makes
                // that group fail before anything is patched, which exercises the cleanup and
                // reporting path.
                if (what == Environment.GetEnvironmentVariable("WORKS_FAIL_GROUP")) { throw new MissingMethodException("WORKS_FAIL_GROUP"); }
                install(harmony);
            } catch (Exception ex) {
                // UnpatchAll with an id removes only the patches owned by this group's id, so
                // other groups on the same methods keep theirs; a cleanup failure is only logged,
                // and the group is still marked failed.
                try { harmony.UnpatchAll(id); } catch (Exception cleanup) { Log.Warn("UnderRailWorks: taking the " + what + " hooks off again failed: " + cleanup.Message); }
                if (off != null) { off(); }
                WorksHealth.Fail(what);
                Log.Error("UnderRailWorks: " + what + " hooks failed, so that fix is off (the game's own behaviour): " + ex);
            }
        }

        // ---------- target resolution ----------

        static MethodInfo Method(Type type, string name, params Type[] parameters) {
            // The parameter types must match exactly. With no parameters given the array is empty,
            // so only the parameterless overload matches: Method(efw, "a") finds a(), never
            // a(DisplayResolution).
            var m = type.GetMethod(name, Any, null, parameters, null);
            if (m == null) { throw new MissingMethodException(type.Name + "." + name + "(" + string.Join(", ", parameters.Select(p => p.Name)) + ")"); }
            return m;
        }

        /// <summary>
        /// Hooks are referenced by method name, so renaming a hook here means updating every Hook
        /// string that names it.
        /// </summary>
        static HarmonyMethod Hook(string name) {
            return new HarmonyMethod(typeof(EngineFixHooks).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));
        }

        /// <summary>
        /// The name must be unique among the type's public static methods; more than one overload
        /// makes GetMethod throw AmbiguousMatchException. Called inside transpilers, so a throw
        /// here reaches Group through Harmony's Patch call.
        /// </summary>
        static MethodInfo Fix(Type type, string name) {
            var m = type.GetMethod(name, BindingFlags.Public | BindingFlags.Static);
            if (m == null) { throw new MissingMethodException(type.Name + "." + name); }
            return m;
        }

        static void Expect(string what, int found, int expected) {
            // Too many sites fail just like too few: finding 2 where 1 is expected throws "...:
            // found 2, expected 1", and the whole group is taken off.
            if (found != expected) { throw new InvalidOperationException(what + ": found " + found + ", expected " + expected); }
        }

        /// <summary>
        /// A parameters value of -1 accepts any parameter count. Newobj is included, so
        /// constructors can match as well.
        /// </summary>
        static bool Calls(CodeInstruction i, Type type, string name, int parameters = -1) {
            var m = i.operand as MethodBase;
            return m != null && (i.opcode == OpCodes.Call || i.opcode == OpCodes.Callvirt || i.opcode == OpCodes.Newobj)
                && m.DeclaringType == type && m.Name == name && (parameters < 0 || m.GetParameters().Length == parameters);
        }

        // The settings screen's picker section: its resolution table, and only that table.
        static FieldInfo ModeTable() {
            // The table is found by its field type rather than its name. More than one static
            // Dictionary<DisplayResolution, egd> on efw, or none, aborts the group.
            var tables = typeof(efw).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .Where(f => f.FieldType == typeof(Dictionary<DisplayResolution, egd>))
                .ToList();
            Expect("display mode tables", tables.Count, 1);
            return tables[0];
        }

        // ---------- resolution list ----------

        static void InstallResolution(Harmony h) {
            // The field is checked before any patch is applied, so a mismatch aborts the group
            // with nothing to undo.
            if (ResolutionField == null || ResolutionField.FieldType != typeof(DisplayResolution)) {
                throw new MissingFieldException("cnt.a (DisplayResolution)");
            }
            // The parameterless a() and a(DisplayResolution) are told apart only by their
            // parameter lists.
            h.Patch(Method(typeof(efw), "a"), transpiler: Hook("ModeList"));
            h.Patch(Method(typeof(efw), "a", typeof(DisplayResolution)), transpiler: Hook("ModeGet"));
            h.Patch(Method(typeof(egd), "ToString"), transpiler: Hook("ModeLabel"));
            h.Patch(typeof(cnt).GetConstructor(Type.EmptyTypes), transpiler: Hook("SettingsMade"));
            // The serialization constructor may be non-public, so it is looked up with Any rather
            // than through Method, which would also accept any visibility but give a less specific
            // message.
            var read = typeof(cnt).GetConstructor(Any,
                null, new[] { typeof(SerializationInfo), typeof(StreamingContext) }, null);
            if (read == null) { throw new MissingMethodException("cnt(SerializationInfo, StreamingContext)"); }
            h.Patch(read, transpiler: Hook("SettingsRead"));
            h.Patch(Method(typeof(cnt), "GetObjectData", typeof(SerializationInfo), typeof(StreamingContext)), transpiler: Hook("SettingsWritten"));
        }

        /// <summary>
        /// Discards the original body entirely: efw.a() now just passes the static mode table to
        /// UnderrailDisplayModes.List and returns its result.
        /// </summary>
        static IEnumerable<CodeInstruction> ModeList(IEnumerable<CodeInstruction> code) {
            return new[] {
                new CodeInstruction(OpCodes.Ldsfld, ModeTable()),
                new CodeInstruction(OpCodes.Call, Fix(typeof(UnderrailDisplayModes), "List")),
                new CodeInstruction(OpCodes.Ret)
            };
        }

        /// <summary>
        /// Replaces the body: the mode table and argument 0 go to UnderrailDisplayModes.Get, and
        /// its result is returned directly.
        /// </summary>
        static IEnumerable<CodeInstruction> ModeGet(IEnumerable<CodeInstruction> code) {
            return new[] {
                new CodeInstruction(OpCodes.Ldsfld, ModeTable()),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, Fix(typeof(UnderrailDisplayModes), "Get")),
                new CodeInstruction(OpCodes.Ret)
            };
        }

        /// <summary>
        /// Replaces the body of egd.ToString with a call to UnderrailDisplayModes.Label on argument
        /// 0.
        /// </summary>
        static IEnumerable<CodeInstruction> ModeLabel(IEnumerable<CodeInstruction> code) {
            return new[] {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, Fix(typeof(UnderrailDisplayModes), "Label")),
                new CodeInstruction(OpCodes.Ret)
            };
        }

        // Every store into the stored resolution first passes through ResolutionStore: a value unboxed
        // from config.dat through Load, any other through Default.
        static int ResolutionSets(List<CodeInstruction> list, out int loads) {
            // The inserted call sits between the value on the stack and the stfld, so the hook
            // takes the value about to be stored and returns the one actually stored.
            int sets = 0;
            loads = 0;
            for (int i = 0; i < list.Count; i++) {
                if (list[i].opcode != OpCodes.Stfld || !object.Equals(list[i].operand, ResolutionField)) { continue; }
                // Decided before the insert: a value that came straight from unbox.any is a
                // deserialized read and goes to Load; any other value goes to Default.
                bool load = i > 0 && list[i - 1].opcode == OpCodes.Unbox_Any;
                list.Insert(i, new CodeInstruction(OpCodes.Call, Fix(typeof(ResolutionStore), load ? "Load" : "Default")));
                // Inserting at i shifts the stfld to i+1. Without this extra step the loop would
                // meet the same stfld again and insert calls without end.
                i++;
                sets++;
                if (load) { loads++; }
            }
            return sets;
        }

        /// <summary>
        /// Example: one store whose value is not unboxed gives sets 1 and loads 0, so cnt() passes;
        /// a store from unbox.any here would throw.
        /// </summary>
        static IEnumerable<CodeInstruction> SettingsMade(IEnumerable<CodeInstruction> code) {
            var list = code.ToList();
            int loads;
            Expect("video settings resolution defaults", ResolutionSets(list, out loads), 1);
            Expect("video settings resolution reads in cnt()", loads, 0);
            return list;
        }

        /// <summary>
        /// The serialization constructor must have exactly two stores: one unboxed read, routed
        /// through Load, and one other value, routed through Default.
        /// </summary>
        static IEnumerable<CodeInstruction> SettingsRead(IEnumerable<CodeInstruction> code) {
            var list = code.ToList();
            int loads;
            Expect("config.dat resolution sets", ResolutionSets(list, out loads), 2);
            Expect("config.dat resolution reads", loads, 1);
            return list;
        }

        /// <summary>
        /// Save is inserted after the single load of the field, so the value the original code goes
        /// on to write is Save's result rather than the raw field.
        /// </summary>
        static IEnumerable<CodeInstruction> SettingsWritten(IEnumerable<CodeInstruction> code) {
            var list = new List<CodeInstruction>();
            int writes = 0;
            foreach (var i in code) {
                list.Add(i);
                if (i.opcode == OpCodes.Ldfld && object.Equals(i.operand, ResolutionField)) {
                    list.Add(new CodeInstruction(OpCodes.Call, Fix(typeof(ResolutionStore), "Save")));
                    writes++;
                }
            }
            Expect("config.dat resolution writes", writes, 1);
            return list;
        }

        // ---------- dropdown scrolling ----------

        static void InstallDropdowns(Harmony h) {
            h.Patch(Method(typeof(aw9), "a"), transpiler: Hook("DropdownOpened"));
            h.Patch(Method(typeof(aw9), "b"), transpiler: Hook("DropdownClosed"));
        }

        // Every return becomes `ldarg.0; <then>; ret`.
        static List<CodeInstruction> AtReturns(IEnumerable<CodeInstruction> code, Func<CodeInstruction[]> then, out int n) {
            // The ret instruction object is reused as ldarg.0, so its labels and exception blocks
            // stay on it, and branches that jumped to the return now run the hook first. The
            // callback is called once per return because one CodeInstruction cannot appear twice
            // in a list. The hook takes argument 0 plus whatever then pushes, and must leave the
            // stack as the original ret expected.
            var list = new List<CodeInstruction>();
            n = 0;
            foreach (var i in code) {
                if (i.opcode != OpCodes.Ret) { list.Add(i); continue; }
                i.opcode = OpCodes.Ldarg_0;
                i.operand = null;
                list.Add(i);
                list.AddRange(then());
                list.Add(new CodeInstruction(OpCodes.Ret));
                n++;
            }
            return list;
        }

        static IEnumerable<CodeInstruction> DropdownOpened(IEnumerable<CodeInstruction> code) {
            int n;
            var list = AtReturns(code, () => new[] { new CodeInstruction(OpCodes.Call, Fix(typeof(UnderrailDropdownScroll), "Opened")) }, out n);
            // A method without any ret would leave the hook uncalled, so this aborts the group
            // instead.
            if (n == 0) { throw new InvalidOperationException("aw9.a(): no return"); }
            return list;
        }

        static IEnumerable<CodeInstruction> DropdownClosed(IEnumerable<CodeInstruction> code) {
            int n;
            var list = AtReturns(code, () => new[] { new CodeInstruction(OpCodes.Call, Fix(typeof(UnderrailDropdownScroll), "Closed")) }, out n);
            if (n == 0) { throw new InvalidOperationException("aw9.b(): no return"); }
            return list;
        }

        // ---------- world drawing ----------

        static void InstallWorldDraw(Harmony h) {
            // Order inside the group does not matter for undo: a throw at any step removes every
            // patch already applied under this id.
            h.Patch(Method(typeof(a7m), "a", typeof(cp9), typeof(a2f), typeof(bool), typeof(bkx)),
                transpiler: Hook("LayerDraw"));
            // The tile step's caller is found by its call site rather than by name.
            h.Patch(Caller("tile extras calls", typeof(a7m), IsTileStep), transpiler: Hook("TileStep"));
            h.Patch(Method(typeof(a7m), "b", typeof(cp9)), transpiler: Hook("ShaderPass"));
            h.Patch(Caller("world pass target resets", typeof(a7m), IsWorldReset), transpiler: Hook("WorldPass"));
            h.Patch(OutlineBuilder(), transpiler: Hook("CreatureOutline"));
        }

        /// <summary>
        /// Scans only methods with a body, since abstract and extern ones have none. It reads the
        /// original instructions, not patched ones. The total number of sites across all methods
        /// must be exactly 1, so callers[0] is that single method. When there are no sites, Expect
        /// throws before the empty list is indexed.
        /// </summary>
        static MethodInfo Caller(string what, Type type, Func<List<CodeInstruction>, int, bool> isSite) {
            var callers = new List<MethodInfo>();
            int sites = 0;
            foreach (var m in type.GetMethods(Any | BindingFlags.DeclaredOnly)) {
                if (m.GetMethodBody() == null) { continue; }
                var list = PatchProcessor.GetOriginalInstructions(m).ToList();
                int n = Enumerable.Range(0, list.Count).Count(k => isSite(list, k));
                if (n > 0) { callers.Add(m); sites += n; }
            }
            Expect(what, sites, 1);
            return callers[0];
        }

        static int Sites(List<CodeInstruction> list, Func<List<CodeInstruction>, int, bool> isSite) {
            return Enumerable.Range(0, list.Count).Count(k => isSite(list, k));
        }

        /// <summary>
        /// Matches only a call to the void a7m.b(cp9, ak1), which is not the a7m.b(cp9) overload
        /// that ShaderPass patches.
        /// </summary>
        static bool IsTileStep(List<CodeInstruction> list, int k) {
            var m = list[k].operand as MethodInfo;
            if (m == null || (list[k].opcode != OpCodes.Call && list[k].opcode != OpCodes.Callvirt)
                || m.DeclaringType != typeof(a7m) || m.Name != "b" || m.ReturnType != typeof(void)) { return false; }
            var p = m.GetParameters();
            return p.Length == 2 && p[0].ParameterType == typeof(cp9) && p[1].ParameterType == typeof(ak1);
        }

        // A SetRenderTarget call with null, right after loading cp9.c.
        static bool IsWorldReset(List<CodeInstruction> list, int k) {
            // Requires k >= 3 because WorldPass uses the instruction at k-3, the load of the
            // object whose c field is read. Example: a match at k=10 means index 7 loads that
            // object, index 8 is ldfld cp9.c and index 9 is ldnull.
            var m = list[k].operand as MethodInfo;
            var field = k >= 2 ? list[k - 2].operand as FieldInfo : null;
            return m != null && m.Name == "SetRenderTarget" && k >= 3
                && list[k - 1].opcode == OpCodes.Ldnull
                && list[k - 2].opcode == OpCodes.Ldfld && field != null && field.Name == "c" && field.DeclaringType == typeof(cp9);
        }

        static bool IsLdarg(CodeInstruction i) {
            return i.opcode == OpCodes.Ldarg_0 || i.opcode == OpCodes.Ldarg_1 || i.opcode == OpCodes.Ldarg_2
                || i.opcode == OpCodes.Ldarg_3 || i.opcode == OpCodes.Ldarg_S || i.opcode == OpCodes.Ldarg;
        }

        /// <summary>
        /// Only the opcode and operand are copied, not the labels or blocks, so the copy can be
        /// inserted elsewhere without moving branch targets.
        /// </summary>
        static CodeInstruction Copy(CodeInstruction i) { return new CodeInstruction(i.opcode, i.operand); }

        static IEnumerable<CodeInstruction> LayerDraw(IEnumerable<CodeInstruction> code) {
            var list = code.ToList();
            int n = 0;
            foreach (var i in list) {
                // Only callvirt sites count. The replacement is a static call, so DrawLayer
                // receives the a2f instance first, followed by f3's own arguments.
                if (i.opcode == OpCodes.Callvirt && Calls(i, typeof(a2f), "f3", -1)) {
                    i.opcode = OpCodes.Call;
                    i.operand = Fix(typeof(WorldDrawHooks), "DrawLayer");
                    n++;
                }
            }
            Expect("layer draw calls", n, 1);
            // Drawn runs on entry with whatever ldarg.0 to ldarg.3 hold; a7m.a's fourth declared
            // parameter (bkx) is not passed.
            list.InsertRange(0, new[] {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Ldarg_2),
                new CodeInstruction(OpCodes.Ldarg_3),
                new CodeInstruction(OpCodes.Call, Fix(typeof(WorldDrawHooks), "Drawn"))
            });
            return list;
        }

        static IEnumerable<CodeInstruction> TileStep(IEnumerable<CodeInstruction> code) {
            var list = code.ToList();
            int n = 0;
            for (int k = 0; k < list.Count; k++) {
                if (IsTileStep(list, k)) {
                    // TileExtras must take the same stack values the original call consumed,
                    // because only the call target changes.
                    list[k].opcode = OpCodes.Call;
                    list[k].operand = Fix(typeof(WorldDrawHooks), "TileExtras");
                    n++;
                }
            }
            Expect("tile extras calls", n, 1);
            return list;
        }

        static IEnumerable<CodeInstruction> ShaderPass(IEnumerable<CodeInstruction> code) {
            int n;
            // At each return AtReturns pushes argument 0, and this adds argument 1, so AfterPass
            // is called as AfterPass(arg0, arg1) on every exit path.
            var list = AtReturns(code, () => new[] {
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Call, Fix(typeof(WorldDrawHooks), "AfterPass"))
            }, out n);
            if (n == 0) { throw new InvalidOperationException("a7m.b(cp9): no return"); }
            // BeforePass is inserted after the returns are rewritten; it goes at index 0 and
            // changes no return site.
            list.InsertRange(0, new[] {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, Fix(typeof(WorldDrawHooks), "BeforePass"))
            });
            return list;
        }

        static IEnumerable<CodeInstruction> WorldPass(IEnumerable<CodeInstruction> code) {
            var list = code.ToList();
            var resets = Enumerable.Range(0, list.Count).Where(k => IsWorldReset(list, k)).ToList();
            Expect("world pass target resets", resets.Count, 1);
            int r = resets[0];
            // The reset's pattern guarantees r >= 3, and f is the instruction that loads the
            // object whose cp9.c is read.
            int f = r - 3;
            if (!IsLdarg(list[f])) { throw new InvalidOperationException("world pass target reset: no context load"); }
            // The pass start is the first void, parameterless cp9.a() call, whose receiver load
            // (end-1) must be an ldarg. It must also come before the reset.
            int end = list.FindIndex(i => {
                var m = i.operand as MethodInfo;
                return m != null && (i.opcode == OpCodes.Call || i.opcode == OpCodes.Callvirt)
                    && m.DeclaringType == typeof(cp9) && m.Name == "a" && m.GetParameters().Length == 0 && m.ReturnType == typeof(void);
            });
            if (end < 1 || !IsLdarg(list[end - 1]) || end > f) { throw new InvalidOperationException("world pass start"); }
            // Inserting at f first leaves end unshifted, because end < f. Example: end=4 and f=20
            // put WorldDone at 20 to 22, and WorldStarting still goes in after index 4. The arrays
            // are built before insertion, so the copied ldarg is the original one.
            list.InsertRange(f, new[] { new CodeInstruction(OpCodes.Ldarg_0), Copy(list[f]), new CodeInstruction(OpCodes.Call, Fix(typeof(WorldDrawHooks), "WorldDone")) });
            list.InsertRange(end + 1, new[] { new CodeInstruction(OpCodes.Ldarg_0), Copy(list[end - 1]), new CodeInstruction(OpCodes.Call, Fix(typeof(WorldDrawHooks), "WorldStarting")) });
            return list;
        }

        // ---------- creature outline ----------

        static MethodInfo OutlineBuilder() {
            // The builder is found by its "Outline" string literal; exactly one declared method of
            // eg0 may contain it.
            var builders = typeof(eg0).GetMethods(Any | BindingFlags.DeclaredOnly)
                .Where(m => m.GetMethodBody() != null && PatchProcessor.GetOriginalInstructions(m).Any(
                    i => i.opcode == OpCodes.Ldstr && (string)i.operand == "Outline"))
                .ToList();
            Expect("creature outline builders", builders.Count, 1);
            return builders[0];
        }

        static IEnumerable<CodeInstruction> CreatureOutline(IEnumerable<CodeInstruction> code) {
            var list = code.ToList();
            // Enum.Parse throws if Hotkey has no ReverseHighlight member, which aborts the group
            // like any missing member.
            int reverse = (int)Enum.Parse(typeof(Hotkey), "ReverseHighlight");
            // Starts at 2 so that k-2 exists. A match is IsKeyDown called right after a method
            // declared on d1o, with the ReverseHighlight value loaded just before that.
            var checks = Enumerable.Range(2, Math.Max(0, list.Count - 2)).Where(k => {
                var m = list[k].operand as MethodInfo;
                var keyboard = list[k - 1].operand as MethodInfo;
                return m != null && m.Name == "IsKeyDown" && keyboard != null && keyboard.DeclaringType == typeof(d1o) && list[k - 2].LoadsConstant(reverse);
            }).ToList();
            Expect("outline reverse-highlight checks", checks.Count, 1);
            // If the literal were missing, label would be -1, the backward walk would not run, and
            // the input check below throws.
            int label = list.FindIndex(i => i.opcode == OpCodes.Ldstr && (string)i.operand == "Outline");
            int input = label;
            // Walks back from the literal to the nearest load of mv.w before it.
            while (input >= 0 && (list[input].opcode != OpCodes.Ldfld || !(list[input].operand is FieldInfo)
                || ((FieldInfo)list[input].operand).Name != "w" || ((FieldInfo)list[input].operand).DeclaringType != typeof(mv))) {
                input--;
            }
            if (input < 0) { throw new InvalidOperationException("outline input check"); }
            int add = checks[0] + 1;
            while (add < list.Count && !IsLayerAdd(list[add])) { add++; }
            if (add >= list.Count) { throw new InvalidOperationException("outline layer add"); }
            // The first bym.a(a2f) call after the key check becomes WorldDrawHooks.Add; this
            // changes no instruction counts, so all indices stay valid.
            list[add].opcode = OpCodes.Call;
            list[add].operand = Fix(typeof(WorldDrawHooks), "Add");
            // Reverse is inserted right after IsKeyDown, so it takes the key state and its result
            // replaces it.
            list.Insert(checks[0] + 1, new CodeInstruction(OpCodes.Call, Fix(typeof(WorldDrawHooks), "Reverse")));
            // This runs after the insert at checks[0]+1 and relies on input being earlier: an
            // input index below the check is not shifted by that insert. A throw here discards all
            // of the list's changes.
            if (input > checks[0]) { throw new InvalidOperationException("outline input check after the key check"); }
            // Interactive is inserted after the mv.w load, so it receives the field's value and
            // its return replaces it.
            list.Insert(input + 1, new CodeInstruction(OpCodes.Call, Fix(typeof(WorldDrawHooks), "Interactive")));
            return list;
        }

        static bool IsLayerAdd(CodeInstruction i) {
            var m = i.operand as MethodInfo;
            if (m == null || (i.opcode != OpCodes.Call && i.opcode != OpCodes.Callvirt) || m.DeclaringType != typeof(bym) || m.Name != "a" || m.ReturnType != typeof(void)) { return false; }
            var p = m.GetParameters();
            return p.Length == 1 && p[0].ParameterType == typeof(a2f);
        }

        // ---------- Options tab ----------

        static void InstallOptions(Harmony h) {
            // The Options hooks are postfixes, so the game's own code runs first and the mod's tab
            // work follows it.
            h.Patch(Method(typeof(t1), "h"), postfix: Hook("OptionsBuilt"));
            h.Patch(Method(typeof(t1), "d"), postfix: Hook("OptionsAccepted"));
            // GetType with throwOnError set throws when d6f is absent, so a missing type also
            // lands in Group's catch.
            h.Patch(Method(typeof(cnk).Assembly.GetType("d6f", true), "a", typeof(ls)), postfix: Hook("OptionsApplied"));
        }

        /// <summary>
        /// Harmony passes the t1 that h() ran on as __instance.
        /// </summary>
        static void OptionsBuilt(t1 __instance) { UnderrailOptions.AddTab(__instance); }

        static void OptionsAccepted(t1 __instance) { UnderrailOptions.Save(__instance); }

        static void OptionsApplied() { UnderrailOptions.Applied(); }

        // ---------- display ----------

        static void InstallDisplay(Harmony h) {
            // The group also patches a7m.b(cp9) and tb.Draw, which the world-drawing and
            // screenshot groups patch too.
            h.Patch(Method(TbType, "k0"), transpiler: Hook("ScreenSize"));
            h.Patch(Method(TbType, "k4"), transpiler: Hook("ScreenSize"));
            h.Patch(Method(typeof(cp9), "a", typeof(RasterizerState)), transpiler: Hook("BeginFive"));
            h.Patch(Method(typeof(bc2), "w3", typeof(SpriteSortMode), typeof(BlendState), typeof(SamplerState), typeof(DepthStencilState), typeof(RasterizerState), typeof(Effect)),
                transpiler: Hook("BeginSix"));
            h.Patch(ProjectionMethod(), transpiler: Hook("Projection"));
            h.Patch(Method(typeof(daj), "iz", typeof(MouseState)), transpiler: Hook("SurfaceBounds"));
            h.Patch(Method(typeof(dka), "b", typeof(e6d)), transpiler: Hook("ZoomLimits"));
            h.Patch(Method(typeof(b5r), "iv", typeof(e6d), typeof(cp9)), transpiler: Hook("ZoomLabel"));
            h.Patch(Method(typeof(mv), "it", typeof(object), typeof(b25)), transpiler: Hook("ZoomWheel"));
            h.Patch(Method(typeof(ci3), "c", typeof(object), typeof(b25)), transpiler: Hook("ZoomButton"));
            h.Patch(Method(typeof(ci3), "b", typeof(object), typeof(b25)), transpiler: Hook("ZoomButton"));
            h.Patch(Method(TbType, "Update", typeof(GameTime)), transpiler: Hook("MouseOne"));
            h.Patch(Method(typeof(zj), "yf", typeof(euz)), transpiler: Hook("MouseOne"));
            h.Patch(Method(typeof(dm1), "yf", typeof(euz)), transpiler: Hook("MouseOne"));
            h.Patch(Method(typeof(c9p), "yf", typeof(euz)), transpiler: Hook("MouseOne"));
            h.Patch(Method(typeof(dka), "a", typeof(object), typeof(a3x)), transpiler: Hook("MouseOne"));
            h.Patch(Method(TbType, "Draw", typeof(GameTime)), transpiler: Hook("DrawSizes"));
            h.Patch(Method(typeof(euz), "iv", typeof(e6d), typeof(cp9)), transpiler: Hook("ScissorThree"));
            h.Patch(Method(typeof(a7m), "vo", typeof(e6d), typeof(cp9)), transpiler: Hook("ScissorThree"));
            h.Patch(Method(typeof(a7m), "b", typeof(cp9)), transpiler: Hook("ScissorThree"));
            h.Patch(Method(typeof(by8), "a", typeof(cp9), typeof(a2f), typeof(bkx)), transpiler: Hook("ScissorTwo"));
            // A prefix with ref __0 rewrites bso.abb's Point argument before the original method
            // runs.
            h.Patch(Method(typeof(bso), "abb", typeof(Point)), prefix: Hook("CursorWarp"));
            h.Patch(Method(typeof(ci3), "a"), transpiler: Hook("WorldSizing"));
            h.Patch(Method(typeof(ci3), "iv", typeof(e6d), typeof(cp9)), transpiler: Hook("WorldShake"));
            h.Patch(Method(typeof(a7m), "b", typeof(int), typeof(int)), transpiler: Hook("FloorPosition"));
            // __2 is d0p.a's third parameter, the Rectangle, which is replaced before the original
            // runs.
            h.Patch(Method(typeof(d0p), "a", typeof(cp9), typeof(Color), typeof(Rectangle), typeof(bool), typeof(bool)), prefix: Hook("Dim"));
            // The prefix adjusts the esj argument, and the postfix replaces the bg1 the method
            // returns.
            h.Patch(Method(typeof(czo), "a", typeof(esj)), prefix: Hook("BackgroundStart"), postfix: Hook("BackgroundEnd"));
            h.Patch(Method(typeof(bg1), "iv", typeof(e6d), typeof(cp9)), transpiler: Hook("BackgroundRectangle"));
        }

        // Reports the virtual size wherever the game sizes things from the window.
        static IEnumerable<CodeInstruction> ScreenSize(IEnumerable<CodeInstruction> code) {
            var list = new List<CodeInstruction>();
            int n = 0;
            foreach (var i in code) {
                // Virtual is inserted before the ret, so it takes the value being returned and
                // returns the one the caller sees; exactly one return is allowed.
                if (i.opcode == OpCodes.Ret) { list.Add(new CodeInstruction(OpCodes.Call, Fix(typeof(UiScaleFix), "Virtual"))); n++; }
                list.Add(i);
            }
            Expect("screen size returns", n, 1);
            return list;
        }

        /// <summary>
        /// The hook becomes a static call, so it receives the SpriteBatch first and then Begin's
        /// arguments. Only overloads with the given parameter count are replaced.
        /// </summary>
        static int Begins(List<CodeInstruction> list, int parameters, string hook) {
            int n = 0;
            foreach (var i in list) {
                if (Calls(i, typeof(SpriteBatch), "Begin", parameters)) {
                    i.opcode = OpCodes.Call;
                    i.operand = Fix(typeof(UiScaleFix), hook);
                    n++;
                }
            }
            return n;
        }

        static IEnumerable<CodeInstruction> BeginFive(IEnumerable<CodeInstruction> code) {
            var list = code.ToList();
            Expect("SpriteBatch.Begin calls in cp9.a", Begins(list, 5, "Begin5"), 1);
            return list;
        }

        static IEnumerable<CodeInstruction> BeginSix(IEnumerable<CodeInstruction> code) {
            var list = code.ToList();
            Expect("SpriteBatch.Begin calls in bc2.w3", Begins(list, 6, "Begin6"), 1);
            return list;
        }

        static MethodInfo ProjectionMethod() {
            // Searches the declared methods of drl's base type. The total number of sites across
            // all of them must be 1, so methods[0] is the only method with a site.
            var methods = typeof(drl).BaseType.GetMethods(Any | BindingFlags.DeclaredOnly)
                .Where(m => m.GetMethodBody() != null && Projections(PatchProcessor.GetOriginalInstructions(m).ToList()).Count > 0)
                .ToList();
            Expect("world batch projections", methods.Sum(m => Projections(PatchProcessor.GetOriginalInstructions(m).ToList()).Count), 1);
            return methods[0];
        }

        /// <summary>
        /// The returned index is the SetValue call itself, one past the Matrix load, so insertions
        /// at that index land between the load and the call.
        /// </summary>
        static List<int> Projections(List<CodeInstruction> list) {
            // EffectParameter.SetValue calls right after loading a Matrix field.
            var sites = new List<int>();
            for (int i = 1; i < list.Count; i++) {
                var set = list[i].operand as MethodInfo;
                var field = list[i - 1].operand as FieldInfo;
                if (set != null && set.Name == "SetValue" && set.DeclaringType == typeof(EffectParameter)
                    && list[i - 1].opcode == OpCodes.Ldfld && field != null && field.FieldType == typeof(Matrix)) {
                    sites.Add(i);
                }
            }
            return sites;
        }

        static IEnumerable<CodeInstruction> Projection(IEnumerable<CodeInstruction> code) {
            var list = code.ToList();
            var sites = Projections(list);
            Expect("world batch projections", sites.Count, 1);
            // Both offsets must match both patterns. Example: if only M41 matches,
            // HalfPixelOffsets returns 1 and the group is taken off.
            Expect("world batch half-pixel offsets", HalfPixelOffsets(list), 2);
            // The loaded Matrix passes through HalfPixelFix.Projection and then
            // UiScaleFix.Transform, and the last result is what SetValue receives.
            list.InsertRange(sites[0], new[] {
                new CodeInstruction(OpCodes.Call, Fix(typeof(HalfPixelFix), "Projection")),
                new CodeInstruction(OpCodes.Call, Fix(typeof(UiScaleFix), "Transform"))
            });
            return list;
        }

        // Counts the M41 and M42 offsets that are both set to their start value (-1 and 1) and
        // later reduced by a local.
        static int HalfPixelOffsets(List<CodeInstruction> list) {
            int n = 0;
            foreach (var offset in new[] { new { Field = "M41", Start = -1f }, new { Field = "M42", Start = 1f } }) {
                var field = typeof(Matrix).GetField(offset.Field);
                // raw records a stfld of the start constant; half records the in-place field -=
                // local sequence ldflda, dup, ldind.r4, ldloc, sub, stind.r4.
                bool raw = false;
                bool half = false;
                for (int i = 1; i < list.Count; i++) {
                    if (list[i].opcode == OpCodes.Stfld && object.Equals(list[i].operand, field)
                        && list[i - 1].opcode == OpCodes.Ldc_R4 && (float)list[i - 1].operand == offset.Start) {
                        raw = true;
                    }
                }
                // The bound keeps all six instructions of the sequence inside the list.
                for (int i = 0; i + 5 < list.Count; i++) {
                    if (list[i].opcode == OpCodes.Ldflda && object.Equals(list[i].operand, field)
                        && list[i + 1].opcode == OpCodes.Dup && list[i + 2].opcode == OpCodes.Ldind_R4
                        && list[i + 3].IsLdloc() && list[i + 4].opcode == OpCodes.Sub
                        && list[i + 5].opcode == OpCodes.Stind_R4) {
                        half = true;
                    }
                }
                if (raw && half) { n++; }
            }
            return n;
        }

        // Cursor states answer about the real window.
        static IEnumerable<CodeInstruction> SurfaceBounds(IEnumerable<CodeInstruction> code) {
            // Replaces the whole body: argument 1 goes to UiScaleFix.InScreen, and its result is
            // returned.
            return new[] {
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Call, Fix(typeof(UiScaleFix), "InScreen")),
                new CodeInstruction(OpCodes.Ret)
            };
        }

        static IEnumerable<CodeInstruction> ZoomLimits(IEnumerable<CodeInstruction> code) {
            var list = code.ToList();
            int n = 0;
            for (int i = 0; i + 1 < list.Count; i++) {
                if (list[i].opcode != OpCodes.Ldc_R4) { continue; }
                // A float literal counts only when it is pushed directly before c5m.ud or c5m.uf.
                // It is replaced by a parameterless hook call that pushes the limit instead.
                bool lower = Calls(list[i + 1], typeof(c5m), "ud", -1);
                bool upper = Calls(list[i + 1], typeof(c5m), "uf", -1);
                if (!lower && !upper) { continue; }
                list[i].opcode = OpCodes.Call;
                list[i].operand = Fix(typeof(UnderrailDisplayModes), lower ? "MinZoom" : "MaxZoom");
                n++;
            }
            // Lower and upper sites are counted together, so two ud sites and one uf site satisfy
            // the count of 3.
            Expect("zoom limits", n, 3);
            return list;
        }

        static IEnumerable<CodeInstruction> ZoomLabel(IEnumerable<CodeInstruction> code) {
            var list = new List<CodeInstruction>();
            int n = 0;
            foreach (var i in code) {
                list.Add(i);
                var m = i.operand as MethodBase;
                // Matches any instruction whose operand is a method named aq8, whatever its
                // declaring type. ShownZoom receives that call's result and replaces it.
                if (m != null && m.Name == "aq8") {
                    list.Add(new CodeInstruction(OpCodes.Call, Fix(typeof(UnderrailDisplayModes), "ShownZoom")));
                    n++;
                }
            }
            Expect("zoom label", n, 1);
            return list;
        }

        static IEnumerable<CodeInstruction> ZoomWheel(IEnumerable<CodeInstruction> code) {
            var list = new List<CodeInstruction>();
            int n = 0;
            foreach (var i in code) {
                // ZoomStep is inserted before the c5m.uo call, so it transforms the last value
                // pushed as uo's argument.
                if (Calls(i, typeof(c5m), "uo", -1)) {
                    list.Add(new CodeInstruction(OpCodes.Call, Fix(typeof(UnderrailDisplayModes), "ZoomStep")));
                    n++;
                }
                list.Add(i);
            }
            Expect("zoom wheel step", n, 1);
            return list;
        }

        static IEnumerable<CodeInstruction> ZoomButton(IEnumerable<CodeInstruction> code) {
            var list = code.ToList();
            int n = 0;
            for (int i = 1; i + 1 < list.Count; i++) {
                var m = list[i - 1].operand as MethodBase;
                // Matches the literal 0.25 loaded right after an aq8 call and followed by add or
                // sub. ZoomStep is inserted after the literal, so the add or sub uses its result.
                if (list[i].opcode == OpCodes.Ldc_R4 && (float)list[i].operand == 0.25f && m != null && m.Name == "aq8"
                    && (list[i + 1].opcode == OpCodes.Add || list[i + 1].opcode == OpCodes.Sub)) {
                    list.Insert(i + 1, new CodeInstruction(OpCodes.Call, Fix(typeof(UnderrailDisplayModes), "ZoomStep")));
                    n++;
                    // Skips the inserted call so the loop resumes at the add or sub.
                    i++;
                }
            }
            Expect("zoom button step", n, 1);
            return list;
        }

        static int Mice(List<CodeInstruction> list) {
            int n = 0;
            foreach (var i in list) {
                // Only the parameterless Mouse.GetState() counts; GetMouse must return what the
                // original call did.
                if (Calls(i, typeof(Mouse), "GetState", 0)) {
                    i.opcode = OpCodes.Call;
                    i.operand = Fix(typeof(UiScaleFix), "GetMouse");
                    n++;
                }
            }
            return n;
        }

        static IEnumerable<CodeInstruction> MouseOne(IEnumerable<CodeInstruction> code) {
            var list = code.ToList();
            Expect("Mouse.GetState calls", Mice(list), 1);
            return list;
        }

        static int Scissors(List<CodeInstruction> list) {
            int n = 0;
            foreach (var i in list) {
                // The device is on the stack for both accessors, so the static hooks take it as
                // their first argument. Reads and writes are counted together.
                bool getter = Calls(i, typeof(GraphicsDevice), "get_ScissorRectangle", -1);
                bool setter = Calls(i, typeof(GraphicsDevice), "set_ScissorRectangle", -1);
                if (!getter && !setter) { continue; }
                i.opcode = OpCodes.Call;
                i.operand = Fix(typeof(UiScaleFix), getter ? "GetScissor" : "SetScissor");
                n++;
            }
            return n;
        }

        static IEnumerable<CodeInstruction> ScissorThree(IEnumerable<CodeInstruction> code) {
            var list = code.ToList();
            Expect("scissor rectangle reads/writes", Scissors(list), 3);
            return list;
        }

        static IEnumerable<CodeInstruction> ScissorTwo(IEnumerable<CodeInstruction> code) {
            var list = code.ToList();
            Expect("scissor rectangle reads/writes", Scissors(list), 2);
            return list;
        }

        static IEnumerable<CodeInstruction> DrawSizes(IEnumerable<CodeInstruction> code) {
            var list = new List<CodeInstruction>();
            int sizes = 0;
            foreach (var i in code) {
                list.Add(i);
                var m = i.operand as MethodBase;
                // Matched by name only. The virtual-size hook is inserted after each read, so it
                // takes the back-buffer value and replaces it.
                if (m != null && (m.Name == "get_PreferredBackBufferWidth" || m.Name == "get_PreferredBackBufferHeight")) {
                    list.Add(new CodeInstruction(OpCodes.Call, Fix(typeof(UiScaleFix), m.Name.EndsWith("Width") ? "VirtualWidth" : "VirtualHeight")));
                    sizes++;
                }
            }
            Expect("loading screen size reads", sizes, 2);
            // The list already holds the inserted size hooks, which do not call Mouse.GetState, so
            // the count of 2 refers to the original calls.
            Expect("Mouse.GetState calls in tb.Draw", Mice(list), 2);
            return list;
        }

        // ---------- cursor warps ----------

        static void CursorWarp(ref Point __0) { __0 = UiScaleFix.ToScreen(__0); }

        static IEnumerable<CodeInstruction> WorldSizing(IEnumerable<CodeInstruction> code) {
            var list = code.ToList();
            int n = 0;
            for (int i = 1; i < list.Count; i++) {
                var field = list[i - 1].operand as FieldInfo;
                // Only an a2x.c call whose receiver was just loaded from a field of type mv
                // becomes FullScreen.
                if (Calls(list[i], typeof(a2x), "c", -1) && list[i - 1].opcode == OpCodes.Ldfld && field != null && field.FieldType == typeof(mv)) {
                    list[i].opcode = OpCodes.Call;
                    list[i].operand = Fix(typeof(UiScaleFix), "FullScreen");
                    n++;
                }
            }
            Expect("world view sizing", n, 1);
            return list;
        }

        static IEnumerable<CodeInstruction> WorldShake(IEnumerable<CodeInstruction> code) {
            // The accessor names are read from the Location property rather than assumed. If euz
            // has no such property, location is null, and the resulting exception aborts the
            // group.
            var location = typeof(euz).GetProperty("Location");
            string set = location.GetSetMethod(true).Name;
            string get = location.GetGetMethod(true).Name;
            var list = code.ToList();
            int moves = 0, checks = 0;
            foreach (var i in list) {
                if (Calls(i, typeof(euz), set, 1)) {
                    i.opcode = OpCodes.Call;
                    i.operand = Fix(typeof(UiScaleFix), "WorldLocation");
                    moves++;
                } else if (Calls(i, typeof(euz), get, 0)) {
                    i.opcode = OpCodes.Call;
                    i.operand = Fix(typeof(UiScaleFix), "WorldLocationGet");
                    checks++;
                }
            }
            // Two one-argument setter calls and one getter call must be found; any other mix
            // aborts the group.
            Expect("world view shake moves", moves, 2);
            Expect("world view shake check", checks, 1);
            return list;
        }

        static IEnumerable<CodeInstruction> FloorPosition(IEnumerable<CodeInstruction> code) {
            var list = code.ToList();
            int n = 0;
            foreach (var i in list) {
                var m = i.operand as MethodInfo;
                // Matches any parameterless method named at, whatever its declaring type.
                if (m != null && (i.opcode == OpCodes.Call || i.opcode == OpCodes.Callvirt)
                    && m.Name == "at" && m.GetParameters().Length == 0) {
                    i.opcode = OpCodes.Call;
                    i.operand = Fix(typeof(UiScaleFix), "FloorOrigin");
                    n++;
                }
            }
            Expect("floor position at() reads", n, 1);
            return list;
        }

        static void Dim(ref Rectangle __2) { __2 = UiScaleFix.DimRect(__2); }

        static void BackgroundStart(ref esj __0) { __0 = UiScaleFix.BackgroundSize(__0); }

        static void BackgroundEnd(ref bg1 __result) { __result = UiScaleFix.BackgroundPlace(__result); }

        static IEnumerable<CodeInstruction> BackgroundRectangle(IEnumerable<CodeInstruction> code) {
            var list = code.ToList();
            // Finds the first four-argument Rectangle constructor, whether it is a newobj or an
            // in-place call.
            int date = list.FindIndex(i => {
                var c = i.operand as ConstructorInfo;
                return c != null && c.DeclaringType == typeof(Rectangle) && c.GetParameters().Length == 4;
            });
            if (date < 0) { throw new InvalidOperationException("background draw rectangle not found"); }
            int rect = date;
            // Walks back to the nearest address load of a Rectangle local, the local the
            // constructor initialises in place.
            while (rect >= 0 && !((list[rect].opcode == OpCodes.Ldloca || list[rect].opcode == OpCodes.Ldloca_S) && IsRectangleLocal(list[rect].operand))) { rect--; }
            if (rect < 0) { throw new InvalidOperationException("background draw rectangle not found"); }
            // After construction, BackgroundDraw receives a reference to that same local and
            // argument 0, so it can adjust the rectangle before it is used.
            list.InsertRange(date + 1, new[] {
                new CodeInstruction(list[rect].opcode, list[rect].operand),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, Fix(typeof(UiScaleFix), "BackgroundDraw"))
            });
            return list;
        }

        static bool IsRectangleLocal(object operand) {
            // Harmony's instruction operands for locals are LocalBuilder objects, so a local is
            // recognised by its declared type.
            var local = operand as LocalBuilder;
            return local != null && local.LocalType == typeof(Rectangle);
        }

        // Routes tb.Draw's screenshot through SaveScreenshot: its size limit, its render target and
        // the stored texture.
        static IEnumerable<CodeInstruction> ScreenshotDraw(IEnumerable<CodeInstruction> code) {
            var texture = TbType.GetField("x", Any);
            if (texture == null || texture.FieldType != typeof(Texture2D)) { throw new MissingFieldException("tb.x (Texture2D)"); }
            var list = new List<CodeInstruction>();
            int limits = 0, targets = 0, stores = 0;
            foreach (var i in code) {
                // Taken is inserted before the store, so it takes the texture about to be stored
                // in tb.x and returns the one actually kept.
                if (i.opcode == OpCodes.Stfld && object.Equals(i.operand, texture)) { list.Add(new CodeInstruction(OpCodes.Call, Fix(typeof(SaveScreenshot), "Taken"))); stores++; }
                var ctor = i.operand as ConstructorInfo;
                // The eight-argument RenderTarget2D constructor becomes SaveScreenshot.Target,
                // which takes the same eight arguments and returns the target to use.
                if (i.opcode == OpCodes.Newobj && ctor != null && ctor.DeclaringType == typeof(RenderTarget2D) && ctor.GetParameters().Length == 8) {
                    i.opcode = OpCodes.Call;
                    i.operand = Fix(typeof(SaveScreenshot), "Target");
                    targets++;
                }
                list.Add(i);
                // 2048 lies outside the signed-byte range of ldc.i4.s, so only the full ldc.i4
                // form is checked. Limit is inserted after each such constant and replaces it.
                if (i.opcode == OpCodes.Ldc_I4 && i.operand is int && (int)i.operand == 2048) {
                    list.Add(new CodeInstruction(OpCodes.Call, Fix(typeof(SaveScreenshot), "Limit")));
                    limits++;
                }
            }
            Expect("screenshot size limits", limits, 2);
            Expect("screenshot targets", targets, 1);
            Expect("screenshot stores", stores, 1);
            return list;
        }
    }
}
