/*
 * The XNA 4.0 facades in Works' xna folder: assemblies named Microsoft.Xna.Framework.* that
 * forward XNA's types to FNA, for mods built against XNA. Load loads them once, before any mod;
 * Find answers a mod's request for one by name (null: not one of them).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnderRailWorks.Internal
{
    internal static class XnaFacades
    {
        static readonly Dictionary<string, Assembly> loaded = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        internal static void Load()
        {
            string folder = WorksHome.File("xna");
            if (!Directory.Exists(folder)) return;
            foreach (string file in Directory.GetFiles(folder, "Microsoft.Xna.Framework*.dll"))
            {
                try
                {
                    Assembly a = Assembly.LoadFrom(file);
                    lock (loaded) loaded[a.GetName().Name] = a;
                }
                catch (Exception e) { Log.Warn("mods: XNA facade " + Path.GetFileName(file) + ": " + e.Message); }
            }
            Log.Write("mods: " + loaded.Count + " XNA facade(s) from " + folder);
        }

        internal static Assembly Find(string name)
        {
            lock (loaded) { Assembly a; return loaded.TryGetValue(name, out a) ? a : null; }
        }
    }
}
