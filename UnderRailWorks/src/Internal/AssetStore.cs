/*
 * Keeps the pictures mods put in the game: replacements of the game's own textures and icons under
 * the game's names, and new icons under "works:" names, in one OwnedStack, so the mod last in the
 * load order wins and a departing mod's claim gives way to the one below. The game fetches its
 * pictures by name from its resources (cne), which keep what they loaded in a dictionary; Apply,
 * run every frame, loads what is still a file and puts each picture in effect into that
 * dictionary, remembering the game's own texture it displaced. Forget puts the game's own back.
 * Pictures from files are loaded once per path and owned here; ReloadFiles drops them, so they are
 * read again. Install takes the graphics device from the game's draw and gives loaded item
 * definitions the icons mods chose for their codes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace UnderRailWorks.Internal
{
    internal static class AssetStore
    {
        /// <summary>A picture put under a name: a file, or a texture a mod made, with the part of it that is meant.</summary>
        sealed class Picture
        {
            public string File;
            public Texture2D Texture;
            public Rectangle? Part;
            /// <summary>The part copied out on its own, made on first use.</summary>
            public Texture2D Made;
        }

        /// <summary>
        /// Game texture names, game icon names and "works:" icon names alike; names are compared
        /// after Norm and without case.
        /// </summary>
        static readonly OwnedStack<Picture> pictures = Stacks.Make<Picture>("picture");
        static readonly OwnedStack<string> itemIcons = Stacks.Make<string>("item icon");
        /// <summary>
        /// Textures loaded from files, by full path; owned here and disposed by ReloadFiles.
        /// </summary>
        static readonly Dictionary<string, Texture2D> files = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// What Apply put under each name, and the game's own texture it took the place of.
        /// </summary>
        static readonly Dictionary<string, Texture2D> placed = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Texture2D> originals = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names whose picture couldn't be made, logged once each until ReloadFiles.
        /// </summary>
        static readonly HashSet<string> failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static List<string> gameNames;

        /// <summary>
        /// The resources' dictionary of what they loaded: the first instance field of cne that is
        /// an IDictionary.
        /// </summary>
        static readonly FieldInfo CacheField = typeof(cne).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(f => typeof(IDictionary).IsAssignableFrom(f.FieldType));

        /// <summary>The game's graphics device, from its last draw; null before the first.</summary>
        internal static GraphicsDevice Device { get; private set; }

        internal static void Install(Harmony harmony)
        {
            HarmonyMethod Patch(string n) => new HarmonyMethod(typeof(AssetStore).GetMethod(n, BindingFlags.Static | BindingFlags.NonPublic));
            harmony.Patch(typeof(ci3).Assembly.GetType("tb", true).GetMethod("Draw", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(GameTime) }, null),
                prefix: Patch("Drawing"));
            harmony.Patch(typeof(ez2).GetMethod("b", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(string), typeof(bool) }, null),
                postfix: Patch("ItemLoaded"));
        }

        static void Drawing(Game __instance) { Device = __instance.GraphicsDevice; }

        // An item definition the game just loaded shows the icon a mod chose for its code.
        static void ItemLoaded(bk3 __result)
        {
            try
            {
                string icon;
                if (__result == null || itemIcons.Count == 0) return;
                var d = new ItemDefinition(__result);
                if (itemIcons.TryGet(d.Code, out icon)) d.Icon = icon;
            }
            catch (Exception e) { PatchGuard.Failed("AssetStore.ItemLoaded", e); }
        }

        /// <summary>
        /// Forward slashes become backslashes and outer ones drop, the form of the game's names:
        /// "concept/mm/bg" gives "concept\mm\bg".
        /// </summary>
        static string Norm(string name) { return (name ?? string.Empty).Replace('/', '\\').Trim('\\'); }

        static IDictionary Cache()
        {
            var resources = bpo.GetService<cne>();
            return resources == null || CacheField == null ? null : CacheField.GetValue(resources) as IDictionary;
        }

        /// <summary>A picture from a file, loaded once per path; throws when it can't be read.</summary>
        internal static Texture2D Load(string path)
        {
            Texture2D t;
            if (files.TryGetValue(path, out t) && !t.IsDisposed) return t;
            if (Device == null) throw new InvalidOperationException("no graphics device yet for " + path);
            using (var stream = File.OpenRead(path)) t = Texture2D.FromStream(Device, stream);
            files[path] = t;
            return t;
        }

        /// <summary>A sound from a WAV file; null, with a warning, when it can't be read.</summary>
        internal static SoundEffect LoadSound(string path)
        {
            try
            {
                using (var stream = File.OpenRead(path)) return SoundEffect.FromStream(stream);
            }
            catch (Exception e)
            {
                Log.Warn("assets: sound " + path + ": " + e.Message);
                return null;
            }
        }

        internal static void Replace(string mod, string asset, string path)
        {
            pictures.Set(mod, Norm(asset), new Picture { File = path });
        }

        internal static void Replace(string mod, string asset, Texture2D texture)
        {
            pictures.Set(mod, Norm(asset), new Picture { Texture = texture });
        }

        internal static bool Replaces(string mod) { return pictures.Has(mod); }

        /// <summary>An icon of a mod's own, named "works:&lt;mod&gt;:&lt;id&gt;", from a file.</summary>
        internal static void Icon(string name, string path)
        {
            pictures.Set(OwnerOf(name), name, new Picture { File = path });
        }

        /// <summary>An icon from a part of a texture a mod made.</summary>
        internal static void Icon(string name, Texture2D texture, Rectangle part)
        {
            pictures.Set(OwnerOf(name), name, new Picture { Texture = texture, Part = part });
        }

        // "works:foo:sword" belongs to foo.
        static string OwnerOf(string name)
        {
            var parts = name.Split(':');
            return parts.Length > 2 ? parts[1] : ModScope.Current;
        }

        internal static void IconAlias(string mod, string gameIcon, string path) { Replace(mod, gameIcon, path); }

        internal static void ItemIcon(string code, string icon, string mod) { itemIcons.Set(mod, code, icon); }

        /// <summary>
        /// The texture a picture stands for: a file's, a mod's texture, or the part of it cut out;
        /// null while a file waits for the graphics device.
        /// </summary>
        static Texture2D Texture(Picture p)
        {
            if (p.File != null) return Device == null ? null : Load(p.File);
            var t = p.Texture;
            if (t == null || !p.Part.HasValue || p.Part.Value == new Rectangle(0, 0, t.Width, t.Height)) return t;
            if (p.Made == null || p.Made.IsDisposed)
            {
                var part = p.Part.Value;
                var pixels = new Color[part.Width * part.Height];
                t.GetData(0, part, pixels, 0, pixels.Length);
                p.Made = new Texture2D(t.GraphicsDevice, part.Width, part.Height);
                p.Made.SetData(pixels);
            }
            return p.Made;
        }

        /// <summary>
        /// Every frame: each picture in effect stands in the resources under its name. A name the
        /// game loaded before keeps its own texture in originals; one the game drops again is put
        /// back on the next frame.
        /// </summary>
        internal static void Apply()
        {
            if (pictures.Count == 0) return;
            var cache = Cache();
            if (cache == null) return;
            foreach (var name in pictures.Keys)
            {
                Picture p;
                if (!pictures.TryGet(name, out p)) continue;
                Texture2D t;
                try { t = Texture(p); }
                catch (Exception e)
                {
                    if (failed.Add(name)) Log.Warn("assets: " + name + " (" + pictures.OwnerOf(name) + "): " + e.Message);
                    continue;
                }
                if (t == null || ReferenceEquals(cache[name], t)) continue;
                var own = cache[name] as Texture2D;
                Texture2D mine;
                if (own != null && !(placed.TryGetValue(name, out mine) && ReferenceEquals(mine, own))) originals[name] = own;
                cache[name] = t;
                placed[name] = t;
            }
        }

        /// <summary>
        /// Takes a mod's pictures out: where another mod's stood below, Apply puts that one in; where
        /// none did, the game's own goes back, or the name is dropped so the game loads it again.
        /// </summary>
        internal static void Forget(string mod)
        {
            itemIcons.Forget(mod);
            var cache = Cache();
            foreach (var change in pictures.Forget(mod))
            {
                if (change.HasValue) continue;
                placed.Remove(change.Key);
                Texture2D own;
                bool had = originals.TryGetValue(change.Key, out own);
                originals.Remove(change.Key);
                if (cache == null) continue;
                if (had) cache[change.Key] = own; else cache.Remove(change.Key);
            }
        }

        /// <summary>
        /// A mod's texture pack: every PNG under its textures folder replaces the game's picture of
        /// the same name, "textures\ui\bar.png" the game's "ui\bar".
        /// </summary>
        internal static void ScanTexturePack(ModInfo mod)
        {
            string dir = Path.Combine(mod.Folder, "textures");
            if (!Directory.Exists(dir)) return;
            int n = 0;
            foreach (var file in Directory.GetFiles(dir, "*.png", SearchOption.AllDirectories))
            {
                string name = file.Substring(dir.Length + 1);
                Replace(mod.Id, name.Substring(0, name.Length - Path.GetExtension(name).Length), file);
                n++;
            }
            Log.Write("assets: " + mod.Id + ": texture pack, " + n + " picture(s)");
        }

        /// <summary>
        /// Reads the mods' pictures again: the textures from files are dropped, to be loaded anew by
        /// the next Apply, and every loaded mod's texture pack is scanned again.
        /// </summary>
        internal static void ReloadFiles()
        {
            foreach (var t in files.Values) t.Dispose();
            files.Clear();
            failed.Clear();
            foreach (ModInfo m in ModLoader.Mods.Where(m => m.Loaded && m.Foreign == null).ToList())
                ScanTexturePack(m);
            Apply();
        }

        /// <summary>
        /// The game's own picture under a name, even where a mod's stands in the resources: that one
        /// is taken out while the game loads its own, and put back. Null when the game has none.
        /// </summary>
        internal static Texture2D Game(string name)
        {
            name = Norm(name);
            Texture2D t;
            if (originals.TryGetValue(name, out t)) return t;
            var resources = bpo.GetService<cne>();
            var cache = Cache();
            if (resources == null) return null;
            Texture2D mine;
            bool ours = cache != null && placed.TryGetValue(name, out mine) && ReferenceEquals(cache[name], mine);
            if (ours) cache.Remove(name);
            try { t = resources.GetResource<Texture2D>(name); }
            catch (Exception e) { Log.Write("assets: the game has no picture " + name + " (" + e.Message + ")"); t = null; }
            if (ours)
            {
                if (t != null) originals[name] = t;
                cache[name] = placed[name];
            }
            return t;
        }

        /// <summary>Writes the game's own picture to a PNG file; false when there is none or it can't be written.</summary>
        internal static bool Export(string name, string png)
        {
            var t = Game(name);
            if (t == null) return false;
            try
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(png));
                Directory.CreateDirectory(dir);
                using (var stream = File.Create(png)) t.SaveAsPng(stream, t.Width, t.Height);
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("assets: " + name + " couldn't be written to " + png + ": " + e.Message);
                return false;
            }
        }

        /// <summary>The names of the pictures the game has loaded so far, sorted.</summary>
        internal static IList<string> LoadedNames()
        {
            var cache = Cache();
            if (cache == null) return new List<string>();
            var names = new List<string>();
            foreach (DictionaryEntry e in cache)
                if (e.Value is Texture2D && e.Key is string) names.Add((string)e.Key);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>
        /// The names of the game's own pictures: every .xnb under its data folder, without the
        /// extension, read once. "data\concept\mm\bg.xnb" is "concept\mm\bg".
        /// </summary>
        internal static IList<string> GameNames()
        {
            if (gameNames != null) return gameNames;
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            var names = new List<string>();
            if (Directory.Exists(data))
                foreach (var file in Directory.GetFiles(data, "*.xnb", SearchOption.AllDirectories))
                    names.Add(Norm(file.Substring(data.Length, file.Length - data.Length - 4)));
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return gameNames = names;
        }
    }
}
