/*
 * One installed mod as the loader read it: its mod.json, its state in this run (on, loaded, its
 * place in the load order) and what went wrong with it. ModLoader fills it in; the Mods screen,
 * the notices and the console read it. The lists of notes are locked on themselves by whoever
 * touches them, since mods' errors can come from any thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>A mod in the Mods folder: what its mod.json says and how it fared.</summary>
    public sealed class ModInfo
    {
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public string Folder { get; internal set; }
        public string Author { get; internal set; }
        public string Description { get; internal set; }
        /// <summary>The numbers of its version (null when it has none); VersionPre holds what came after a dash.</summary>
        public Version Version { get; internal set; }
        public string VersionPre { get; internal set; }
        /// <summary>The lowest UnderRailWorks version it needs, as mod.json writes it.</summary>
        public string Works { get; internal set; }
        public string Game { get; internal set; }
        public string Homepage { get; internal set; }
        public string Issues { get; internal set; }
        public string License { get; internal set; }
        internal string IconKey { get; set; }
        /// <summary>The game's ids of the expansions it needs.</summary>
        public List<string> Expansions { get; internal set; } = new List<string>();
        public List<string> UpdateKeys { get; internal set; } = new List<string>();
        public List<ModDependency> Requires { get; internal set; } = new List<ModDependency>();
        public List<ModDependency> Optional { get; internal set; } = new List<ModDependency>();
        public List<ModDependency> Incompatible { get; internal set; } = new List<ModDependency>();
        public List<string> SortAfter { get; internal set; } = new List<string>();
        public List<string> SortBefore { get; internal set; } = new List<string>();
        /// <summary>mod.json's "entry" (Namespace.Type.Method) and "patcher", or null.</summary>
        public string Entry { get; internal set; }
        public string Patcher { get; internal set; }
        internal ForeignMod Foreign { get; set; }
        /// <summary>Its WorksMod object once its code is loaded.</summary>
        public WorksMod Instance { get; internal set; }

        /// <summary>Switched on in mods.ini.</summary>
        public bool Enabled { get; internal set; }
        public bool Loaded { get; internal set; }
        /// <summary>Its place in the load order; -1 when it isn't loaded.</summary>
        public int LoadIndex { get; internal set; } = -1;
        public bool StartsOff { get; internal set; }
        /// <summary>Switched off by a mod manager (its files renamed to .old).</summary>
        public bool ManagedOff { get; internal set; }
        /// <summary>Not a mod: something in the Mods folder the player should hear about.</summary>
        internal bool Stray { get; set; }
        internal bool NoId { get; set; }
        internal bool IdUnread { get; set; }
        /// <summary>mod.json's "multiplayer": "client".</summary>
        public bool ClientOnly { get; internal set; }
        /// <summary>Switched on or off, but that takes a restart.</summary>
        public bool RestartPending { get; internal set; }
        /// <summary>It starts and stops only with the game: a patcher, an entry or a foreign plugin.</summary>
        public bool NeedsRestart => Patcher != null || Entry != null || Foreign != null;

        /// <summary>Why it isn't loaded, or null.</summary>
        public string Error { get; internal set; }
        /// <summary>The error reading it gave, before any check of the others.</summary>
        internal string ReadError { get; set; }
        public string Warning { get; internal set; }
        /// <summary>Something it did to the rest (removed Works' patches), or null.</summary>
        public string Problem { get; internal set; }
        /// <summary>Errors from its code this session, and the last one.</summary>
        public int Failures { get; internal set; }
        public string LastFailure { get; internal set; }

        internal readonly List<string> LeftOut = new List<string>();
        internal readonly List<string> CantRun = new List<string>();
        internal readonly List<string> SwitchedOff = new List<string>();
        internal readonly List<string> ContentErrors = new List<string>();
        internal readonly List<string> ContentWarnings = new List<string>();
        internal readonly List<string> Overlaps = new List<string>();

        /// <summary>Its version as text ("1.2.0", "1.2.0-beta"); empty without one.</summary>
        public string VersionText => Version == null ? string.Empty
            : Version.ToString(Version.Revision > 0 ? 4 : 3) + (VersionPre == null ? string.Empty : "-" + VersionPre);

        /// <summary>Whether its version meets what the dependency asks for (any, without a minimum).</summary>
        public bool AtLeast(ModDependency d)
        {
            return d.Min == null || Version != null && ModIds.Compare(Version, VersionPre, d.Min, ModIds.PreOf(d.MinText)) >= 0;
        }

        /// <summary>"1.2", "v1.2.0-beta" -> 1.2.0.0 (the pre-release part is PreOf's); null when it isn't a version.</summary>
        internal static Version ParseVersion(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            string s = text.Trim().TrimStart('v', 'V');
            int dash = s.IndexOf('-');
            if (dash >= 0) s = s.Substring(0, dash);
            Version v;
            return Version.TryParse(s.Contains('.') ? s : s + ".0", out v) ? Norm(v) : null;
        }

        /// <summary>Missing parts as 0, so 1.2 and 1.2.0 compare equal.</summary>
        internal static Version Norm(Version v)
        {
            return v == null ? null : new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        /// <summary>The DLL in the folder named after the mod, or null.</summary>
        internal static string MainDll(string folder, string id)
        {
            try { return Directory.GetFiles(folder, "*.dll").FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(id, StringComparison.OrdinalIgnoreCase)); }
            catch { return null; }
        }

        /// <summary>Whether a DLL is .NET code (rather than a native library).</summary>
        internal static bool IsManaged(string path)
        {
            try
            {
                using (var s = File.OpenRead(path))
                using (var pe = new System.Reflection.PortableExecutable.PEReader(s))
                    return pe.HasMetadata;
            }
            catch { return false; }
        }
    }
}
