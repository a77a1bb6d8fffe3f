using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace UnderRailWorks.Internal
{
    // Adapts a mod's .dll to Works as it's loaded off the disk, only when it's needed.
    // HarmonyX and launcher calls are redirected to Works's own versions of them, the
    // 32-bit-only flag is cleared, and methods that use runtime types or members that
    // can't be found are given bodies that skip them or refuse to run, so the rest of
    // the mod still loads. What was changed is logged and recorded on the mod.
    internal static class ModCompat
    {
        // What the .dll becomes, and the adjusted symbol file to go with it, when it has to.
        internal sealed class Adapted
        {
            /// <summary>
            /// The rewritten library, as it is written by Module.Write.
            /// </summary>
            public byte[] Dll;
            /// <summary>
            /// Null when no symbol file was read or nothing was written to it.
            /// </summary>
            public byte[] Pdb;
        }

        // The libraries that belong to the runtime rather than to the game or a mod.
        private static bool Framework(string name)
        {
            // Used to pick out which references count as runtime ones in Unresolved and
            // UnresolvedMember. Names starting with "Microsoft.Xna." are excluded even though they
            // start with "Microsoft.".
            return name == "mscorlib" || name == "netstandard" || name == "System"
                || name.StartsWith("System.", StringComparison.Ordinal) || name == "WindowsBase"
                || (name.StartsWith("Microsoft.", StringComparison.Ordinal) && !name.StartsWith("Microsoft.Xna.", StringComparison.Ordinal));
        }

        // The libraries whose missing members are reported: Harmony, BepInEx, and those
        // that aren't found in the mod folders.
        internal static bool Checked(string scope)
        {
            // Only the BepInEx prefix ignores case. Every other name is matched exactly or left to
            // ModResolver.NotFromFolders.
            return scope == "0Harmony" || scope.StartsWith("BepInEx", StringComparison.OrdinalIgnoreCase)
                || ModResolver.NotFromFolders(scope);
        }

        // Whether t is the named type from Harmony's own library.
        private static bool InHarmony(TypeReference t, string name)
        {
            // The scope must be an assembly reference named "0Harmony". A type defined in the mod
            // itself, or in a module scope, never matches.
            AssemblyNameReference a = t?.Scope as AssemblyNameReference;
            return a != null && a.Name == "0Harmony" && t.FullName == name;
        }

        // The name of the ModCompatCalls method that stands in for a HarmonyX call, or
        // null when the call is left as it is.
        private static string HarmonyX(MethodReference m)
        {
            // A reference with no declaring type can't be matched to any Harmony type.
            TypeReference t = m.DeclaringType;
            if (t == null)
            {
                return null;
            }
            int n = m.Parameters.Count;
            // Gives the full name of parameter i, so overloads can be told apart by type.
            Func<int, string> pt = i => m.Parameters[i].ParameterType.FullName;
            if (InHarmony(t, "HarmonyLib.Harmony"))
            {
                if (m.HasThis)
                {
                    if (m.Name == "Patch" && n == 6)
                    {
                        return "HarmonyPatch";
                    }
                    if (m.Name == "PatchAll" && n == 1 && pt(0) == "System.Type")
                    {
                        return "HarmonyPatchAll";
                    }
                    if (m.Name == "UnpatchSelf" && n == 0)
                    {
                        return "HarmonyUnpatchSelf";
                    }
                    return null;
                }
                if (m.Name == "CreateAndPatchAll" && n == 2 && pt(1) == "System.String")
                {
                    return pt(0) == "System.Type" ? "HarmonyCreateAndPatchAll"
                        : pt(0) == "System.Reflection.Assembly" ? "HarmonyCreateAndPatchAllAssembly"
                        : null;
                }
                if (m.Name == "UnpatchID" && n == 1 && pt(0) == "System.String")
                {
                    return "HarmonyUnpatchID";
                }
                return null;
            }
            // Only instance calls on CodeMatcher are considered. Static CodeMatcher members always
            // return null here.
            if (InHarmony(t, "HarmonyLib.CodeMatcher") && m.HasThis)
            {
                if ((m.Name == "MatchForward" || m.Name == "MatchBack") && n == 2
                    && pt(0) == "System.Boolean")
                {
                    return m.Name == "MatchForward" ? "MatcherMatchForward" : "MatcherMatchBack";
                }
                if (m.Name == "SearchBack" && n == 1)
                {
                    return "MatcherSearchBack";
                }
                return null;
            }
            // Only the static one-parameter EmitDelegate is redirected.
            if (InHarmony(t, "HarmonyLib.Transpilers") && !m.HasThis
                && m.Name == "EmitDelegate" && n == 1)
            {
                return "EmitDelegate";
            }
            return null;
        }

        // A call to Assembly.EntryPoint.
        private static bool IsEntryPoint(MethodReference m)
        {
            // Matched by the getter's name and declaring type, so an instance call and a static
            // lookup of the same name are treated alike.
            return m.Name == "get_EntryPoint" && m.DeclaringType != null
                && m.DeclaringType.FullName == "System.Reflection.Assembly";
        }

        // Which stand-in answers an Assembly.Location or Assembly.CodeBase call, or null
        // for any other call.
        private static string LocationCall(MethodReference m)
        {
            // Only parameterless instance getters on Assembly qualify, so a static member that
            // happens to share the name is never redirected.
            if (m.DeclaringType == null || m.DeclaringType.FullName != "System.Reflection.Assembly"
                || !m.HasThis || m.Parameters.Count != 0)
            {
                return null;
            }
            return m.Name == "get_Location" ? "Location"
                : m.Name == "get_CodeBase" ? "CodeBase" : null;
        }

        // A type from a runtime library that can't be resolved (element types and declaring
        // types are looked through).
        private static bool Unresolved(TypeReference t)
        {
            while (t is TypeSpecification) t = ((TypeSpecification)t).ElementType;
            // Arrays, pointers and generic instances are unwrapped to their element type first. A
            // generic parameter belongs to the mod, so it never counts as missing.
            if (t == null || t is GenericParameter)
            {
                return false;
            }
            // Nested types take their scope from their outermost declaring type, so the walk
            // climbs to it before checking the library name.
            TypeReference b = t;
            while (b.DeclaringType != null) b = b.DeclaringType;
            AssemblyNameReference s = b.Scope as AssemblyNameReference;
            // Types from the game, from mods or from module-local scopes are never reported here.
            if (s == null || !Framework(s.Name))
            {
                return false;
            }
            try
            {
                // Resolve returning null means the type isn't in the runtime libraries the
                // resolver finds. A resolve that throws is treated the same way.
                return t.Resolve() == null;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Whether a method or field reference into a runtime library can't be resolved, either
        /// directly or because its declaring type, return type or a parameter type is missing.
        /// </summary>
        private static bool UnresolvedMember(MemberReference m)
        {
            TypeReference d = m.DeclaringType;
            if (d == null)
            {
                return false;
            }
            // GetElementType strips generic instances and arrays, so the scope check looks at the
            // underlying runtime type.
            TypeReference e = d.GetElementType();
            while (e != null && e.DeclaringType != null)
            {
                e = e.DeclaringType;
            }
            AssemblyNameReference s = e == null ? null : e.Scope as AssemblyNameReference;
            if (s == null || !Framework(s.Name))
            {
                return false;
            }
            if (Unresolved(d))
            {
                return true;
            }
            // Array members such as Get, Set and Address are supplied by the runtime and have no
            // definition to resolve, so trying would report every array access as missing.
            if (d is ArrayType)
            {
                return false;
            }
            MethodReference meth = m as MethodReference;
            // The signature is checked before resolving, so a member whose return or parameter
            // type is missing counts even when Resolve would throw for another reason.
            if (meth != null && (Unresolved(meth.ReturnType)
                || meth.Parameters.Any(p => Unresolved(p.ParameterType))))
            {
                return true;
            }
            try
            {
                // Only methods and fields are resolved. Any other kind of member yields null and
                // so counts as missing.
                IMemberDefinition def = meth != null ? (IMemberDefinition)meth.Resolve()
                    : (m is FieldReference ? (IMemberDefinition)((FieldReference)m).Resolve() : null);
                return def == null;
            }
            catch
            {
                return true;
            }
        }

        // Whether t is one of badTypes or is built from one (a generic instantiation, a
        // function pointer, or another type specification's element type).
        private static bool Bad(TypeReference t, HashSet<string> badTypes, int depth = 0)
        {
            // Depth is capped at 32 so deeply nested or self-referring type specifications end the
            // recursion. Past that depth a type is taken as not bad.
            if (t == null || depth > 32 || t is GenericParameter)
            {
                return false;
            }
            // GenericInstanceType is tested before the general TypeSpecification case because it
            // is one too, and its arguments must also be looked at. For example, List<X> is bad
            // when X is in badTypes.
            if (t is GenericInstanceType)
            {
                return Bad(((GenericInstanceType)t).ElementType, badTypes, depth + 1)
                    || ((GenericInstanceType)t).GenericArguments.Any(x => Bad(x, badTypes, depth + 1));
            }
            if (t is FunctionPointerType)
            {
                return Bad(((FunctionPointerType)t).ReturnType, badTypes, depth + 1)
                    || ((FunctionPointerType)t).Parameters.Any(x => Bad(x.ParameterType, badTypes, depth + 1));
            }
            if (t is TypeSpecification)
            {
                return Bad(((TypeSpecification)t).ElementType, badTypes, depth + 1);
            }
            // Compared by FullName, the same key used to build badTypes in Rewrite.
            return badTypes.Contains(t.FullName);
        }

        // Whether a member is missing, belongs to a bad type, or is a generic method
        // instantiated over a bad type.
        private static bool BadMember(MemberReference m, HashSet<string> badTypes, HashSet<string> badMembers)
        {
            // For an instantiated generic method, the open method is checked and each type
            // argument too. M<X> is bad if M is missing or X is a bad type.
            GenericInstanceMethod g = m as GenericInstanceMethod;
            if (g != null)
            {
                return BadMember(g.ElementMethod, badTypes, badMembers)
                    || g.GenericArguments.Any(x => Bad(x, badTypes));
            }
            // badMembers holds FullNames built from UnresolvedMember. A member of a bad declaring
            // type counts even when its own FullName isn't in the set.
            return badMembers.Contains(m.FullName) || Bad(m.DeclaringType, badTypes);
        }

        // The MoveNext of a compiler-made async or iterator state machine.
        private static bool StateMachine(MethodDefinition m)
        {
            // A state machine's MoveNext always has no parameters, so anything else is ruled out
            // early.
            if (m.Name != "MoveNext" || m.HasParameters)
            {
                return false;
            }
            TypeDefinition ty = m.DeclaringType;
            // Compiler-generated type names start with "<", which no C# source name can. Besides
            // the name, the type must implement IAsyncStateMachine or the non-generic IEnumerator.
            return ty.Name.StartsWith("<", StringComparison.Ordinal)
                && ty.Interfaces.Any(i => i.InterfaceType.FullName == "System.Runtime.CompilerServices.IAsyncStateMachine"
                    || i.InterfaceType.FullName == "System.Collections.IEnumerator");
        }

        // Rewrites the mod dll at dll where it has to be: null when it can be loaded as it
        // is, otherwise the file to load in its place and its symbol file. What was left out
        // and what can't run is recorded on the mod and logged.
        internal static Adapted Rewrite(ModInfo mod, string dll, bool fromMemory)
        {
            // Measures the whole rewrite, reported in the final log line.
            Stopwatch timer = Stopwatch.StartNew();
            // The symbol file is looked for next to the library, with the same name.
            string pdb = Path.ChangeExtension(dll, ".pdb");
            bool symbols = false;
            try
            {
                using (FileStream fs = File.OpenRead(pdb))
                {
                    byte[] head = new byte[4];
                    // A portable PDB starts with the metadata signature "BSJB". A Windows PDB
                    // doesn't, so it is never read. A missing or unreadable file leaves symbols
                    // false through the empty catch.
                    symbols = fs.Read(head, 0, 4) == 4 && head[0] == 'B' && head[1] == 'S'
                        && head[2] == 'J' && head[3] == 'B';
                }
            }
            catch
            {
            }
            // The resolver looks in the mod's own folder and is disposed after the module that
            // uses it.
            using (ModResolver resolver = new ModResolver(Path.GetDirectoryName(dll)))
            using (ModuleDefinition module = Read(dll, resolver, ref symbols))
            {
                // Taken into a list once, because it is scanned several times below.
                List<MemberReference> refs = module.GetMemberReferences().ToList();
                bool usesHarmonyX = refs.OfType<MethodReference>().Any(m => HarmonyX(m) != null);
                // EntryPoint and Location calls are only considered when mod.Foreign is set.
                // Otherwise they are left as they are, both here and in the instruction loop.
                bool asksEntry = mod.Foreign != null && refs.OfType<MethodReference>().Any(IsEntryPoint);
                bool asksLocation = mod.Foreign != null && refs.OfType<MethodReference>()
                    .Any(m => LocationCall(m) != null);
                HashSet<string> badTypes = new HashSet<string>(module.GetTypeReferences().Where(Unresolved)
                    .Select(t => t.FullName));
                HashSet<string> badMembers = new HashSet<string>(refs.Where(UnresolvedMember)
                    .Select(m => m.FullName));
                // The flag is only cleared on IL-only images. A library holding native code keeps
                // its 32-bit requirement.
                bool bit32 = (module.Attributes & ModuleAttributes.Required32Bit) != 0 && (module.Attributes & ModuleAttributes.ILOnly) != 0;
                // Nothing calls for a change, so the file is loaded as is without writing
                // anything.
                if (!usesHarmonyX && !asksEntry && !bit32 && badTypes.Count == 0 && badMembers.Count == 0
                    && !asksLocation)
                {
                    return null;
                }
                if (bit32)
                {
                    // With both 32-bit flags cleared and the machine set to I386, the IL-only
                    // image is marked as AnyCPU and can load in a 64-bit process.
                    module.Attributes &= ~(ModuleAttributes.Required32Bit | ModuleAttributes.Preferred32Bit);
                    module.Architecture = TargetArchitecture.I386;
                }
                Dictionary<string, MethodReference> imports = new Dictionary<string, MethodReference>{ };
                MethodReference cantRun = null, skip = null, entryImport = null,
                    locImport = null, codeBaseImport = null;
                Func<string, MethodReference> imp = n => module.ImportReference(typeof(ModCompatCalls).GetMethod(n));
                // adapted counts HarmonyX and entry-point redirects. shimmed counts Location and
                // CodeBase redirects. Both are used to decide whether to write the module and to
                // build the log line.
                int adapted = 0, shimmed = 0;
                List<string> leftOut = new List<string>{ };
                List<string> cantRunNames = new List<string>{ };
                // GetTypes also yields nested types, including compiler-generated state machines,
                // so their bodies are walked too.
                foreach (TypeDefinition type in module.GetTypes())
                {
                    try
                    {
                        // A class whose base type, interfaces or fields use a missing type
                        // fails with a TypeLoadException as soon as it's used.
                        if (badTypes.Count > 0 && (Bad(type.BaseType, badTypes) || type.Interfaces.Any(i => Bad(i.InterfaceType, badTypes))
                            || type.Fields.Any(f => Bad(f.FieldType, badTypes))))
                        {
                            // Such types are only recorded. Their methods are still handled one by
                            // one below.
                            cantRunNames.Add(type.FullName + " (the class can't load)");
                        }
                    }
                    catch (Exception e) { Log.Warn("mods: " + mod.Id + ": " + type.FullName + " couldn't be checked: " + e.Message); }
                    // Abstract, extern and interface methods have no body and are skipped.
                    foreach (MethodDefinition m in type.Methods.Where(x => x.HasBody))
                    {
                        try
                        {
                            Mono.Cecil.Cil.MethodBody body = m.Body;
                            // src: the signature itself uses a bad type. Such a method is later
                            // made to throw, because the signature it keeps still names the
                            // missing type.
                            bool src = Bad(m.ReturnType, badTypes) || m.Parameters.Any(x => Bad(x.ParameterType, badTypes));
                            // urs starts true if the signature, a local or a catch type uses a bad
                            // type. The instruction scan below can also set it.
                            bool urs = src || body.Variables.Any(v => Bad(v.VariableType, badTypes))
                                || body.ExceptionHandlers.Any(h => Bad(h.CatchType, badTypes));
                            foreach (Mono.Cecil.Cil.Instruction ins in body.Instructions)
                            {
                                MethodReference c = ins.Operand as MethodReference;
                                bool call = ins.OpCode.Code == Mono.Cecil.Cil.Code.Call || ins.OpCode.Code == Mono.Cecil.Cil.Code.Callvirt;
                                // Only call and callvirt are redirected. References through ldftn,
                                // newobj or others are only checked for bad members.
                                if (c != null && call)
                                {
                                    string n = HarmonyX(c);
                                    if (n != null)
                                    {
                                        MethodReference harmony;
                                        if (!imports.TryGetValue(n, out harmony))
                                        {
                                            imports[n] = harmony = imp(n);
                                        }
                                        GenericInstanceMethod gen = c as GenericInstanceMethod;
                                        if (gen != null)
                                        {
                                            // The stand-in is called with the same generic arguments.
                                            GenericInstanceMethod n1 = new GenericInstanceMethod(harmony);
                                            foreach (TypeReference a in gen.GenericArguments) n1.GenericArguments.Add(a);
                                            ins.Operand = n1;
                                        }
                                        else
                                        {
                                            ins.Operand = harmony;
                                        }
                                        // Always a plain call, even where the original was
                                        // callvirt on a Harmony instance.
                                        ins.OpCode = Mono.Cecil.Cil.OpCodes.Call;
                                        adapted++;
                                        // The redirected instruction now points at a
                                        // ModCompatCalls method, so the bad-member check below is
                                        // skipped for it.
                                        continue;
                                    }
                                    else if (asksEntry && IsEntryPoint(c))
                                    {
                                        ins.OpCode = Mono.Cecil.Cil.OpCodes.Call;
                                        // The import is made the first time it is needed and then
                                        // reused.
                                        ins.Operand = entryImport ?? (entryImport = imp("EntryPoint"));
                                        adapted++;
                                        continue;
                                    }
                                    else
                                    {
                                        string loc = mod.Foreign != null ? LocationCall(c) : null;
                                        if (loc != null)
                                        {
                                            ins.OpCode = Mono.Cecil.Cil.OpCodes.Call;
                                            ins.Operand = loc == "Location" ? (locImport ?? (locImport = imp(loc)))
                                                : (codeBaseImport ?? (codeBaseImport = imp(loc)));
                                            shimmed++;
                                            continue;
                                        }
                                    }
                                }
                                // Every remaining operand is checked, including fields, tokens,
                                // casts and calls that were not redirected, and so are calls after
                                // earlier redirects in the same body.
                                MemberReference r = ins.Operand as MemberReference;
                                if (r is MethodReference || r is FieldReference)
                                {
                                    if (BadMember(r, badTypes, badMembers))
                                    {
                                        urs = true;
                                    }
                                }
                                else if (r is TypeReference && Bad((TypeReference)r, badTypes))
                                {
                                    urs = true;
                                }
                            }
                            // Methods with no missing types or members keep their body, apart from
                            // any calls redirected above.
                            if (!urs)
                            {
                                continue;
                            }
                            string name = type.FullName + "." + m.Name;
                            // The method can't run here: its body is replaced.
                            body.Instructions.Clear();
                            // The old handlers and locals would point at removed instructions and
                            // missing types, so they are cleared with the body.
                            body.ExceptionHandlers.Clear();
                            body.Variables.Clear();
                            ILProcessor p = body.GetILProcessor();
                            // The first instruction of every replaced body pushes "modId:
                            // Type.Method", which is then passed to CantRun or Skipped.
                            p.Emit(Mono.Cecil.Cil.OpCodes.Ldstr, mod.Id + ": " + name);
                            // Constructors, async and iterator methods, and methods whose
                            // signature uses a missing type throw; the others return a default.
                            if (m.IsConstructor || StateMachine(m) || src)
                            {
                                // The suffix says why the method throws. For example, a static
                                // constructor is listed as "Type..cctor (the class's set-up)", and
                                // a method whose signature uses a missing type gets no suffix.
                                cantRunNames.Add(name + (m.IsConstructor ? (m.IsStatic ? " (the class's set-up)" : " (a constructor)")
                                    : (src ? string.Empty : " (an async or iterator method)")));
                                // Whatever CantRun returns is thrown at once, so the method never
                                // returns normally.
                                p.Emit(Mono.Cecil.Cil.OpCodes.Call, cantRun ?? (cantRun = imp("CantRun")));
                                p.Emit(Mono.Cecil.Cil.OpCodes.Throw);
                                continue;
                            }
                            // Methods that get Skipped run and return a default, so callers keep
                            // working without the left-out code.
                            leftOut.Add(name);
                            p.Emit(Mono.Cecil.Cil.OpCodes.Call, skip ?? (skip = imp("Skipped")));
                            // Out parameters are zeroed or nulled so callers get a definite value.
                            foreach (ParameterDefinition par in m.Parameters.Where(x => x.IsOut))
                            {
                                // An out argument has to be filled in before the method returns.
                                ByReferenceType bt = par.ParameterType as ByReferenceType;
                                // An out parameter whose type isn't a by-reference type is passed
                                // over.
                                if (bt == null)
                                {
                                    continue;
                                }
                                // ldarg loads the out parameter's address, and initobj sets the
                                // value there to its default.
                                p.Emit(Mono.Cecil.Cil.OpCodes.Ldarg, par);
                                p.Emit(Mono.Cecil.Cil.OpCodes.Initobj, bt.ElementType);
                            }
                            TypeReference rt = m.ReturnType;
                            if (rt.FullName != "System.Void")
                            {
                                // A value type, or a generic parameter that may be one, can't be
                                // pushed with ldnull. Instead a local of that type is reset with
                                // initobj and loaded as the return value.
                                if (rt.IsValueType || rt.IsGenericParameter)
                                {
                                    VariableDefinition v = new VariableDefinition(rt);
                                    // InitLocals is set so the new local starts zeroed, as
                                    // verifiable IL requires.
                                    body.Variables.Add(v); body.InitLocals = true;
                                    p.Emit(Mono.Cecil.Cil.OpCodes.Ldloca, v);
                                    p.Emit(Mono.Cecil.Cil.OpCodes.Initobj, rt);
                                    p.Emit(Mono.Cecil.Cil.OpCodes.Ldloc, v);
                                }
                                else
                                {
                                    // Reference types return null.
                                    p.Emit(Mono.Cecil.Cil.OpCodes.Ldnull);
                                }
                            }
                            p.Emit(Mono.Cecil.Cil.OpCodes.Ret);
                        }
                        catch (Exception e)
                        {
                            // A body that fails to be checked or rewritten is kept unchanged, so
                            // one bad method doesn't stop the rest of the mod from loading.
                            Log.Warn("mods: " + mod.Id + ": " + type.FullName + "." + m.Name
                                + " couldn't be checked for .NET Framework-only code (" + e.Message + "): kept as it is");
                        }
                    }
                }
                // The mod's lists are locked while being filled, and duplicates are skipped, so
                // loading the same library twice doesn't list a name twice.
                lock (mod.LeftOut)
                {
                    foreach (string name in leftOut)
                    {
                        if (!mod.LeftOut.Contains(name))
                        {
                            mod.LeftOut.Add(name);
                        }
                    }
                }
                lock (mod.CantRun)
                {
                    foreach (string name in cantRunNames)
                    {
                        if (!mod.CantRun.Contains(name))
                        {
                            mod.CantRun.Add(name);
                        }
                    }
                }
                // Types recorded only as "(the class can't load)" have no rewritten body, so on
                // their own they don't call for writing a new file. If the only finding is such a
                // type, null is still returned.
                if (adapted == 0 && leftOut.Count == 0 && !bit32
                    && cantRunNames.Count(s => !s.EndsWith("(the class can't load)")) == 0 && shimmed == 0)
                {
                    return null;
                }
                using (MemoryStream o = new MemoryStream())
                using (MemoryStream sym = symbols ? new MemoryStream() : null)
                {
                    if (symbols)
                    {
                        // The symbols are written as a portable PDB into sym, matching the new
                        // library.
                        module.Write(o, new WriterParameters { WriteSymbols = true, SymbolWriterProvider = new Mono.Cecil.Cil.PortablePdbWriterProvider(), SymbolStream = sym });
                    }
                    else
                    {
                        module.Write(o);
                    }
                    List<string> msg = new List<string>{ };
                    if (adapted > 0)
                    {
                        // The count is made singular or plural, e.g. 1 gives "1 HarmonyX /
                        // launcher call" and 3 gives "3 … calls".
                        msg.Add(adapted + " HarmonyX / launcher call" + (adapted > 1 ? "s" : string.Empty));
                    }
                    if (leftOut.Count > 0)
                    {
                        msg.Add("left out, .NET Framework only: " + string.Join(", ", leftOut.ToArray()));
                    }
                    if (cantRunNames.Count > 0)
                    {
                        msg.Add("can't run on .NET 10 (the mod probably won't work): " + string.Join(", ", cantRunNames.ToArray()));
                    }
                    if (shimmed > 0)
                    {
                        msg.Add(shimmed + " Assembly.Location call" + (shimmed > 1 ? "s" : string.Empty) + " answered with the file");
                    }
                    if (bit32)
                    {
                        msg.Add("32-bit only flag cleared");
                    }
                    // The parts are joined with "; " after the file name and elapsed time.
                    Log.Write("mods: " + mod.Id + ": " + Path.GetFileName(dll) + " adapted for Works in " + timer.ElapsedMilliseconds + " ms (" + string.Join("; ", msg.ToArray()) + ")");
                    // An empty symbol stream is returned as a null Pdb.
                    return new Adapted { Dll = o.ToArray(), Pdb = sym != null && sym.Length > 0 ? sym.ToArray() : null };
                }
            }
        }

        /// <summary>
        /// Reads the module fully up front. If reading with the portable symbols fails, it clears
        /// symbols and reads again without them, so the caller doesn't try to write a symbol file
        /// it never loaded.
        /// </summary>
        private static ModuleDefinition Read(string dll, IAssemblyResolver resolver, ref bool symbols)
        {
            if (symbols)
            {
                try
                {
                    return ModuleDefinition.ReadModule(dll, new ReaderParameters { AssemblyResolver = resolver, ReadingMode = ReadingMode.Immediate, ReadSymbols = true, SymbolReaderProvider = new Mono.Cecil.Cil.PortablePdbReaderProvider() });
                }
                catch (Exception)
                {
                    symbols = false;
                }
            }
            return ModuleDefinition.ReadModule(dll, new ReaderParameters { AssemblyResolver = resolver, ReadingMode = ReadingMode.Immediate, ReadSymbols = false });
        }

        // The members and types the module uses from checked libraries that can't be
        // resolved, sorted; HarmonyX calls that have a stand-in aren't counted.
        internal static List<string> Unsupported(ModuleDefinition module)
        {
            // Ordinal ordering gives a stable sorted list, and the set drops duplicates.
            SortedSet<string> missing = new SortedSet<string>(StringComparer.Ordinal);
            foreach (MemberReference m in module.GetMemberReferences())
            {
                TypeReference d = m.DeclaringType;
                if (d == null)
                {
                    continue;
                }
                // As in UnresolvedMember, the owning library is found through the element type's
                // outermost declaring type.
                TypeReference e = d.GetElementType();
                while (e.DeclaringType != null) e = e.DeclaringType;
                AssemblyNameReference s = e.Scope as AssemblyNameReference;
                if (s == null || !Checked(s.Name))
                {
                    continue;
                }
                MethodReference meth = m as MethodReference;
                if (meth != null && HarmonyX(meth) != null)
                {
                    continue;
                }
                object def = null;
                try
                {
                    // A resolve that throws leaves def null, so the member is reported as missing.
                    // Any kind other than a method or field is always reported.
                    def = meth != null ? (object)meth.Resolve()
                        : (m is FieldReference ? (object)((FieldReference)m).Resolve() : null);
                }
                catch
                {
                }
                if (def == null)
                {
                    // The entry reads "library: DeclaringType.Member", using the declaring type's
                    // short name, e.g. "0Harmony: Harmony.Patch".
                    missing.Add(s.Name + ": " + d.Name + "." + m.Name);
                }
            }
            foreach (TypeReference t in module.GetTypeReferences())
            {
                // For type references, the scope is taken from the reference itself and no
                // declaring types are walked.
                AssemblyNameReference s = t.Scope as AssemblyNameReference;
                if (s == null || !Checked(s.Name))
                {
                    continue;
                }
                TypeDefinition def = null;
                try
                {
                    def = t.Resolve();
                }
                catch
                {
                }
                if (def == null)
                {
                    // Missing types are listed by their full name after the library name.
                    missing.Add(s.Name + ": " + t.FullName);
                }
            }
            return missing.ToList();
        }
    }
}
