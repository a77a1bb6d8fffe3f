/*
 * Decides whether a mod DLL can load against this UnderRailWorks and this game, and returns at
 * most one error plus any warnings. Scan reads the module with Mono.Cecil and resolves every
 * UnderRailWorks type and member the mod references. Unresolvable or non-public ones collect in a
 * missing set, while obsolete and internal ones collect in warning sets. Inherited then checks the
 * mod's own classes against their UnderRailWorks bases and interfaces. StableNames and ModCompat
 * screen game code named by string and foreign libraries, and the collected sets become the error
 * and warning messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;

namespace UnderRailWorks.Internal
{
    // Screens a mod's DLL against this UnderRailWorks and this game version.
    internal static class ModCheck
    {
        /// <summary>
        /// Assembly names used to recognise which references point into UnderRailWorks (FromWorks)
        /// and into the game (Scan).
        /// </summary>
        private static readonly string WorksName = typeof(ModCheck).Assembly.GetName().Name;
        private static readonly string GameName  = typeof(cnk).Assembly.GetName().Name;

        internal static double Time;
        internal static int Count;

        /// <summary>
        /// Error stays null when the mod may load; Warnings never block loading.
        /// </summary>
        internal sealed class Result
        {
            /// <summary>
            /// Only one message is kept: later checks in Scan overwrite earlier ones, so missing
            /// UnderRailWorks parts win over unsupported libraries, which win over lost stable
            /// names.
            /// </summary>
            public string Error;
            public List<string> Warnings = new List<string>();
        }

        // The game code a mod names by stable name (GameCode.Type/Field/Method with literal strings): a type name, or a type and member name joined by a line break.
        private static List<string> StableNames(ModuleDefinition module)
        {
            // Ordinal sorting makes the list order stable and drops names the mod passes more than
            // once.
            SortedSet<string> names = new SortedSet<string>(StringComparer.Ordinal);

            foreach (TypeDefinition t in module.GetTypes())
                foreach (MethodDefinition m in t.Methods)
                    if (m.HasBody)
                    {
                        Collection<Instruction> code = m.Body.Instructions;
                        for (int i = 0; i < code.Count; i++)
                        {
                            // Every instruction is examined, but only calls whose declaring type
                            // is UnderRailWorks.GameCode from the Works assembly itself are
                            // counted.
                            MethodReference call = code[i].Operand as MethodReference;
                            if (call == null || call.DeclaringType.FullName != "UnderRailWorks.GameCode" || !FromWorks(call.DeclaringType)) continue;

                            // An argument counts only if the instruction right before its slot
                            // loads a string literal. For ldstr "Foo"; ldstr "Bar"; call Field,
                            // the type is at i-2 and the member at i-1. Arguments built at run
                            // time are skipped, and the k >= 0 guard covers calls near the start
                            // of a method.
                            Func<int, string> lit = k => k >= 0 && code[k].OpCode == OpCodes.Ldstr ? (string)code[k].Operand : null;
                            if (call.Name == "Type" && call.Parameters.Count == 1)
                            {
                                string n = lit(i - 1);
                                if (n != null) names.Add(n);
                            }
                            else if ((call.Name == "Field" || call.Name == "Method") && call.Parameters.Count == 2)
                            {
                                string type = lit(i - 2), member = lit(i - 1);
                                // A line break joins type and member, so "Foo" and "Bar" become
                                // "Foo\nBar"; Scan splits on it again.
                                if (type != null && member != null) names.Add(type + "\n" + member);
                            }
                        }
                    }

            // Returned in sorted order.
            return names.ToList();
        }

        internal static Result Scan(ModInfo mod, string dll)
        {
            Result result = new Result();
            // Created outside the try so the finally below always disposes it, even when reading
            // fails.
            ModResolver resolver = new ModResolver(mod.Folder);
            try
            {
                // Deferred reading loads method bodies only when touched; the resolver looks for
                // dependencies in the mod's folder.
                using (ModuleDefinition module = ModuleDefinition.ReadModule(dll, new ReaderParameters {AssemblyResolver = resolver, ReadingMode = ReadingMode.Deferred}))
                {
                    SortedSet<string> missing = new SortedSet<string>(StringComparer.Ordinal);   // UnderRailWorks code the mod needs and this version doesn't have
                    SortedSet<string> internalUse = new SortedSet<string>(StringComparer.Ordinal); // UnderRailWorks internals it touches
                    SortedSet<string> obsolete = new SortedSet<string>(StringComparer.Ordinal);   // retired API it still uses

                    // Case-insensitive, so a reference spelled with other casing still counts as
                    // using the game's code.
                    bool usesGameCode = module.AssemblyReferences.Any(a => a.Name.Equals(GameName, StringComparison.OrdinalIgnoreCase));

                    foreach (TypeReference t in module.GetTypeReferences())
                    {
                        if (!FromWorks(t)) continue;
                        if (Internal(t)) internalUse.Add(t.FullName);

                        TypeDefinition def = null;
                        // Resolve can throw when an assembly can't be found; that case falls
                        // through as null and is reported as missing.
                        try { def = t.Resolve(); } catch (Exception) { }
                        // Cecil writes nested types as Outer/Inner; the slash becomes a dot for
                        // display. A type that resolves but isn't public or protected all the way
                        // out counts as missing too.
                        if (def == null || !Reachable(def)) missing.Add(t.FullName.Replace("/", "."));
                        else if (IsObsolete(def)) obsolete.Add(def.FullName.Replace("/", "."));
                    }

                    foreach (MemberReference m in module.GetMemberReferences())
                    {
                        TypeReference owner = m.DeclaringType;
                        // Members of the mod's own types or of other libraries are ignored here.
                        if (owner == null || !FromWorks(owner)) continue;
                        if (Internal(owner)) internalUse.Add(owner.FullName);

                        IMemberDefinition def = null;
                        try { def = m.Resolve(); } catch (Exception) { }
                        // Missing members are shown with their parameter list via Describe;
                        // obsolete ones only by plain name.
                        if (def == null || !Reachable(def)) missing.Add(Describe(m));
                        else if (IsObsolete(def) || AccessorObsolete(def as MethodDefinition)) obsolete.Add(Plain(def));
                    }

                    // The mod's classes that derive from or implement UnderRailWorks types.
                    foreach (TypeDefinition t in module.GetTypes()) Inherited(t, missing);

                    // Game code named by stable name (GameCode): each name must exist in this game version.
                    List<string> stable = StableNames(module);
                    // The check runs only when the mod names game code by literal string.
                    if (stable.Count > 0)
                    {
                        // Each name is split at its line break. "Foo\nBar" gives d = 3, key
                        // "Foo.Bar" and GameCode.Has("Foo", "Bar"); a name with no break asks
                        // Has(name, null). A null answer triggers the no-name-map warning below.
                        List<KeyValuePair<string, bool?>> named = stable.Select(n => { int d = n.IndexOf('\n'); return new KeyValuePair<string, bool?>(n.Replace('\n', '.'), d < 0 ? GameCode.Has(n, null) : GameCode.Has(n.Substring(0, d), n.Substring(d + 1))); }).ToList();
                        if (named.Any(k => !k.Value.HasValue)) result.Warnings.Add("uses the game's code by stable name, and this game version has no name map yet: those parts may not work until Works has one");

                        // Only a definite false counts as lost; unknown (null) answers produce
                        // just the warning.
                        List<string> lost = named.Where(k => k.Value == false).Select(k => k.Key).ToList();
                        // At most five names are listed, with "..." when there are more.
                        if (lost.Count > 0 && missing.Count == 0) result.Error = "needs game code this game version doesn't have (stable names: " + string.Join(", ", lost.Take(5).ToArray()) + (lost.Count > 5 ? "..." : string.Empty) + "): the mod needs an update";
                    }

                    List<string> alien = ModCompat.Unsupported(module);
                    // The wording depends on the names: any BepInEx name picks the first message,
                    // otherwise only 0Harmony names pick the second, otherwise the third.
                    if (alien.Count > 0 && missing.Count == 0) result.Error = "uses parts of " + (alien.Any(n => n.StartsWith("BepInEx")) ? "BepInEx that Works' BepInEx support doesn't have yet" : alien.All(n => n.StartsWith("0Harmony")) ? "Harmony (HarmonyX) that Works' Harmony doesn't have yet" : "libraries of BepInEx that Works doesn't provide (HarmonyX's MonoMod...)") + ": " + string.Join(", ", alien.Take(5).ToArray()) + (alien.Count > 5 ? " and " + (alien.Count - 5) + " more" : string.Empty);
                    if (missing.Count > 0) result.Error = "uses parts of UnderRailWorks this version doesn't have (this is UnderRailWorks 0.0.1; the mod needs an update, or another Works): " + string.Join(", ", missing.Take(5).ToArray()) + (missing.Count > 5 ? " and " + (missing.Count - 5) + " more" : string.Empty);
                    if (obsolete.Count > 0) result.Warnings.Add("uses retired API (still works; removed in a later Works release): " + string.Join(", ", obsolete.Take(3).ToArray()) + (obsolete.Count > 3 ? "..." : string.Empty));
                    if (internalUse.Count > 0) result.Warnings.Add("uses UnderRailWorks internals (may break with any Works update): " + string.Join(", ", internalUse.Take(3).ToArray()) + (internalUse.Count > 3 ? "..." : string.Empty));
                    // Using the game's code directly takes the place of the Harmony warning, so a
                    // mod gets at most one of the two.
                    if (usesGameCode) result.Warnings.Add("uses the game's own code directly (may break with a game update)");
                    else if (module.AssemblyReferences.Any(a => a.Name == "0Harmony")) result.Warnings.Add("patches code with Harmony (may break with a game update)");
                }
            }
            catch (BadImageFormatException) { }
            finally { resolver.Dispose(); }
            return result;
        }

        /// <summary>
        /// Object's overridable methods, exempted in Inherited when a base class can't be resolved
        /// and so Object never enters the chain.
        /// </summary>
        private static readonly HashSet<string> ObjectVirtuals = new HashSet<string> {"ToString", "Equals", "GetHashCode", "Finalize"};

        // The plain name of a member (accessors lose their get_/set_/add_/remove_).
        private static string Plain(IMemberDefinition def)
        {
            // For example, get_Value becomes Value.
            return def.DeclaringType.FullName.Replace("/", ".") + "." + def.Name.Replace("get_", string.Empty).Replace("set_", string.Empty).Replace("add_", string.Empty).Replace("remove_", string.Empty);
        }

        // Retired API is only noted, never an error: it still works.
        private static bool IsObsolete(ICustomAttributeProvider p)
        {
            return p != null && p.HasCustomAttributes && p.CustomAttributes.Any(a => a.AttributeType.FullName == "System.ObsoleteAttribute");
        }

        // Code calls an accessor, while the Obsolete mark sits on its property or event.
        private static bool AccessorObsolete(MethodDefinition m)
        {
            // Ordinary methods carry their own Obsolete mark, which IsObsolete already checks.
            if (m == null || !(m.IsGetter || m.IsSetter || m.IsAddOn || m.IsRemoveOn)) return false;

            TypeDefinition t = m.DeclaringType;
            return t.Properties.Any(p => (p.GetMethod == m || p.SetMethod == m) && IsObsolete(p)) || t.Events.Any(e => (e.AddMethod == m || e.RemoveMethod == m) && IsObsolete(e));
        }

        // Checks a mod's class against the UnderRailWorks base classes and interfaces it derives from or implements.
        private static void Inherited(TypeDefinition t, SortedSet<string> missing)
        {
            if (t.IsInterface) return; // An interface adds nothing a class has to implement.

            // The base class chain and the UnderRailWorks interfaces.
            List<TypeDefinition> chain = new List<TypeDefinition>();
            List<TypeReference> refs = new List<TypeReference>(); // How each class in the chain is named by the class below it.
            TypeReference baseRef = t.BaseType;
            bool gameCode = false;
            bool complete = true;
            while (baseRef != null)
            {
                TypeDefinition baseDef = null;
                try { baseDef = baseRef.Resolve(); } catch (Exception) { } // A base class that can't be resolved ends the chain.
                if (baseDef == null) { complete = false; break; }
                // Set once any class in the chain comes from UnderRailWorks, even above classes of
                // other assemblies.
                if (FromWorks(baseRef)) gameCode = true;
                chain.Add(baseDef);
                refs.Add(baseRef);
                baseRef = baseDef.BaseType;
            }

            List<TypeDefinition> interfaces = new List<TypeDefinition>();
            // Only interfaces from UnderRailWorks are checked; the rest can't be affected by a
            // Works version.
            foreach (TypeReference itf in t.Interfaces.Select(x => x.InterfaceType).Where(FromWorks))
            {
                TypeDefinition itfDef = null;
                try { itfDef = itf.Resolve(); } catch (Exception) { }
                if (itfDef != null) interfaces.Add(itfDef); // An interface Works doesn't have is already reported where it is named.
            }
            if (!gameCode && interfaces.Count == 0) return; // Derives from and implements nothing of UnderRailWorks.

            // Signatures match by name and by full parameter type names in order, with the base
            // classes' type parameters bound to their arguments; return types are not compared.
            Func<MethodDefinition, int> lv = x => chain.IndexOf(x.DeclaringType);
            Func<MethodDefinition, MethodDefinition, bool> same = (a, c) => { bool bind = (a.DeclaringType == t || lv(a) >= 0) && (c.DeclaringType == t || lv(c) >= 0); return a.Name == c.Name && a.Parameters.Count == c.Parameters.Count && a.Parameters.Select(p => bind ? Bound(p.ParameterType, refs, lv(a)) : p.ParameterType.FullName).SequenceEqual(c.Parameters.Select(p => bind ? Bound(p.ParameterType, refs, lv(c)) : p.ParameterType.FullName)); };

            // An override of a method the base classes no longer have.
            List<MethodDefinition> own = t.Methods.ToList();
            // New slots and explicit overrides aren't overrides of a base method and are skipped.
            // With an incomplete chain, an override of ToString would find no base, so Object's
            // virtuals are exempt.
            if (gameCode) foreach (MethodDefinition m in own.Where(m => m.IsVirtual && !m.IsNewSlot && !m.HasOverrides && (complete || !ObjectVirtuals.Contains(m.Name))))
                if (!chain.Any(d => d.Methods.Any(x => x.IsVirtual && same(x, m))))
                    missing.Add(t.FullName.Replace("/", ".") + "." + m.Name + " overrides " + chain[0].FullName.Replace("/", ".") + "." + m.Name + ", which is gone");

            // Every abstract method up the chain and of each interface must be implemented.
            if (gameCode && !t.IsAbstract) for (int i = 0; i < chain.Count; i++) foreach (MethodDefinition a in chain[i].Methods.Where(x => x.IsAbstract))
            {
                // An abstract method of chain[i] counts as implemented by the class itself or by a
                // class nearer to it. For t : B : A with abstract A.Foo, i = 1 checks t and B.
                bool counted = own.Any(m => m.IsVirtual && !m.IsAbstract && same(m, a)) || chain.Take(i).Any(d => d.Methods.Any(m => m.IsVirtual && !m.IsAbstract && same(m, a)));
                if (!counted) missing.Add(chain[i].FullName.Replace("/", ".") + "." + a.Name + " (abstract: " + t.Name + " must implement it)");
            }
            foreach (TypeDefinition itf in interfaces) foreach (MethodDefinition a in itf.Methods.Where(x => x.IsAbstract))
                if (!own.Any(m => same(m, a) || m.Overrides.Any(o => o.Name == a.Name && o.DeclaringType.FullName == itf.FullName)) && !chain.Any(d => d.Methods.Any(m => same(m, a))))
                    missing.Add(itf.FullName.Replace("/", ".") + "." + a.Name + " (" + t.Name + " must implement it)");
        }

        // A parameter type's full name with the type parameters of chain class level bound to the arguments given below it.
        private static string Bound(TypeReference type, List<TypeReference> refs, int level)
        {
            GenericParameter g = type as GenericParameter;
            GenericInstanceType bound = level >= 0 ? refs[level] as GenericInstanceType : null;
            if (g != null && g.Type == GenericParameterType.Type && bound != null && g.Position < bound.GenericArguments.Count) return Bound(bound.GenericArguments[g.Position], refs, level - 1);
            GenericInstanceType gi = type as GenericInstanceType;
            if (gi != null) return gi.ElementType.FullName + "<" + string.Join(",", gi.GenericArguments.Select(x => Bound(x, refs, level)).ToArray()) + ">";
            TypeSpecification s = type as TypeSpecification;
            if (s != null && type.FullName.StartsWith(s.ElementType.FullName)) return Bound(s.ElementType, refs, level) + type.FullName.Substring(s.ElementType.FullName.Length);
            return type.FullName;
        }

        // Only what is public or protected, in public or protected types all the way out, can be used by a mod.
        private static bool Reachable(TypeDefinition t)
        {
            // A public type nested in an internal type is unreachable, so every enclosing type is
            // checked outward.
            for (; t != null; t = t.DeclaringType)
                if (!(t.IsPublic || t.IsNestedPublic || t.IsNestedFamily || t.IsNestedFamilyOrAssembly)) return false;
            return true;
        }

        private static bool Reachable(IMemberDefinition d)
        {
            // IsFamilyOrAssembly is protected internal, which a derived mod class can still use.
            if (d is MethodDefinition) { MethodDefinition m = (MethodDefinition)d; return (m.IsPublic || m.IsFamily || m.IsFamilyOrAssembly) && Reachable(m.DeclaringType); }
            if (d is FieldDefinition) { FieldDefinition f = (FieldDefinition)d; return (f.IsPublic || f.IsFamily || f.IsFamilyOrAssembly) && Reachable(f.DeclaringType); }
            // Other member kinds, such as properties and events, are judged only by their
            // declaring type.
            return Reachable(d.DeclaringType);
        }

        // Whether a type (or its outermost declaring type) comes from the UnderRailWorks assembly.
        private static bool FromWorks(TypeReference t)
        {
            while (t.DeclaringType != null) t = t.DeclaringType;
            // Types defined in the mod's own module have a module scope rather than an assembly
            // reference, so they are never taken as UnderRailWorks.
            AssemblyNameReference scope = t.Scope as AssemblyNameReference;
            return scope != null && scope.Name == WorksName;
        }

        // Types in UnderRailWorks.Internal or in the global namespace are UnderRailWorks internals.
        private static bool Internal(TypeReference t)
        {
            while (t.DeclaringType != null) t = t.DeclaringType;
            // Only called for types already known to come from UnderRailWorks; a nested type is
            // judged by its outermost type's namespace.
            return t.Namespace.StartsWith("UnderRailWorks.Internal") || t.Namespace.Length == 0;
        }

        private static string Describe(MemberReference m)
        {
            string owner = m.DeclaringType.FullName.Replace("/", ".");
            MethodReference method = m as MethodReference;
            if (method == null) return owner + "." + m.Name;
            // Constructors read as "new": for example UnderRailWorks.Foo.new(Int32, List).
            return owner + "." + (m.Name == ".ctor" ? "new" : m.Name) + "(" + string.Join(", ", method.Parameters.Select(p => Short(p.ParameterType)).ToArray()) + ")";
        }

        private static string Short(TypeReference t)
        {
            string name = t.Name;
            int tick = name.IndexOf('`');
            // Removes generic arity: List`1 becomes List. A name starting with the backtick is
            // kept whole.
            return tick > 0 ? name.Substring(0, tick) : name;
        }
    }
}
