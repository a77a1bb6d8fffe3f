/*
 * Decides whether a game build is supported: first by an exact MD5 match in a known table, then by
 * its version string. A mod assembly is checked with Mono.Cecil by resolving each type and member
 * reference whose scope is the game assembly against the loaded game module. The resolver returns
 * that module directly and searches the given folders, plus the mod's own folder, for any other
 * assembly. The game's version is found by scanning static constructors for a four-argument
 * System.Version stored in a static field, then reading back the integer constants pushed before
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;

using Mono.Cecil;
using Mono.Cecil.Cil;

namespace UnderRailWorks
{
    internal static class GameBuilds
    {
        /// <summary>
        /// When Ok is true only Note is set; when it is false only Why is set.
        /// </summary>
        internal sealed class Verdict { internal bool Ok; internal string Note, Why; }

        /// <summary>
        /// Keys compare case-insensitively, so an MD5 in upper- or lower-case hex matches.
        /// </summary>
        internal static readonly Dictionary<string, string> Known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "0046FD2C81955DFF092F2CF00D1F60F8", "UnderRail 1.3.1.2 (Steam build 21973456, Feb 2026)" }
        };
        internal static readonly string[] Versions = new[] { "1.3.1.2" };

        internal static Verdict Decide(string md5, string version)
        {
            return Decide(md5, version, Known, Versions);
        }

        internal static Verdict Decide(string md5, string version, IDictionary<string, string> known, IList<string> versions)
        {
            string build;
            if (md5 != null && known.TryGetValue(md5, out build))
                return new Verdict { Ok = true, Note = "game: " + build };
            if (version != null && versions.Contains(version))
                return new Verdict { Ok = true, Note = "game: UnderRail " + version + ", a build not in Works' list (md5 " + md5 + "): patched, as its version is supported; every name Works uses was checked" };
            return new Verdict { Ok = false, Why = "UnderRail " + (version ?? "of an unknown version") + " (md5 " + md5 + "); this Works supports " + string.Join(", ", versions.ToArray()) };
        }
    }

    internal static class GameRefs
    {
        // Whether the assembly dll references the game gameName.
        internal static bool RefersToGame(string dll, string gameName)
        {
            using (var module = ModuleDefinition.ReadModule(dll, new ReaderParameters { ReadingMode = ReadingMode.Deferred })) {
                // The name match here ignores case, while Missing compares it with ordinal
                // equality.
                return module.AssemblyReferences.Any(r => r.Name.Equals(gameName, StringComparison.OrdinalIgnoreCase));
            }
        }

        // All token-level references in dll to the game gameName, that the game doesn't declare.
        internal static List<string> Missing(ModuleDefinition game, string dll, IEnumerable<string> folders, out int refs)
        {
            var missing = new SortedSet<string>(StringComparer.Ordinal);
            refs = 0;
            string gameName = game.Assembly.Name.Name;
            using (var resolver = new Resolver(game, folders.Concat(new[] { Path.GetDirectoryName(Path.GetFullPath(dll)) })))
            using (var module = ModuleDefinition.ReadModule(dll, new ReaderParameters { AssemblyResolver = resolver, ReadingMode = ReadingMode.Deferred })) {
                // If the mod never references the game, the list is empty and refs stays 0.
                if (!module.AssemblyReferences.Any(r => r.Name == gameName)) return missing.ToList();
                foreach (var tr in module.GetTypeReferences()) {
                    if (ScopeOf(tr) != gameName) continue;
                    refs++;
                    TypeDefinition td = null;
                    // A failed assembly resolution is reported as a missing type.
                    try { td = tr.Resolve(); } catch (AssemblyResolutionException) {}
                    if (td == null) missing.Add("type " + tr.FullName);
                }
                foreach (var mr in module.GetMemberReferences()) {
                    var owner = mr.DeclaringType;
                    // Generic instances are reduced to their element type, so a member of a
                    // generic game type counts as a game reference.
                    if (owner == null || ScopeOf(owner.GetElementType()) != gameName) continue;
                    refs++;
                    IMemberDefinition def = null;
                    try {
                        // Any reference that is neither a method nor a field leaves def null and
                        // is reported as missing.
                        def = (IMemberDefinition) (mr as MethodReference)?.Resolve()
                           ?? (mr as FieldReference)?.Resolve();
                    } catch (AssemblyResolutionException e) {
                        // Unlike type references, member references that fail to resolve name the
                        // absent assembly instead of counting as absent members.
                        missing.Add(mr.FullName + " (couldn't check: " + e.AssemblyReference.Name + " not found)");
                        continue;
                    }
                    // The SortedSet drops duplicate entries and returns them in ordinal order.
                    if (def == null) missing.Add(mr is FieldReference
                        ? owner.FullName + "::" + mr.Name + " (field " + ((FieldReference) mr).FieldType.FullName + ")"
                        : mr.FullName);
                }
            }
            return missing.ToList();
        }

        // The game module's version, when it writes its own, as a constant: a static constructor
        // that stores new Version(a, b, c, d) in a static field gives "a.b.c.d".
        internal static string VersionOf(ModuleDefinition module)
        {
            var versions = module.GetTypes().Select(t => t.Methods.FirstOrDefault(m => m.IsConstructor && m.IsStatic && m.HasBody)).Where(m => m != null)
                .SelectMany(cctor => cctor.Body.Instructions
                    .Where(i => i.OpCode == OpCodes.Newobj && i.Operand is MethodReference mr && mr.DeclaringType.FullName == "System.Version" && mr.Parameters.Count == 4 && i.Next != null && i.Next.OpCode == OpCodes.Stsfld)
                    .Select(i => string.Join(".", Enumerable.Range(1, 4).Select(k => Constant(Back(i, 5 - k))).ToArray())))
                .Distinct().ToList();
            // Null results when no version is found, when several distinct versions are found, or
            // when any argument was not a literal ("?").
            return versions.Count == 1 && !versions[0].Contains("?") ? versions[0] : null;
        }

        /// <summary>
        /// Stops at the method's first instruction and returns null, which Constant turns into "?".
        /// </summary>
        private static Instruction Back(Instruction i, int n) { while (n > 0 && i != null) { i = i.Previous; n--; } return i; }

        /// <summary>
        /// Only int32 load-constant forms are read, so ldc.i4.m1 or a computed value gives "?".
        /// </summary>
        private static string Constant(Instruction i)
        {
            if (i == null) return "?";
            var c = i.OpCode.Code;
            if (c == Code.Ldc_I4_0) return "0"; if (c == Code.Ldc_I4_1) return "1"; if (c == Code.Ldc_I4_2) return "2"; if (c == Code.Ldc_I4_3) return "3";
            if (c == Code.Ldc_I4_4) return "4"; if (c == Code.Ldc_I4_5) return "5"; if (c == Code.Ldc_I4_6) return "6"; if (c == Code.Ldc_I4_7) return "7"; if (c == Code.Ldc_I4_8) return "8";
            if (c == Code.Ldc_I4_S) return ((sbyte) i.Operand).ToString(); if (c == Code.Ldc_I4) return ((int) i.Operand).ToString();
            return "?";
        }

        private sealed class Resolver : DefaultAssemblyResolver
        {
            private readonly ModuleDefinition game;
            /// <summary>
            /// Folders that don't exist are skipped.
            /// </summary>
            internal Resolver(ModuleDefinition game, IEnumerable<string> folders) { this.game = game; foreach (var f in folders.Where(Directory.Exists)) AddSearchDirectory(f); }
            public override AssemblyDefinition Resolve(AssemblyNameReference name)
            {
                // Returns the loaded game assembly, so references are checked against the exact
                // build in hand rather than a file found on disk.
                if (name.Name == game.Assembly.Name.Name) return game.Assembly;
                // Any name starting with the XNA framework prefix is looked up as FNA instead.
                if (name.Name.StartsWith("Microsoft.Xna.Framework")) name = new AssemblyNameReference("FNA", new Version(0, 0, 0, 0));
                return base.Resolve(name);
            }
        }

        /// <summary>
        /// Nested types carry no scope of their own, so the walk climbs to the outermost type
        /// first.
        /// </summary>
        private static string ScopeOf(TypeReference t)
        {
            while (t.DeclaringType != null) t = t.DeclaringType;
            var s = t.Scope;
            if (s is AssemblyNameReference a) return a.Name;
            if (s is ModuleDefinition m) return m.Assembly.Name.Name;
            return null;
        }
    }
}
